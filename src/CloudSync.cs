using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Norneto
{
    /// <summary>
    /// Alle Einstellungen am Code in der Cloud. Läuft auf dem UI-Thread, daher kurze Zeitlimits;
    /// Fehler kommen als deutscher Text zurück.
    /// </summary>
    internal static class CloudSync
    {
        static string Url { get { return ServiceApi.Url(UpdateConfig.BaseUrl); } }

        /// <summary>null = gespeichert.</summary>
        public static string Upload(Settings s)
        {
            string code = LicenseStore.RawCode();
            if (code == null) return "Kein Code gespeichert.";
            string tmp = null;
            try
            {
                // Dasselbe Format wie der Export, ohne die lokalen Sicherungen.
                tmp = Path.GetTempFileName();
                s.Save(tmp, false);
                byte[] data = File.ReadAllBytes(tmp);
                Dictionary<string, string> r;
                try { r = ServiceApi.Call(Url, "/cloud/upload", 8000, "code", code, "data", Convert.ToBase64String(data)); }
                catch { return "Keine Verbindung zum Server."; }
                return Refusal(ServiceApi.Get(r, "status"));
            }
            catch { return "Server hat abgelehnt."; }
            finally { try { if (tmp != null) File.Delete(tmp); } catch { } }
        }

        /// <summary>Pfad einer temporären Einstellungs-Datei (der Aufrufer löscht sie) oder null + Fehler.</summary>
        public static string Download(out string error)
        {
            error = null;
            string code = LicenseStore.RawCode();
            if (code == null) { error = "Kein Code gespeichert."; return null; }
            Dictionary<string, string> r;
            try { r = ServiceApi.Call(Url, "/cloud/download", 8000, "code", code); }
            catch { error = "Keine Verbindung zum Server."; return null; }
            error = Refusal(ServiceApi.Get(r, "status"));
            if (error != null) return null;
            try
            {
                byte[] data = Convert.FromBase64String(ServiceApi.Get(r, "data"));
                if (data.Length == 0) { error = "Daten aus der Cloud sind kaputt."; return null; }
                string path = Path.Combine(Path.GetTempPath(), "norneto-cloud-" + Guid.NewGuid().ToString("N") + ".dat");
                File.WriteAllBytes(path, data);
                return path;
            }
            catch (FormatException) { error = "Daten aus der Cloud sind kaputt."; return null; }
            catch { error = "Server hat abgelehnt."; return null; }
        }

        static string Refusal(string status)
        {
            switch (status)
            {
                case "ok": return null;
                case "too_large": return "Einstellungen zu groß.";
                case "light_only": return "Cloud-Sync gibt es nur mit Norneto Light.";
                case "empty": return "In der Cloud ist noch nichts gespeichert.";
                default: return "Server hat abgelehnt.";
            }
        }
    }
}
