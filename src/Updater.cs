using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Norneto
{
    /// <summary>Was der Server über die neue Version sagt. Nur der Updater liest es.</summary>
    internal sealed class UpdateManifest
    {
        internal Version Version;
        internal string Url;
        internal string Sha256;
    }

    /// <summary>
    /// Sucht im Hintergrund nach einer neueren Version, lädt sie und tauscht die laufende Exe aus.
    /// Die neue Version startet mit --updated.
    /// </summary>
    internal static class Updater
    {
        static string Exe { get { return Application.ExecutablePath; } }
        static string OldExe { get { return Exe + ".old"; } }
        const string FilePrefix = "Norneto-update-";

        /// <summary>
        /// Kehrt sofort zurück. onReady und status kommen auf dem UI-Thread von owner; status nur
        /// bei einem Problem und nur, wenn nicht null.
        /// </summary>
        public static void CheckAsync(Control owner, Action<UpdateManifest, string> onReady, Action<string> status)
        {
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                string msg;
                try { msg = Check(owner, onReady); }
                catch { msg = null; }
                if (msg == null || status == null) return;
                try { owner.BeginInvoke((Action)delegate { status(msg); }); } catch { }
            });
        }

        static string Check(Control owner, Action<UpdateManifest, string> onReady)
        {
            Version mine = typeof(Updater).Assembly.GetName().Version;
            // Die zweite Quelle wird nur gefragt, wenn die erste nicht antwortet.
            string[] sources = { ServiceApi.Url(UpdateConfig.BaseUrl), UpdateConfig.FallbackUrl.TrimEnd('/') };
            bool configured = false;
            foreach (string src in sources)
            {
                if (src.Length == 0) continue;
                configured = true;
                Dictionary<string, string> r;
                try { r = ServiceApi.Call(src, "/update/manifest", 10000, "version", mine.ToString()); }
                catch { continue; }
                string st = ServiceApi.Get(r, "status");
                if (st == "none") return null;
                UpdateManifest m = new UpdateManifest { Url = ServiceApi.Get(r, "url"), Sha256 = ServiceApi.Get(r, "sha256").ToLowerInvariant() };
                if (st != "ok" || !Version.TryParse(ServiceApi.Get(r, "version"), out m.Version) || m.Url.Length == 0 || m.Sha256.Length != 64)
                    return "Update-Info ist ungültig.";
                if (m.Version <= mine) return null;
                string file = Path.Combine(Path.GetTempPath(), FilePrefix + m.Version + ".exe");
                using (WebClient wc = new WebClient()) wc.DownloadFile(m.Url.StartsWith("http") ? m.Url : src + m.Url, file);
                if (Hash(file) != m.Sha256)
                {
                    File.Delete(file);
                    return "Update-Info ist ungültig.";
                }
                owner.BeginInvoke((Action)delegate { onReady(m, file); });
                return null;
            }
            return configured ? null : "Updates sind nicht eingerichtet.";
        }

        static string Hash(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Eine laufende Exe lässt sich umbenennen, aber nicht überschreiben: die alte wird zu
        /// .old, die neue kommt an ihren Platz und startet. true = die neue läuft.
        /// </summary>
        public static bool Apply(string file, bool hidden)
        {
            bool moved = false;
            try
            {
                if (File.Exists(OldExe)) File.Delete(OldExe);
                File.Move(Exe, OldExe);
                moved = true;
                File.Copy(file, Exe);
                Process.Start(new ProcessStartInfo(Exe, hidden ? "--updated --tray" : "--updated") { UseShellExecute = false });
                return true;
            }
            catch
            {
                // Zurück zum alten Stand, damit der nächste Start wieder die alte Exe findet.
                if (moved)
                {
                    try { if (File.Exists(Exe)) File.Delete(Exe); File.Move(OldExe, Exe); } catch { }
                }
                return false;
            }
        }

        /// <summary>Räumt die alte Exe und geladene Update-Dateien weg; was noch läuft, bleibt bis zum nächsten Mal.</summary>
        public static void CleanupOld()
        {
            try { if (File.Exists(OldExe)) File.Delete(OldExe); } catch { }
            try
            {
                foreach (string f in Directory.GetFiles(Path.GetTempPath(), FilePrefix + "*.exe"))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }
    }
}
