using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Norneto {
    // ====== GAME-MODUS ======
    // Solange ein Spiel im Vollbild vorne ist: andere Apps bremsen, Höchstleistung, RAM leeren,
    // Benachrichtigungen stumm, gewählte Apps schließen. Danach kommt alles so zurück, wie es vorher war.
    // Das Spiel selbst wird nie angefasst.
    internal static class GameMode {
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

        internal const string ToastKey = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";

        // Typische Hintergrund-Fresser: Browser, Chat, Launcher, Musik.
        static readonly HashSet<string> Slow = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "Discord", "Spotify", "Teams", "ms-teams",
            "Telegram", "WhatsApp", "steam", "steamwebhelper", "EpicGamesLauncher", "EpicWebHelper", "Battle.net",
            "EADesktop", "Origin", "UbisoftConnect", "upc", "GalaxyClient", "RiotClientServices", "OneDrive", "Dropbox"
        };

        // Windows und Anti-Cheat: tauchen in der App-Liste nicht auf und werden nie geschlossen.
        static readonly HashSet<string> Locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "System", "Idle", "explorer", "dwm", "csrss", "winlogon", "wininit", "services", "lsass", "smss", "svchost",
            "sihost", "ctfmon", "taskhostw", "RuntimeBroker", "ShellExperienceHost", "StartMenuExperienceHost",
            "SearchHost", "SearchApp", "TextInputHost", "ApplicationFrameHost", "SystemSettings", "LockApp",
            "fontdrvhost", "conhost", "dllhost", "Taskmgr", "SecurityHealthSystray", "SecHealthUI", "MsMpEng",
            "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService", "BEServices", "vgc", "vgtray", "FACEIT", "FaceitClient",
            "EAAntiCheat.GameService", "PnkBstrA", "PnkBstrB", "GameGuard", "xigncode", "ACE-Tray", "mhyprot"
        };

        static readonly object gate = new object();
        static readonly List<KeyValuePair<Process, ProcessPriorityClass>> lowered = new List<KeyValuePair<Process, ProcessPriorityClass>>();
        static readonly List<string> closed = new List<string>();
        static string powerWas;
        static bool muted;
        static object toastWas;
        static string game = "";

        /// <summary>True, solange die Maßnahmen angewendet sind.</summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Every 5 s from MainForm. Applies the chosen measures when a fullscreen game comes to the
        /// front and undoes them when it is gone or the game mode was switched off.
        /// </summary>
        public static void Tick(Settings s, int seconds) {
            if (!s.GameModeOn) { Deactivate(); return; }
            bool own;
            string title = ForegroundWindow.Title(out own);
            bool playing = !own && ForegroundWindow.IsFullscreen();
            if (playing && !Active) Activate(s, title);
            else if (!playing && Active) Deactivate();
        }

        static void Activate(Settings s, string title) {
            lock (gate) {
                uint pid;
                GetWindowThreadProcessId(GetForegroundWindow(), out pid);
                int gamePid = (int)pid, own = Process.GetCurrentProcess().Id;
                game = title.Trim();
                Active = true;

                if (s.GmClose) {
                    foreach (string name in (s.GmCloseApps ?? "").Split('|')) {
                        if (name.Trim().Length == 0 || Locked.Contains(name.Trim())) continue;
                        foreach (Process p in Process.GetProcessesByName(name.Trim())) {
                            try {
                                if (p.Id == gamePid || p.Id == own) continue;
                                // The path is kept before closing, so the app can be started again.
                                string path = p.MainModule.FileName;
                                if (!p.CloseMainWindow() || !p.WaitForExit(2000)) p.Kill();
                                if (!closed.Contains(path)) closed.Add(path);
                            } catch { }
                            finally { p.Dispose(); }
                        }
                    }
                }
                if (s.GmPriority) {
                    foreach (Process p in Process.GetProcesses()) {
                        bool keep = false;
                        try {
                            // Only apps at normal priority are lowered; the value found is restored later.
                            if (p.Id != gamePid && p.Id != own && Slow.Contains(p.ProcessName) && p.PriorityClass == ProcessPriorityClass.Normal) {
                                p.PriorityClass = ProcessPriorityClass.BelowNormal;
                                lowered.Add(new KeyValuePair<Process, ProcessPriorityClass>(p, ProcessPriorityClass.Normal));
                                keep = true;
                            }
                        } catch { }
                        if (!keep) p.Dispose();
                    }
                }
                if (s.GmPower) {
                    // A plan that is already high performance (e.g. the Boost tweak) stays untouched.
                    string cur = PowerPlanTweak.ActiveScheme();
                    if (cur != null && cur != PowerPlanTweak.High && PowerPlanTweak.SetScheme(PowerPlanTweak.High)) powerWas = cur;
                }
                if (s.GmRam) MemoryCleaner.TrimAll(gamePid);
                if (s.GmMute) {
                    try {
                        using (var k = Registry.CurrentUser.CreateSubKey(ToastKey)) {
                            toastWas = k.GetValue("ToastEnabled");
                            k.SetValue("ToastEnabled", 0, RegistryValueKind.DWord);
                        }
                        muted = true;
                    } catch { }
                }
            }
        }

        /// <summary>Macht alles rückgängig. Ohne aktiven Game-Modus passiert nichts. Von jedem Thread aus aufrufbar.</summary>
        public static void Deactivate() {
            lock (gate) {
                if (!Active) return;
                Active = false;
                foreach (var e in lowered) {
                    try { e.Key.PriorityClass = e.Value; } catch { }
                    e.Key.Dispose();
                }
                lowered.Clear();
                if (powerWas != null) { PowerPlanTweak.SetScheme(powerWas); powerWas = null; }
                if (muted) {
                    muted = false;
                    try {
                        using (var k = Registry.CurrentUser.CreateSubKey(ToastKey)) {
                            if (toastWas == null) k.DeleteValue("ToastEnabled", false);
                            else k.SetValue("ToastEnabled", toastWas);
                        }
                    } catch { }
                }
                foreach (string path in closed) {
                    try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) }); } catch { }
                }
                closed.Clear();
                game = "";
            }
        }

        public static string StatusText(Settings s) {
            if (!s.GameModeOn) return "Aus – schalte ihn oben ein.";
            if (Active) return "● Aktiv: " + (game.Length > 0 ? game : "Spiel im Vollbild");
            return "Bereit – wartet auf ein Spiel im Vollbild …";
        }

        /// <summary>Offene Programme (mit Fenster), ohne Windows, Anti-Cheat und Norneto selbst.</summary>
        public static List<string> RunningApps() {
            var names = new List<string>();
            int own = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses()) {
                try {
                    if (p.Id != own && p.MainWindowHandle != IntPtr.Zero && !Locked.Contains(p.ProcessName) && !names.Contains(p.ProcessName))
                        names.Add(p.ProcessName);
                } catch { }
                finally { p.Dispose(); }
            }
            return names;
        }
    }
}
