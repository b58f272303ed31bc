/*
 * Adjusts hardware and system settings through Windows APIs: DDC/CI brightness, contrast and
 * sharpness on the primary monitor, the HDR (advanced colour) state of active displays, purging
 * the standby memory list, HKCU registry tweaks and removal of Appx packages through PowerShell.
 * Monitor handles are used under a single lock. Set requests are merged in a dictionary and
 * written by one background worker at a time. The standby purge runs in a second, elevated copy of
 * this executable started with "--purge-standby", which is expected to call DoPurge. Registry
 * tweaks store the previous value in Settings.Backups so that switching them off restores it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Norneto {
    // ====== DDC/CI — Helligkeit, Kontrast, Schärfe ======
    // Stellt Helligkeit, Kontrast und Schärfe direkt am Monitor ein.
    internal static class Ddc {
        /// <summary>
        /// VCP codes from the MCCS standard: 0x10 is luminance, 0x12 contrast, 0x87 sharpness.
        /// </summary>
        public const byte Brightness = 0x10, Contrast = 0x12,
                   Sharpness = 0x87;
        /// <summary>
        /// Serialises use of physical-monitor handles between ReadAsync and Worker, so two DDC
        /// conversations never overlap.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// Latest requested percentage per VCP code; Set calls made before the worker picks them up
        /// overwrite each other, so only the last value is sent.
        /// </summary>
        static readonly Dictionary<byte, int> pending = new Dictionary<byte, int>();
        /// <summary>
        /// True while a worker is queued or running; it is read and written only under the pending
        /// lock.
        /// </summary>
        static bool busy;

        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
        [DllImport("dxva2.dll")] static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMon, out uint count);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PhysicalMonitor { public IntPtr Handle; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Desc; }
        [DllImport("dxva2.dll")] static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMon, uint count, [Out] PhysicalMonitor[] mons);
        [DllImport("dxva2.dll")] static extern bool DestroyPhysicalMonitors(uint count, PhysicalMonitor[] mons);
        [DllImport("dxva2.dll")] static extern bool GetVCPFeatureAndVCPFeatureReply(IntPtr h, byte code, IntPtr type, out uint cur, out uint max);
        [DllImport("dxva2.dll")] static extern bool SetVCPFeature(IntPtr h, byte code, uint value);

        static PhysicalMonitor[] Open() {
            // Flag 1 is MONITOR_DEFAULTTOPRIMARY, and the point (0,0) lies on the primary display.
            var hmon = MonitorFromPoint(new POINT(), 1); // primärer Monitor
            uint c;
            // Returns null on failure; a non-null array must be released with
            // DestroyPhysicalMonitors by the caller.
            if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hmon, out c) || c == 0) return null;
            var mons = new PhysicalMonitor[c];
            return GetPhysicalMonitorsFromHMONITOR(hmon, c, mons) ? mons : null;
        }
        /// <summary>
        /// Uses only the first physical monitor and scales the raw value to a percentage of its
        /// maximum; for example cur 40 with max 80 gives 50. Returns -1 when there is no handle,
        /// the query fails or max is 0.
        /// </summary>
        static int Read(PhysicalMonitor[] m, byte code) {
            uint cur, max;
            if (m == null || !GetVCPFeatureAndVCPFeatureReply(m[0].Handle, code, IntPtr.Zero, out cur, out max) || max == 0) return -1;
            return (int)Math.Round(cur * 100.0 / max);
        }
        // die drei Monitor-Werte einmalig im Hintergrund lesen
        public static void ReadAsync(Action<int, int, int> done) {
            // Each value stays -1 if it could not be read. The callback runs on a thread-pool
            // thread, not the UI thread, and exceptions it throws are swallowed.
            ThreadPool.QueueUserWorkItem(_ => {
                int b = -1, c = -1, s = -1;
                lock (gate) { try { var m = Open(); if (m != null) {
                    b = Read(m, Brightness); c = Read(m, Contrast); s = Read(m, Sharpness);
                    DestroyPhysicalMonitors((uint)m.Length, m); } } catch { } }
                try { done(b, c, s); } catch { }
            });
        }

        // Werte sammeln und im Hintergrund setzen (Monitore reagieren auf DDC langsam)
        public static void Set(byte code, int pct) {
            // Clamps to 0–100, so 130 is stored as 100 and -5 as 0.
            lock (pending) {
                pending[code] = Math.Max(0, Math.Min(100, pct));
                // Only a call made while idle queues a worker; later calls just update pending.
                if (busy) return; busy = true;
            }
            ThreadPool.QueueUserWorkItem(_ => Worker());
        }
        static void Worker() {
            while (true) {
                KeyValuePair<byte, int>[] items;
                // busy is cleared under the same lock that Set checks, so a Set arriving
                // afterwards starts a fresh worker and no request is lost.
                lock (pending) { if (pending.Count == 0) { busy = false; break; }
                    // Snapshot and clear, so values set during the slow DDC writes are collected
                    // for the next round.
                    items = new KeyValuePair<byte, int>[pending.Count]; ((ICollection<KeyValuePair<byte, int>>)pending).CopyTo(items, 0); pending.Clear(); }
                lock (gate) {
                    try {
                        var m = Open();
                        if (m != null) {
                            foreach (var kv in items) {
                                uint cur, max;
                                // The maximum is read first to turn the percentage back into a raw
                                // value; for example 50% with max 80 writes 40. Codes the monitor
                                // cannot report are skipped.
                                if (GetVCPFeatureAndVCPFeatureReply(m[0].Handle, kv.Key, IntPtr.Zero, out cur, out max) && max > 0)
                                    SetVCPFeature(m[0].Handle, kv.Key, (uint)Math.Round(kv.Value * max / 100.0));
                            }
                            // Handles are opened anew each round and released before sleeping.
                            DestroyPhysicalMonitors((uint)m.Length, m);
                        }
                    } catch { }
                }
                // Pauses between rounds, giving the monitor time to settle and letting rapid
                // slider moves collapse into one write.
                Thread.Sleep(60);
            }
        }
    }

    // ====== HDR UMSCHALTEN ======
    // Windows-HDR (Advanced Color) der aktiven Bildschirme per DisplayConfig an- und ausschalten.
    internal static class Hdr {
        [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
        [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint flags, ref uint paths, IntPtr pathArr, ref uint modes, IntPtr modeArr, IntPtr topology);
        [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(IntPtr packet);
        [DllImport("user32.dll")] static extern int DisplayConfigSetDeviceInfo(IntPtr packet);

        /// <summary>
        /// 72 and 64 are the byte sizes of DISPLAYCONFIG_PATH_INFO and DISPLAYCONFIG_MODE_INFO.
        /// </summary>
        const int PathSize = 72, ModeSize = 64, QDC_ONLY_ACTIVE_PATHS = 2;

        /// <summary>
        /// Adapter LUID (Low/High) plus target id, which together address one display target in
        /// DisplayConfig packets.
        /// </summary>
        struct Target { public uint Low; public int High; public uint Id; }

        static List<Target> Targets() {
            var list = new List<Target>();
            uint pc, mc;
            // Any failure returns an empty list, which makes State report null.
            if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out pc, out mc) != 0 || pc == 0) return list;
            IntPtr paths = Marshal.AllocHGlobal((int)pc * PathSize), modes = Marshal.AllocHGlobal((int)mc * ModeSize);
            try {
                if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pc, paths, ref mc, modes, IntPtr.Zero) != 0) return list;
                for (int i = 0; i < pc; i++) {
                    IntPtr p = paths + i * PathSize;
                    // Offsets 20, 24 and 28 are the target adapter LUID and target id, which
                    // follow the 20-byte source info in each path record.
                    list.Add(new Target { Low = (uint)Marshal.ReadInt32(p, 20), High = Marshal.ReadInt32(p, 24), Id = (uint)Marshal.ReadInt32(p, 28) });
                }
            } finally { Marshal.FreeHGlobal(paths); Marshal.FreeHGlobal(modes); }
            return list;
        }

        // GET_ADVANCED_COLOR_INFO: Bit0 supported, Bit1 aktiv; -1 = nicht auslesbar
        static int Info(Target t) {
            // 32-byte GET_ADVANCED_COLOR_INFO packet: header type 9, size, adapter LUID and id,
            // then the value field at offset 20. The buffer is zeroed first. The low two bits give
            // 0 (unsupported), 1 (supported, off) or 3 (supported, on).
            IntPtr buf = Marshal.AllocHGlobal(32);
            try {
                for (int i = 0; i < 32; i += 4) Marshal.WriteInt32(buf, i, 0);
                Marshal.WriteInt32(buf, 0, 9);
                Marshal.WriteInt32(buf, 4, 32);
                Marshal.WriteInt32(buf, 8, (int)t.Low);
                Marshal.WriteInt32(buf, 12, t.High);
                Marshal.WriteInt32(buf, 16, (int)t.Id);
                if (DisplayConfigGetDeviceInfo(buf) != 0) return -1;
                return Marshal.ReadInt32(buf, 20) & 3;
            } finally { Marshal.FreeHGlobal(buf); }
        }

        static bool SetState(Target t, bool on) {
            IntPtr buf = Marshal.AllocHGlobal(24);
            try {
                // Type 10 is SET_ADVANCED_COLOR_STATE: a 24-byte packet with the enable flag at
                // offset 20.
                Marshal.WriteInt32(buf, 0, 10);
                Marshal.WriteInt32(buf, 4, 24);
                Marshal.WriteInt32(buf, 8, (int)t.Low);
                Marshal.WriteInt32(buf, 12, t.High);
                Marshal.WriteInt32(buf, 16, (int)t.Id);
                Marshal.WriteInt32(buf, 20, on ? 1 : 0);
                return DisplayConfigSetDeviceInfo(buf) == 0;
            } finally { Marshal.FreeHGlobal(buf); }
        }

        // true = an, false = aus, null = an diesem PC nicht verfügbar
        public static bool? State() {
            // Only targets with the supported bit count. HDR reads as on if at least one of them
            // has it active; for example, one monitor on and one off gives true.
            try {
                bool any = false, on = false;
                foreach (var t in Targets()) {
                    int info = Info(t);
                    if (info <= 0 || (info & 1) == 0) continue;
                    any = true; if ((info & 2) != 0) on = true;
                }
                return any ? (bool?)on : null;
            } catch { return null; }
        }

        /// <summary>
        /// Every supported target is switched to the opposite of State, so a mixed setup, which
        /// reads as on, is turned fully off. The new state is returned if at least one write
        /// succeeded, otherwise null.
        /// </summary>
        public static bool? Toggle() {
            try {
                var cur = State();
                if (cur == null) return null;
                bool next = !cur.Value; bool ok = false;
                foreach (var t in Targets()) {
                    int info = Info(t);
                    if (info <= 0 || (info & 1) == 0) continue;
                    ok |= SetState(t, next);
                }
                return ok ? (bool?)next : null;
            } catch { return null; }
        }
    }

    // Standby-Cache leeren — das, was sonst das Tool "RAMMap" macht (MemoryPurgeStandbyList)
    internal static class StandbyCleaner {
        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MemStatus m);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool LookupPrivilegeValue(string sys, string name, out Luid luid);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPriv newState, int len, IntPtr prev, IntPtr retLen);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("ntdll.dll")] static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

        /// <summary>
        /// A class passed with In/Out, and Length must hold the structure size before
        /// GlobalMemoryStatusEx reads it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class MemStatus { public uint Length = (uint)Marshal.SizeOf(typeof(MemStatus)); public uint Load; public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirt, AvailVirt, AvailExt; }

        [StructLayout(LayoutKind.Sequential, Pack = 4)] struct Luid { public uint Low; public int High; }
        [StructLayout(LayoutKind.Sequential, Pack = 4)] struct TokenPriv { public int Count; public Luid Luid; public int Attr; }

        /// <summary>
        /// Available physical memory in whole megabytes (integer division), or -1 if the query
        /// fails.
        /// </summary>
        public static long FreeMb() {
            var m = new MemStatus();
            return GlobalMemoryStatusEx(m) ? (long)(m.AvailPhys / (1024 * 1024)) : -1;
        }

        // nur als Administrator — Standby-Liste leeren
        public static void DoPurge() {
            // 0x28 is TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY. The profile privilege is enabled
            // before the purge call, and none of the return values are checked.
            IntPtr tok; if (OpenProcessToken(GetCurrentProcess(), 0x28 /*ADJUST|QUERY*/, out tok)) {
                Luid l; if (LookupPrivilegeValue(null, "SeProfileSingleProcessPrivilege", out l)) {
                    var tp = new TokenPriv { Count = 1, Luid = l, Attr = 0x2 /*ENABLED*/ };
                    AdjustTokenPrivileges(tok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                }
                CloseHandle(tok);
            }
            int command = 4; // SystemMemoryListInformation, MemoryPurgeStandbyList
            NtSetSystemInformation(80, ref command, 4);
        }

        // startet sich selbst als Administrator zum Leeren; gibt die freigewordenen MB zurück (-1 bei Abbruch)
        public static long PurgeElevated() {
            // Free memory is measured in this process before and after the elevated child runs.
            // For example, 2000 MB then 3500 MB gives 1500, and a drop is reported as 0. Declining
            // the UAC prompt makes Process.Start throw, which yields -1.
            long before = FreeMb();
            try {
                var psi = new ProcessStartInfo(Application.ExecutablePath, "--purge-standby") {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
                };
                // Waits at most 15 seconds for the child, then continues regardless.
                var p = Process.Start(psi); try { p.WaitForExit(15000); } finally { if (p != null) p.Dispose(); }
            } catch { return -1; }
            // Short pause so the freed pages show up in the second reading.
            Thread.Sleep(300);
            return Math.Max(0, FreeMb() - before);
        }
    }

    // ====== DEBLOAT ACTIONS ======
    // Windows-Einstellungen gegen Werbung/Vorschläge im Startmenü, Bing-Suche, Copilot — alles per HKCU.
    // Vorher wird der alte Wert gesichert, beim Ausschalten wird genau dieser zurückgeschrieben.
    internal static class Debloat {
        /// <summary>
        /// Each Values entry is {subkey under HKCU, value name, target DWORD written as a string}.
        /// </summary>
        public class Tweak { public string Title, Desc; public string[][] Values; public Tweak(string t, string d, params string[][] v) { Title = t; Desc = d; Values = v; } }

        public static readonly Tweak[] Tweaks = new Tweak[] {
            new Tweak("Werbe-ID aus",
                "Apps bekommen keine Werbe-ID mehr für personalisierte Werbung.",
                new string[] { @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", "0" }),
            new Tweak("Keine Vorschläge & Tipps",
                "Keine App-Vorschläge im Startmenü und keine Tipp-Popups.",
                new string[] { @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SystemPaneSuggestionsEnabled", "0" },
                new string[] { @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338388Enabled", "0" },
                new string[] { @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338389Enabled", "0" },
                new string[] { @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SoftLandingEnabled", "0" }),
            new Tweak("Keine Bing-Suche im Startmenü",
                "Die Startmenü-Suche sucht nur noch auf deinem PC.",
                new string[] { @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", "1" }),
            new Tweak("Keine Daten für 'maßgeschneiderte' Werbung",
                "Windows nutzt Diagnosedaten nicht für Tipps und Werbung.",
                new string[] { @"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", "0" }),
            new Tweak("Copilot-Knopf aus",
                "Blendet den Copilot-Knopf in der Taskleiste aus.",
                new string[] { @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ShowCopilotButton", "0" })
        };

        /// <summary>
        /// One backup slot per subkey and value name, shared by any tweaks that touch the same
        /// value.
        /// </summary>
        static string BackupKey(string[] v) { return "debloat:" + v[0] + "|" + v[1]; }

        // die Aktion läuft, sobald ALLE ihre Werte so gesetzt sind
        public static bool IsOn(Tweak t) {
            // A tweak counts as on only if every value exists and its string form equals the
            // target; a missing key, missing value or read error counts as off.
            foreach (var v in t.Values) {
                try { using (var k = Registry.CurrentUser.OpenSubKey(v[0]))
                    { var cur = k == null ? null : k.GetValue(v[1]); if (cur == null || Convert.ToString(cur) != v[2]) return false; } }
                catch { return false; }
            }
            return true;
        }

        public static void Set(Tweak t, bool on, Settings s) {
            foreach (var v in t.Values) {
                try {
                    using (var k = Registry.CurrentUser.CreateSubKey(v[0])) {
                        string key = BackupKey(v); string bak;
                        if (on) {
                            // An existing backup is never overwritten, so repeated switch-ons keep
                            // the original value from before the first change.
                            if (!s.Backups.ContainsKey(key)) { var cur = k.GetValue(v[1]); s.Backups[key] = cur == null ? "<none>" : Convert.ToString(cur); }
                            k.SetValue(v[1], int.Parse(v[2]), RegistryValueKind.DWord);
                        } else {
                            // A recorded value that is not an integer leaves the registry
                            // untouched, but its backup is still removed.
                            if (s.Backups.TryGetValue(key, out bak) && bak != "<none>") { int n; if (int.TryParse(bak, out n)) k.SetValue(v[1], n, RegistryValueKind.DWord); }
                            else k.DeleteValue(v[1], false);
                            s.Backups.Remove(key);
                        }
                    }
                } catch { }
            }
            s.Save();
        }

        // bekannte vorinstallierte Apps: Paketname, Anzeigename
        public static readonly string[][] Apps = new string[][] {
            new string[] { "Microsoft.BingNews", "Nachrichten" },
            new string[] { "Microsoft.BingWeather", "Wetter" },
            new string[] { "Microsoft.MicrosoftSolitaireCollection", "Solitaire" },
            new string[] { "Clipchamp.Clipchamp", "Clipchamp" },
            new string[] { "Microsoft.GetHelp", "Hilfe anfordern" },
            new string[] { "Microsoft.Getstarted", "Tipps" },
            new string[] { "Microsoft.WindowsFeedbackHub", "Feedback-Hub" },
            new string[] { "Microsoft.MicrosoftOfficeHub", "Office-Werbung (Microsoft 365)" },
            new string[] { "Microsoft.Todos", "To Do" },
            new string[] { "Microsoft.PowerAutomateDesktop", "Power Automate" },
            new string[] { "Microsoft.People", "Kontakte" },
            new string[] { "Microsoft.549981C3F5F10", "Cortana" },
            new string[] { "king.com.CandyCrushSaga", "Candy Crush" },
            new string[] { "king.com.CandyCrushSodaSaga", "Candy Crush Soda" },
            new string[] { "BytedancePte.Ltd.TikTok", "TikTok" },
            new string[] { "Microsoft.ZuneVideo", "Filme & TV" }
        };

        // welche der bekannten Apps sind am PC? — Get-AppxPackage, bisschen Zeit (bis zu 20 s)
        public static void InstalledAsync(Action<List<string[]>> done) {
            // Package names are compared case-insensitively. If PowerShell fails or times out, the
            // result is an empty list. The callback runs on a thread-pool thread.
            ThreadPool.QueueUserWorkItem(_ => {
                var found = new List<string[]>();
                string raw = RunPs("Get-AppxPackage | ForEach-Object { $_.Name }", 20000);
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Trim also strips the \r left by splitting Windows line endings at \n.
                if (raw != null) foreach (var ln in raw.Split('\n')) if (ln.Trim().Length > 0) names.Add(ln.Trim());
                foreach (var a in Apps) if (names.Contains(a[0])) found.Add(a);
                try { done(found); } catch { }
            });
        }

        /// <summary>
        /// Packages are removed one after another, each with up to 60 seconds. Names outside the
        /// letter/digit/dot/hyphen/underscore pattern are skipped, so no quote or space can end the
        /// single-quoted -Name argument.
        /// </summary>
        public static void RemoveAsync(List<string> packages, Action done) {
            ThreadPool.QueueUserWorkItem(_ => {
                foreach (var p in packages) {
                    if (!Regex.IsMatch(p, @"^[A-Za-z0-9\.\-_]+$")) continue;
                    RunPs("Get-AppxPackage -Name '" + p + "' | Remove-AppxPackage -ErrorAction SilentlyContinue", 60000);
                }
                try { done(); } catch { }
            });
        }

        static string RunPs(string script, int timeout) {
            try {
                // Double quotes in the script are escaped with a backslash so the whole script
                // reaches -Command as one argument; the return value is the captured standard
                // output.
                var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"","\\\"") + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                var p = Process.Start(psi);
                // Both pipes are read while waiting, so a full pipe cannot block the child. Returns
                // null if the process cannot be started or does not end within the timeout.
                try { p.StandardError.ReadToEndAsync(); var o = p.StandardOutput.ReadToEndAsync(); return p.WaitForExit(timeout) ? o.Result : null; }
                finally { if (p != null) p.Dispose(); }
            } catch { return null; }
        }
    }
}
