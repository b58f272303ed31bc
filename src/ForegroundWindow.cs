using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Norneto {
    // ====== Vordergrund-Fenster ======
    // Liest nur Titel, Klasse und Größe des Fensters vorne – kein anderes Programm wird geöffnet.
    internal static class ForegroundWindow {
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] struct MONITORINFO { public int Size; public RECT Monitor, Work; public uint Flags; }
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr mon, ref MONITORINFO mi);

        static readonly int ownPid = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Titel des Fensters vorne. desktopOrOwnUi ist true, wenn kein Fenster vorne ist, der
        /// Desktop bzw. die Taskleiste oder ein Fenster von Norneto selbst.
        /// </summary>
        public static string Title(out bool desktopOrOwnUi) {
            IntPtr h = GetForegroundWindow();
            desktopOrOwnUi = IsDesktopOrOwn(h);
            if (h == IntPtr.Zero) return "";
            var sb = new StringBuilder(512);
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }

        /// <summary>Fremdes Fenster vorne, das seinen ganzen Monitor bedeckt (Spiel im Vollbild).</summary>
        public static bool IsFullscreen() {
            IntPtr h = GetForegroundWindow();
            if (IsDesktopOrOwn(h) || !GetWindowRect(h, out RECT r)) return false;
            var mi = new MONITORINFO { Size = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (!GetMonitorInfo(MonitorFromWindow(h, 2), ref mi)) return false;   // MONITOR_DEFAULTTONEAREST
            return r.Left <= mi.Monitor.Left && r.Top <= mi.Monitor.Top
                && r.Right >= mi.Monitor.Right && r.Bottom >= mi.Monitor.Bottom;
        }

        // Titel enthält den gesuchten Text (ohne Groß/klein); ein leerer Suchtext passt nie.
        public static bool Matches(string title, string wanted) {
            if (string.IsNullOrWhiteSpace(wanted) || title == null) return false;
            return title.IndexOf(wanted.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool IsDesktopOrOwn(IntPtr h) {
            if (h == IntPtr.Zero) return true;
            GetWindowThreadProcessId(h, out uint pid);
            if (pid == ownPid) return true;
            var sb = new StringBuilder(64);
            GetClassName(h, sb, sb.Capacity);
            string c = sb.ToString();
            return c == "Progman" || c == "WorkerW" || c == "Shell_TrayWnd";
        }
    }
}
