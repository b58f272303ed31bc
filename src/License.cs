using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Norneto
{
    /// <summary>
    /// Eine Anmeldung: Rolle ("owner", "light", "lifetime", "days") und Ablauf kommen aus der vom
    /// Server signierten Lizenz, der Name vom Benutzer.
    /// </summary>
    internal sealed class License
    {
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public string Name { get; internal set; }
        public string Type { get; private set; }
        /// <summary>UTC; null = läuft nie ab.</summary>
        public DateTime? Expires { get; private set; }
        /// <summary>Vom Heartbeat gesetzt, wenn der Server den Code gesperrt hat.</summary>
        public bool IsRevoked { get; internal set; }

        public bool IsOwner { get { return Type == "owner"; } }
        public bool IsLifetime { get { return !Expires.HasValue; } }
        public bool HasLight { get { return Type == "owner" || Type == "light"; } }
        // Live gegen die Uhr, weil die Lizenzwache dasselbe Objekt alle 30 s fragt.
        public bool IsExpired { get { return Expires.HasValue && Expires.Value <= DateTime.UtcNow; } }

        /// <summary>Die Pille neben dem Namen; leer = keine.</summary>
        public string Badge
        {
            get { return IsOwner ? "OWNER" : Type == "light" ? "LIGHT" : IsLifetime ? "LIFETIME" : ""; }
        }

        public string Describe()
        {
            if (IsOwner) return "Owner · Lifetime";
            if (Type == "light") return "Norneto Light · Lifetime";
            if (IsLifetime) return "Lifetime";
            TimeSpan left = Expires.Value - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return "Dieser Code ist abgelaufen";
            string rest = left.TotalDays >= 1 ? (int)left.TotalDays + " Tage)"
                        : left.TotalHours >= 1 ? (int)left.TotalHours + " Std.)"
                        : Math.Max(1, (int)left.TotalMinutes) + " Min.)";
            return "bis " + Expires.Value.ToLocalTime().ToString("dd.MM.yyyy") + " (noch " + rest;
        }

        /// <summary>
        /// Nur für die Rollen-Vorschau des Owners: unsigniert, nie gespeichert. "days:N" läuft in
        /// N Tagen ab.
        /// </summary>
        public static License MakePreview(string typ)
        {
            License l = new License { Name = LicenseStore.StoredName(), Type = typ ?? "" };
            if (l.Type.StartsWith("days:"))
            {
                int n;
                int.TryParse(l.Type.Substring(5), out n);
                l.Type = "days";
                l.Expires = DateTime.UtcNow.AddDays(n);
            }
            return l;
        }

        /// <summary>
        /// token = Base64(Nutzdaten) "." Base64(Signatur). Nur eine Signatur, die mit
        /// LicenseKeys.PublicKey (ECDSA P-256, SHA-256) aufgeht und zum Code passt, ergibt eine
        /// Lizenz; sonst null.
        /// </summary>
        internal static License FromToken(string code, string name, string token)
        {
            try
            {
                int dot = token.IndexOf('.');
                byte[] data = Convert.FromBase64String(token.Substring(0, dot));
                byte[] sig = Convert.FromBase64String(token.Substring(dot + 1));
                if (!Verify(data, sig)) return null;
                Dictionary<string, string> p = ServiceApi.Parse(Encoding.UTF8.GetString(data));
                if (ServiceApi.Get(p, "Code") != code) return null;
                License l = new License { Name = name ?? "", Type = ServiceApi.Get(p, "Type") };
                string exp = ServiceApi.Get(p, "Expires");
                if (exp.Length > 0) l.Expires = Epoch.AddSeconds(long.Parse(exp, CultureInfo.InvariantCulture));
                return l;
            }
            // Kaputte Daten und eine Prüfung, die hier nicht laufen kann (CNG fehlt), zählen als
            // ungültig.
            catch { return null; }
        }

        // Eigene Methode, damit auch ein Ladefehler der CNG-Typen im catch oben landet.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool Verify(byte[] data, byte[] sig)
        {
            using (CngKey key = CngKey.Import(Convert.FromBase64String(LicenseKeys.PublicKey), CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng dsa = new ECDsaCng(key))
                return dsa.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
    }

    /// <summary>
    /// Die gemerkte Anmeldung in %APPDATA%\Norneto\license.dat (Code, Name, signierte Lizenz) und
    /// die Lizenz der laufenden Sitzung.
    /// </summary>
    internal static class LicenseStore
    {
        public static License Current;

        static string FilePath
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"), "license.dat"); }
        }

        static Dictionary<string, string> Read()
        {
            try { return File.Exists(FilePath) ? ServiceApi.Parse(File.ReadAllText(FilePath, Encoding.UTF8)) : null; }
            catch { return null; }
        }

        internal static void Save(string code, string name, string token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, "Code=" + code + "\r\nName=" + Clean(name) + "\r\nToken=" + token + "\r\n", Encoding.UTF8);
        }

        static string Clean(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        /// <summary>Die gemerkte Lizenz, wenn ihre Signatur stimmt und sie nicht abgelaufen ist.</summary>
        public static License LoadValid()
        {
            Dictionary<string, string> d = Read();
            if (d == null) return null;
            License l = License.FromToken(ServiceApi.Get(d, "Code"), ServiceApi.Get(d, "Name"), ServiceApi.Get(d, "Token"));
            return l == null || l.IsExpired ? null : l;
        }

        public static string RawCode()
        {
            string c = ServiceApi.Get(Read(), "Code");
            return c.Length == 0 ? null : c;
        }

        internal static string StoredName() { return ServiceApi.Get(Read(), "Name"); }

        public static void Remove()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }

        /// <summary>Hält den gemerkten Namen gleich mit dem Anzeigenamen. Schreibfehler gehen an den Aufrufer.</summary>
        public static void SetName(string displayName)
        {
            Dictionary<string, string> d = Read();
            if (d != null) Save(ServiceApi.Get(d, "Code"), displayName, ServiceApi.Get(d, "Token"));
            if (Current != null) Current.Name = displayName;
        }

        /// <summary>
        /// Schickt Name und Code an den Lizenzserver. Nur eine Lizenz, die er ausstellt und die
        /// hier gültig ist, wird gemerkt und zurückgegeben; sonst kommt der Fehlertext.
        /// </summary>
        internal static string Activate(string name, string code, out License result)
        {
            result = null;
            Dictionary<string, string> r;
            try { r = ServiceApi.Call(ServiceApi.Url(UpdateConfig.BaseUrl), "/license/activate", 10000, "code", code, "name", name, "machine", Environment.MachineName); }
            catch { return "Keine Verbindung zum Server."; }
            switch (ServiceApi.Get(r, "status"))
            {
                case "ok": break;
                case "format": return "Das ist kein Norneto-Code.";
                case "invalid": return "Dieser Code ist ungültig.";
                case "other_pc": return "Dieser Code gehört zu einem anderen PC.";
                case "expired": return "Dieser Code ist abgelaufen";
                case "blocked": return "Dieser Code wurde gesperrt.";
                case "mismatch": return "Name und Code passen nicht zusammen.";
                default: return "Server hat abgelehnt.";
            }
            string token = ServiceApi.Get(r, "token");
            License l = License.FromToken(code, name, token);
            if (l == null) return "Dieser Code ist ungültig.";
            if (l.IsExpired) return "Dieser Code ist abgelaufen";
            try { Save(code, name, token); }
            catch (Exception ex) { return L.T("Speichern fehlgeschlagen:") + " " + ex.Message; }
            result = l;
            return null;
        }
    }
}
