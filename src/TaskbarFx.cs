using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Norneto {
    // ====== DURCHSICHTIGE TASKLEISTE ======
    // Setzt den Accent der Taskleisten-Fenster von außen (SetWindowCompositionAttribute), kein Hook in den Explorer.
    // Der Explorer setzt ihn ab und zu zurück, darum setzt ein Timer ihn immer wieder.
    internal static class TaskbarFx {
        [StructLayout(LayoutKind.Sequential)] struct AccentPolicy { public int State, Flags, Color, AnimationId; }
        [StructLayout(LayoutKind.Sequential)] struct CompositionData { public int Attribute; public IntPtr Data; public int Size; }
        [DllImport("user32.dll")] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")] static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref CompositionData data);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr hwnd);

        const int WCA_ACCENT_POLICY = 19;
        const int ACCENT_DISABLED = 0, ACCENT_TRANSPARENTGRADIENT = 2, ACCENT_BLURBEHIND = 3, ACCENT_ACRYLICBLURBEHIND = 4;

        static Timer timer;
        static Settings settings;
        static bool applied;

        /// <summary>
        /// TbMode: 0 = klar, 1 = Blur, 2 = Acryl, 3 = Farbe. TbOpacity only counts for Acryl and
        /// Farbe. TbOn off stops the effect. Safe to call after every change.
        /// </summary>
        public static void FromSettings(Settings s) {
            if (!s.TbOn) { Stop(); return; }
            settings = s;
            if (timer == null) { timer = new Timer { Interval = 500 }; timer.Tick += delegate { Apply(); }; }
            Apply();
            timer.Start();
        }

        static void Apply() {
            Settings s = settings;
            // With TbMaxNormal, a maximized window in front gets the normal taskbar.
            if (s.TbMaxNormal && IsZoomed(GetForegroundWindow())) { SetAll(ACCENT_DISABLED, 0); return; }
            int state = s.TbMode == 1 ? ACCENT_BLURBEHIND : s.TbMode == 2 ? ACCENT_ACRYLICBLURBEHIND : ACCENT_TRANSPARENTGRADIENT;
            int alpha = s.TbMode >= 2 ? s.TbOpacity * 255 / 100 : 0;
            Color c = s.TbAccent ? Color.FromArgb(s.AccentArgb) : Color.Black;
            // GradientColor is ABGR.
            SetAll(state, (alpha << 24) | (c.B << 16) | (c.G << 8) | c.R);
            applied = true;
        }

        static void SetAll(int state, int abgr) {
            var accent = new AccentPolicy { State = state, Flags = 2, Color = abgr };
            int size = Marshal.SizeOf(typeof(AccentPolicy));
            IntPtr mem = Marshal.AllocHGlobal(size);
            try {
                Marshal.StructureToPtr(accent, mem, false);
                var data = new CompositionData { Attribute = WCA_ACCENT_POLICY, Data = mem, Size = size };
                // The main taskbar, then one per further monitor.
                IntPtr h = FindWindow("Shell_TrayWnd", null);
                if (h != IntPtr.Zero) SetWindowCompositionAttribute(h, ref data);
                for (h = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_SecondaryTrayWnd", null); h != IntPtr.Zero;
                     h = FindWindowEx(IntPtr.Zero, h, "Shell_SecondaryTrayWnd", null))
                    SetWindowCompositionAttribute(h, ref data);
            } finally { Marshal.FreeHGlobal(mem); }
        }

        /// <summary>Zurück zur normalen Taskleiste. Tut nichts, wenn nie etwas gesetzt wurde.</summary>
        public static void Stop() {
            if (timer != null) timer.Stop();
            if (!applied) return;
            applied = false;
            SetAll(ACCENT_DISABLED, 0);
        }
    }
}
