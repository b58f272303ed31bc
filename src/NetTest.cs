using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Norneto {
    // Gemeinsames für Ping- und DNS-Test: Ziele, die parallele Messung und die Ergebnis-Regel
    // (-1 = läuft noch, -2 = keine Antwort, sonst Millisekunden).
    internal static class NetProbe {
        /// <summary>Zum Testen zeigt NORNETO_NET_HOST jedes fest genannte Ziel auf einen eigenen Rechner.</summary>
        public static string Host(string address) {
            string h = Environment.GetEnvironmentVariable("NORNETO_NET_HOST");
            return string.IsNullOrEmpty(h) ? address : h;
        }

        /// <summary>
        /// Misst alle Einträge gleichzeitig, jeden auf einem eigenen Hintergrund-Thread (die Messung
        /// wartet blockierend und soll den Thread-Pool nicht aushungern). progress kommt nach jedem
        /// Ergebnis, done einmal nach dem letzten.
        /// </summary>
        public static void Run<T>(List<T> items, Func<T, int> measure, Action<T, int> store, Action progress, Action done) {
            int left = items.Count;
            if (left == 0) { ThreadPool.QueueUserWorkItem(delegate { done(); }); return; }
            foreach (T item in items) {
                T it = item;
                new Thread(delegate() {
                    int ms;
                    try { ms = measure(it); } catch { ms = -2; }
                    store(it, ms);
                    progress();
                    if (Interlocked.Decrement(ref left) == 0) done();
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>Bester von drei Versuchen; -2, wenn keiner gelingt.</summary>
        public static int Best(Func<bool> once) {
            int best = -2;
            for (int i = 0; i < 3; i++) {
                Stopwatch w = Stopwatch.StartNew();
                bool ok;
                try { ok = once(); } catch { ok = false; }
                int ms = (int)w.ElapsedMilliseconds;
                if (ok && (best < 0 || ms < best)) best = ms;
            }
            return best;
        }
    }

    // Ping zu den Rechenzentren, in denen viele Online-Spiele laufen: Zeit für den TCP-Aufbau
    // zum HTTPS-Port eines Endpunkts der Region (ICMP wird dort oft verworfen).
    internal static class PingTest {
        public class Region {
            public string Name;
            public string Host;
            public int Ms = -1;
        }

        static readonly string[][] RegionCodes = {
            new[] { "Frankfurt", "eu-central-1" }, new[] { "Paris", "eu-west-3" }, new[] { "London", "eu-west-2" },
            new[] { "Irland", "eu-west-1" }, new[] { "Stockholm", "eu-north-1" }, new[] { "Mailand", "eu-south-1" },
            new[] { "Bahrain", "me-south-1" }, new[] { "USA Ost", "us-east-1" }, new[] { "USA West", "us-west-1" },
        };

        public static List<Region> Regions() {
            List<Region> r = new List<Region>();
            foreach (string[] e in RegionCodes) r.Add(new Region { Name = e[0], Host = NetProbe.Host("dynamodb." + e[1] + ".amazonaws.com") });
            return r;
        }

        public static void RunAsync(List<Region> regions, Action progress, Action done) {
            NetProbe.Run(regions, delegate(Region r) {
                return NetProbe.Best(delegate {
                    using (TcpClient c = new TcpClient()) {
                        IAsyncResult a = c.BeginConnect(r.Host, 443, null, null);
                        if (!a.AsyncWaitHandle.WaitOne(2000)) return false;
                        c.EndConnect(a);
                        return true;
                    }
                });
            }, delegate(Region r, int ms) { r.Ms = ms; }, progress, done);
        }
    }

    // DNS-Test: misst die Antwortzeit bekannter DNS-Server und stellt den schnellsten über netsh
    // ein (mit Admin-Abfrage). "Automatisch" heißt wieder DHCP.
    internal static class DnsTool {
        public class Server {
            public string Name;
            public string Primary;
            /// <summary>Null = nur messen, nicht einstellbar (der aktuelle DNS).</summary>
            public string Secondary;
            public int Ms = -1;
        }

        /// <summary>Höchstens sechs, so viele Zeilen hat die Seite.</summary>
        public static List<Server> Servers() {
            List<Server> l = new List<Server> {
                new Server { Name = "Cloudflare", Primary = "1.1.1.1", Secondary = "1.0.0.1" },
                new Server { Name = "Google", Primary = "8.8.8.8", Secondary = "8.8.4.4" },
                new Server { Name = "Quad9", Primary = "9.9.9.9", Secondary = "149.112.112.112" },
                new Server { Name = "OpenDNS", Primary = "208.67.222.222", Secondary = "208.67.220.220" },
                new Server { Name = "AdGuard", Primary = "94.140.14.14", Secondary = "94.140.15.15" },
            };
            string cur = CurrentDns();
            if (cur != null) l.Add(new Server { Name = "Aktuell (" + cur + ")", Primary = cur });
            return l;
        }

        public static void RunAsync(List<Server> servers, Action progress, Action done) {
            NetProbe.Run(servers, delegate(Server s) {
                string host = NetProbe.Host(s.Primary);
                return NetProbe.Best(delegate { return Query(host); });
            }, delegate(Server s, int ms) { s.Ms = ms; }, progress, done);
        }

        /// <summary>Eine A-Anfrage über UDP an Port 53; true, wenn eine passende Antwort kommt.</summary>
        static bool Query(string server) {
            byte[] q = { 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 3, (byte)'w', (byte)'w', (byte)'w', 6, (byte)'g', (byte)'o', (byte)'o', (byte)'g', (byte)'l', (byte)'e', 3, (byte)'c', (byte)'o', (byte)'m', 0, 0, 1, 0, 1 };
            int id = new Random().Next(65536);
            q[0] = (byte)(id >> 8); q[1] = (byte)id;
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                s.ReceiveTimeout = 1500;
                s.Connect(IPAddress.Parse(server), 53);
                s.Send(q);
                byte[] a = new byte[512];
                int n = s.Receive(a);
                // Gleiche Kennung und das Antwort-Bit (QR) gesetzt
                return n >= 12 && a[0] == q[0] && a[1] == q[1] && (a[2] & 0x80) != 0;
            }
        }

        /// <summary>Die aktive Verbindung: in Betrieb, kein Loopback, mit Gateway.</summary>
        static string Adapter() {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                if (n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetIPProperties().GatewayAddresses.Count > 0)
                    return n.Name;
            return null;
        }

        /// <summary>Der erste DNS-Server der aktiven Verbindung laut netsh, null wenn unbekannt.</summary>
        public static string CurrentDns() {
            string name = Adapter();
            if (name == null) return null;
            try {
                ProcessStartInfo psi = new ProcessStartInfo("netsh", "interface ip show dnsservers name=\"" + name + "\"") {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
                };
                using (Process p = Process.Start(psi)) {
                    string text = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    // Die Ausgabe ist je nach Windows-Sprache anders beschriftet; die erste IPv4-Adresse zählt.
                    Match m = Regex.Match(text, @"\b\d{1,3}(\.\d{1,3}){3}\b");
                    return m.Success ? m.Value : null;
                }
            } catch { return null; }
        }

        /// <summary>
        /// Stellt den Server ein (null = automatisch per DHCP). Beide netsh-Befehle laufen in einem
        /// Skript, damit Windows nur einmal nach Admin-Rechten fragt. False = abgebrochen/fehlgeschlagen.
        /// </summary>
        public static bool Set(Server s) {
            string name = Adapter();
            if (name == null) return false;
            string file = Path.Combine(Path.GetTempPath(), "norneto-dns.txt");
            try {
                if (s == null) File.WriteAllLines(file, new[] { "interface ip set dnsservers name=\"" + name + "\" source=dhcp" });
                else File.WriteAllLines(file, new[] {
                    "interface ip set dnsservers name=\"" + name + "\" source=static address=" + NetProbe.Host(s.Primary) + " register=primary validate=no",
                    "interface ip add dnsservers name=\"" + name + "\" address=" + NetProbe.Host(s.Secondary) + " index=2 validate=no"
                });
                ProcessStartInfo psi = new ProcessStartInfo("netsh", "-f \"" + file + "\"") {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi)) {
                    p.WaitForExit(20000);
                    return p.HasExited && p.ExitCode == 0;
                }
            } catch { return false; }
            finally { try { File.Delete(file); } catch { } }
        }
    }
}
