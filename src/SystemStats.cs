using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Norneto {
    // ====== Live-Werte für Info-Anzeige, Warnungen und Verlauf ======
    // Ping jede Sekunde (eigener Thread), GPU über NVAPI, CPU-Last und RAM von Windows.
    // -1 heißt: kein Wert.
    internal class SystemStats {
        [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MemStatus m);
        [StructLayout(LayoutKind.Sequential)]
        class MemStatus { public uint Length = (uint)Marshal.SizeOf(typeof(MemStatus)); public uint Load; public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirt, AvailVirt, AvailExt; }

        public bool PingEnabled;
        public int Ping = -1, Loss, GpuTemp = -1, GpuLoad = -1, CpuLoad = -1;
        /// <summary>Belegter Arbeitsspeicher in %.</summary>
        public int RamLoad = -1;

        const int Window = 30;   // Paketverlust über die letzten 30 Pings
        readonly Queue<bool> replies = new Queue<bool>();
        Thread pinger;
        long lastIdle, lastBusy;
        bool gpuTried;
        IntPtr gpu;
        NvApi.ThermalFn thermal;
        NvApi.PstatesFn pstates;

        // NORNETO_NET_HOST ersetzt das Ziel (Tests und Probeläufe zeigen damit auf diesen Rechner).
        static string Host {
            get { string h = Environment.GetEnvironmentVariable("NORNETO_NET_HOST"); return string.IsNullOrEmpty(h) ? "1.1.1.1" : h; }
        }

        public void StartPing() {
            if (pinger != null) return;
            pinger = new Thread(PingLoop) { IsBackground = true, Name = "Ping" };
            pinger.Start();
        }

        void PingLoop() {
            using (Ping p = new Ping()) {
                while (true) {
                    Stopwatch sw = Stopwatch.StartNew();
                    if (PingEnabled) Record(PingOnce(p));
                    else lock (replies) { replies.Clear(); Ping = -1; Loss = 0; }
                    Thread.Sleep(Math.Max(0, 1000 - (int)sw.ElapsedMilliseconds));
                }
            }
        }

        static int PingOnce(Ping p) {
            try {
                PingReply r = p.Send(Host, 1000);
                return r.Status == IPStatus.Success ? (int)r.RoundtripTime : -1;
            } catch (Exception) { return -1; }   // kein Netz, Ziel unerreichbar
        }

        void Record(int ms) {
            lock (replies) {
                replies.Enqueue(ms >= 0);
                if (replies.Count > Window) replies.Dequeue();
                int lost = 0;
                foreach (bool ok in replies) if (!ok) lost++;
                Loss = lost * 100 / replies.Count;
                if (ms >= 0) Ping = ms;
            }
        }

        /// <summary>Jede Sekunde auf dem UI-Thread – nur schnelle Abfragen.</summary>
        public void Sample() {
            long idle, kernel, user;
            if (GetSystemTimes(out idle, out kernel, out user)) {
                // Kernel-Zeit enthält die Leerlaufzeit.
                long busy = kernel + user - idle, total = busy - lastBusy + idle - lastIdle;
                if (lastBusy + lastIdle > 0 && total > 0) CpuLoad = (int)Math.Round((busy - lastBusy) * 100.0 / total);
                lastIdle = idle; lastBusy = busy;
            }
            var m = new MemStatus();
            RamLoad = GlobalMemoryStatusEx(m) ? (int)m.Load : -1;
            ReadGpu();
        }

        void ReadGpu() {
            if (!gpuTried) {
                gpuTried = true;
                var enumGpus = NvApi.Load() ? NvApi.Get<NvApi.EnumGpusFn>(NvApi.EnumPhysicalGPUs) : null;
                IntPtr[] gpus = new IntPtr[64];
                int n;
                if (enumGpus != null && enumGpus(gpus, out n) == 0 && n > 0) {
                    gpu = gpus[0];
                    thermal = NvApi.Get<NvApi.ThermalFn>(NvApi.GetThermalSettings);
                    pstates = NvApi.Get<NvApi.PstatesFn>(NvApi.GetDynamicPstatesInfoEx);
                }
            }
            var t = new NvApi.Thermal { Version = NvApi.Ver<NvApi.Thermal>(2), Sensors = new int[15] };
            GpuTemp = thermal != null && thermal(gpu, 15, ref t) == 0 && t.Count > 0 ? t.Sensors[3] : -1;   // 15 = alle Sensoren
            var p = new NvApi.Pstates { Version = NvApi.Ver<NvApi.Pstates>(1), Usage = new uint[16] };
            GpuLoad = pstates != null && pstates(gpu, ref p) == 0 && (p.Usage[0] & 1) != 0 ? (int)p.Usage[1] : -1;
        }
    }

    // ====== CPU-Temperatur (WMI, langsam – eigener Thread) ======
    internal static class CpuTemp {
        public static bool Wanted;
        public static int Value = -1;
        static Thread poller;

        public static void Start() {
            if (poller != null && poller.IsAlive) return;
            poller = new Thread(delegate() { while (Wanted) { Value = Read(); Thread.Sleep(5000); } }) { IsBackground = true, Name = "CpuTemp" };
            poller.Start();
        }

        // ACPI-Thermalzonen (Zehntel-Kelvin, braucht oft Admin), sonst der Leistungszähler (Kelvin).
        // Bei mehreren Zonen zählt die heißeste.
        static int Read() {
            int c = Query(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", "CurrentTemperature", 10);
            return c >= 0 ? c : Query(@"root\cimv2", "SELECT Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation", "Temperature", 1);
        }

        static int Query(string scope, string query, string field, double perKelvin) {
            int best = -1;
            try {
                using (var q = new ManagementObjectSearcher(scope, query))
                    foreach (ManagementBaseObject o in q.Get())
                        best = Math.Max(best, (int)Math.Round(Convert.ToDouble(o[field]) / perKelvin - 273.15));
            } catch (Exception) { }   // kein Sensor oder keine Rechte
            return best;
        }
    }

    // ====== Ping- und Hitze-Warnung ======
    // Jede Warnung höchstens einmal pro Minute.
    internal static class Alerts {
        static readonly Color Red = Color.FromArgb(239, 68, 68);
        internal static DateTime LastPing = DateTime.MinValue, LastHeat = DateTime.MinValue;

        public static void Tick(Settings s, SystemStats st) {
            DateTime now = DateTime.Now;
            if (s.PingWarnOn && (st.Ping >= s.PingLimit || st.Loss > 0) && now - LastPing >= TimeSpan.FromMinutes(1)) {
                LastPing = now;
                Osd.Popup("📶", st.Loss > 0 ? L.T("Paketverlust") + ": " + st.Loss + " %" : L.T("Hoher Ping") + ": " + st.Ping + " ms", Red);
            }
            int cpu = CpuTemp.Value;
            bool gpuHot = st.GpuTemp >= 0 && st.GpuTemp >= s.GpuLimit, cpuHot = cpu >= 0 && cpu >= s.CpuLimit;
            if (s.HeatWarnOn && (gpuHot || cpuHot) && now - LastHeat >= TimeSpan.FromMinutes(1)) {
                LastHeat = now;
                Osd.Popup("🌡", gpuHot ? L.T("Grafikkarte heiß") + ": " + st.GpuTemp + " °C" : L.T("Prozessor heiß") + ": " + cpu + " °C", Red);
            }
        }
    }
}
