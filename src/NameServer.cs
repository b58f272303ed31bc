using System;
using System.Collections.Generic;

namespace Norneto
{
    /// <summary>
    /// Benutzernamen gibt es nur einmal: der Name-Server bindet jeden Namen an einen Code (ein
    /// Name je Code). Offline heißt: keine Antwort.
    /// </summary>
    internal static class NameServer
    {
        public enum Result { Ok, Available, Taken, Reserved, Invalid, Offline }

        static string Url { get { return ServiceApi.Url(UpdateConfig.NameServer); } }

        public static bool Configured { get { return Url.Length > 0; } }

        public static Result Check(string username)
        {
            return Ask("/name/check", "user", username);
        }

        /// <summary>Ok auch, wenn der Code den Namen schon hat; sein alter Name wird dabei frei.</summary>
        public static Result Claim(string code, string username)
        {
            // Ohne Name-Server entscheidet niemand, also darf jedes Profil gespeichert werden.
            if (!Configured) return Result.Ok;
            return Ask("/name/claim", "code", code, "user", username);
        }

        public static Result Release(string code)
        {
            if (!Configured || code == null) return Result.Ok;
            return Ask("/name/release", "code", code);
        }

        public static string Describe(Result r)
        {
            switch (r)
            {
                case Result.Ok: return "gespeichert";
                case Result.Available: return "verfügbar";
                case Result.Taken: return "schon vergeben";
                case Result.Reserved: return "reserviert";
                case Result.Invalid: return "ungültig";
                default: return "Server nicht erreichbar";
            }
        }

        // Läuft auf Pool-Threads: jeder Fehler wird zu Offline.
        static Result Ask(string path, params string[] form)
        {
            try
            {
                switch (ServiceApi.Get(ServiceApi.Call(Url, path, 5000, form), "status"))
                {
                    case "ok": return Result.Ok;
                    case "available": return Result.Available;
                    case "taken": return Result.Taken;
                    case "reserved": return Result.Reserved;
                    case "invalid": return Result.Invalid;
                }
            }
            catch { }
            return Result.Offline;
        }
    }
}
