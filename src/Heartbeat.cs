using System;
using System.Reflection;
using System.Threading;

namespace Norneto
{
    /// <summary>
    /// Meldet den gemerkten Code regelmäßig beim Server. Hat das Team abgemeldet oder gesperrt,
    /// kommt genau ein Rückruf auf dem UI-Thread; danach endet die Schleife.
    /// </summary>
    internal static class Heartbeat
    {
        const int Interval = 5 * 60 * 1000;

        public static void Start(Action<string> onLogout, Action<string> onBan)
        {
            // Start läuft im MainForm-Konstruktor, also ist hier der WinForms-Kontext gesetzt.
            SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
            Thread t = new Thread(delegate()
            {
                while (true)
                {
                    string msg;
                    string status = Beat(out msg);
                    Action<string> call = status == "logout" ? onLogout : status == "ban" ? onBan : null;
                    if (call != null)
                    {
                        ui.Post(delegate { call(msg); }, null);
                        return;
                    }
                    Thread.Sleep(Interval);
                }
            });
            t.IsBackground = true;
            t.Name = "Norneto Heartbeat";
            t.Start();
        }

        /// <summary>
        /// Ein Schlag. Ohne gemerkten Code oder ohne Verbindung: "". "revoked" sperrt die laufende
        /// Lizenz, den Rest erledigt die Lizenzwache.
        /// </summary>
        static string Beat(out string msg)
        {
            msg = "";
            try
            {
                string code = LicenseStore.RawCode();
                if (code == null) return "";
                var r = ServiceApi.Call(ServiceApi.Url(UpdateConfig.BaseUrl), "/heartbeat", 10000,
                    "code", code, "version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                msg = ServiceApi.Get(r, "message");
                string status = ServiceApi.Get(r, "status");
                License lic = LicenseStore.Current;
                if (status == "revoked" && lic != null) lic.IsRevoked = true;
                return status;
            }
            catch { return ""; }
        }
    }
}
