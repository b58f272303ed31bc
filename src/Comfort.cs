using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Norneto {
    // Live-Wallpaper: ein randloses Fenster hinter den Desktop-Symbolen (im WorkerW, den Progman
    // auf Nachricht 0x052C anlegt), gemalt mit BackgroundFX. Pausiert, solange ein Spiel oder
    // Vollbild läuft.
    internal static class LiveWallpaper {
        /// <summary>Nur Modi ohne eigenen Zustand: sie bewegen sich allein über BackgroundFX.Advance.</summary>
        public static readonly int[] Modes = { 7, 8, 10 };

        delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, int flags, int timeout, out IntPtr result);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc proc, IntPtr lParam);
        [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SystemParametersInfo(int action, int param, StringBuilder value, int flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SystemParametersInfo(int action, int param, string value, int flags);
        [DllImport("shell32.dll")] static extern int SHQueryUserNotificationState(out int state);

        static WallForm wall;
        static System.Windows.Forms.Timer timer;
        static int mode = 10, ticks;
        static bool paused;

        class WallForm : Form {
            public WallForm() {
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void OnPaint(PaintEventArgs e) { BackgroundFX.PaintMode(e.Graphics, ClientRectangle, mode); }
        }

        /// <summary>Null = läuft, sonst der (deutsche) Fehlertext.</summary>
        public static string Start(int m) {
            Stop();
            mode = m;
            IntPtr progman = FindWindow("Progman", null), r;
            // Lässt Progman hinter den Symbolen einen eigenen WorkerW anlegen.
            SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out r);
            IntPtr worker = IntPtr.Zero;
            // Der gesuchte WorkerW folgt auf das Fenster, das SHELLDLL_DefView (die Symbole) enthält.
            EnumWindows(delegate(IntPtr h, IntPtr l) {
                if (FindWindowEx(h, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero) worker = FindWindowEx(IntPtr.Zero, h, "WorkerW", null);
                return true;
            }, IntPtr.Zero);
            if (worker == IntPtr.Zero) return "Live-Wallpaper geht auf diesem Windows nicht.";
            wall = new WallForm();
            SetParent(wall.Handle, worker);
            // Die Lage zählt jetzt im WorkerW, der den ganzen virtuellen Bildschirm bedeckt.
            Rectangle v = SystemInformation.VirtualScreen;
            wall.Bounds = new Rectangle(0, 0, v.Width, v.Height);
            wall.Show();
            ticks = 0; paused = false;
            timer = new System.Windows.Forms.Timer { Interval = 33 };
            timer.Tick += delegate {
                // Einmal pro Sekunde nachsehen, ob ein Spiel oder Vollbild vorne ist.
                if (ticks++ % 30 == 0) paused = Busy();
                if (paused) return;
                BackgroundFX.Advance(BackgroundFX.Speed / 100f);
                wall.Invalidate();
            };
            timer.Start();
            return null;
        }

        public static void SetMode(int m) {
            mode = m;
            if (wall != null) wall.Invalidate();
        }

        public static void Stop() {
            if (wall == null) return;
            timer.Dispose(); timer = null;
            wall.Close(); wall.Dispose(); wall = null;
            // Das normale Hintergrundbild neu setzen, sonst bliebe das letzte Bild stehen.
            StringBuilder path = new StringBuilder(260);
            SystemParametersInfo(0x0073, path.Capacity, path, 0);   // SPI_GETDESKWALLPAPER
            SystemParametersInfo(0x0014, 0, path.ToString(), 2);    // SPI_SETDESKWALLPAPER, SPIF_SENDCHANGE
        }

        // QUNS_BUSY (Vollbild-App), QUNS_RUNNING_D3D_FULL_SCREEN, QUNS_PRESENTATION_MODE
        static bool Busy() {
            int s;
            return SHQueryUserNotificationState(out s) == 0 && s >= 2 && s <= 4;
        }
    }

    // Räumt neue Dateien auf dem Desktop sofort ein, mit den Regeln der Desktop-Seite.
    internal static class AutoSort {
        static FileSystemWatcher watcher;
        static Settings S;
        static int sorted;

        public static int Sorted { get { return sorted; } }

        public static void Set(Settings s, bool on) {
            Stop();
            if (!on) return;
            S = s;
            watcher = new FileSystemWatcher(DesktopCleaner.DesktopDir);
            watcher.Created += delegate(object o, FileSystemEventArgs e) { Sort(e.FullPath); };
            watcher.Renamed += delegate(object o, RenamedEventArgs e) { Sort(e.FullPath); };
            watcher.EnableRaisingEvents = true;
        }

        public static void Stop() {
            if (watcher == null) return;
            watcher.Dispose();
            watcher = null;
        }

        static void Sort(string path) {
            // Halbfertige Downloads bleiben liegen; fertig umbenannt kommen sie als Renamed wieder.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".crdownload" || ext == ".part" || ext == ".tmp") return;
            // Die Regeln werden jedes Mal frisch gelesen, damit Änderungen auf der Desktop-Seite gelten.
            for (int i = 0; i < 20; i++) {
                List<DesktopCleaner.Move> plan = DesktopCleaner.Plan(S.DeskKeepLinks, S.DeskKeepFolders, S.DeskOneFolder)
                    .FindAll(m => string.Equals(m.From, path, StringComparison.OrdinalIgnoreCase));
                if (plan.Count == 0) return;
                // Eine Datei, die noch geschrieben wird, ist gesperrt: kurz warten und neu versuchen.
                if (!plan[0].IsDir) {
                    try { using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
                    catch (IOException) { Thread.Sleep(500); continue; }
                }
                int skipped;
                Interlocked.Add(ref sorted, DesktopCleaner.Run(plan, out skipped));
                return;
            }
        }
    }

    // Zwischenablage-Verlauf: die letzten 30 Texte, nur im Speicher. Ein Timer auf dem UI-Thread
    // sieht alle halbe Sekunde nach, ob ein neuer Text in der Zwischenablage liegt.
    internal static class ClipHistory {
        const int Max = 30;
        static readonly List<string> items = new List<string>();
        static System.Windows.Forms.Timer timer;
        static string last;

        /// <summary>Einmalig: der nächste neue Text wird nicht gemerkt (eigenes Kopieren).</summary>
        public static bool Ignore;
        public static event Action Changed;

        /// <summary>Neueste zuerst.</summary>
        public static IList<string> Items { get { lock (items) return items.ToArray(); } }

        public static void Set(bool on) {
            if (on == (timer != null)) return;
            if (!on) { timer.Dispose(); timer = null; lock (items) items.Clear(); return; }
            last = Read();
            timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += delegate { Watch(); };
            timer.Start();
        }

        static void Watch() {
            string t = Read();
            if (t == null || t == last) return;
            last = t;
            if (Ignore) { Ignore = false; return; }
            Add(t);
        }

        /// <summary>Null, wenn kein Text da ist oder ein anderes Programm die Zwischenablage hält.</summary>
        static string Read() {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; } catch { return null; }
        }

        static void Add(string t) {
            lock (items) {
                items.Remove(t);
                items.Insert(0, t);
                if (items.Count > Max) items.RemoveAt(Max);
            }
            Action h = Changed;
            if (h != null) h();
        }

        /// <summary>Legt den ganzen Text wieder in die Zwischenablage und schiebt ihn nach oben.</summary>
        public static void CopyBack(string text) {
            last = text;
            try { Clipboard.SetText(text); } catch { }
            Add(text);
        }
    }
}
