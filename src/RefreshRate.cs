/*
 * Reads and changes the display mode of the primary screen through the Win32 display-settings
 * calls, passing null as the device name. Every DEVMODE handed to those calls comes from
 * NewDevMode, so its size field is filled in. Current reads the active mode. Modes walks the mode
 * list and returns a filtered, deduplicated and sorted set. Read combines the two to find the
 * highest refresh rate at the current resolution. Set keeps the current width and height and hands
 * off to SetMode, which applies only the fields flagged in dmFields and writes the change to the
 * registry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Norneto {
    // ====== BILDWIEDERHOLRATE / AUFLÖSUNG ======
    // Anzeigemodus des Hauptbildschirms über EnumDisplaySettings / ChangeDisplaySettingsEx.
    internal static class RefreshRate {
        /// <summary>
        /// Fields are marshalled in declaration order, with inline 32-character strings, so
        /// reordering or retyping one shifts every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields;
            public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettings(string device, int modeNum, ref DEVMODE dm);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE dm, IntPtr hwnd, int flags, IntPtr param);

        /// <summary>
        /// ENUM_CURRENT_SETTINGS asks for the active mode instead of an entry by index.
        /// </summary>
        const int ENUM_CURRENT_SETTINGS = -1, CDS_UPDATEREGISTRY = 1, DISP_CHANGE_SUCCESSFUL = 0;
        const int DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000, DM_DISPLAYFIXEDOUTPUT = 0x20000000;

        /// <summary>Ein Anzeigemodus (physische Pixel).</summary>
        public class Mode { public int Width, Height, Hz; }

        static DEVMODE NewDevMode() {
            var dm = new DEVMODE();
            // The API reads dmSize to know how large the struct it received is.
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            return dm;
        }

        /// <summary>Aktueller Modus des Hauptbildschirms.</summary>
        public static bool Current(out int width, out int height, out int hz) {
            var dm = NewDevMode();
            bool ok = EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref dm);
            // The out values are assigned even when ok is false, so callers must check the result
            // first.
            width = dm.dmPelsWidth; height = dm.dmPelsHeight; hz = dm.dmDisplayFrequency;
            return ok;
        }

        /// <summary>
        /// Every mode the primary display offers, each width/height/Hz once, largest first. Modes
        /// of another colour depth than the current one are left out.
        /// </summary>
        public static List<Mode> Modes() {
            var list = new List<Mode>();
            var cur = NewDevMode();
            bool haveCur = EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref cur);
            // There is no upper bound: the loop runs until the first index the enumeration
            // rejects.
            for (int i = 0; ; i++) {
                var dm = NewDevMode();
                if (!EnumDisplaySettings(null, i, ref dm)) break;
                // If the current mode cannot be read, modes of every colour depth are kept.
                if (haveCur && dm.dmBitsPerPel != cur.dmBitsPerPel) continue;
                // Entries that differ only in fields other than size and Hz are collapsed, and the
                // first one seen wins.
                if (list.Exists(m => m.Width == dm.dmPelsWidth && m.Height == dm.dmPelsHeight && m.Hz == dm.dmDisplayFrequency)) continue;
                list.Add(new Mode { Width = dm.dmPelsWidth, Height = dm.dmPelsHeight, Hz = dm.dmDisplayFrequency });
            }
            // Sorts by width, then height, then Hz, all descending, so 1920x1080@144 comes before
            // 1920x1080@60, which comes before 1600x900@144.
            list.Sort((a, b) => a.Width != b.Width ? b.Width - a.Width : a.Height != b.Height ? b.Height - a.Height : b.Hz - a.Hz);
            return list;
        }

        /// <summary>current = jetzige Hz, max = höchste Hz bei der jetzigen Auflösung.</summary>
        public static bool Read(out int current, out int max) {
            int w, h;
            max = 0;
            if (!Current(out w, out h, out current)) return false;
            // Starting at the current rate means max is never below current, even if Modes does
            // not list the active mode.
            max = current;
            foreach (Mode m in Modes())
                if (m.Width == w && m.Height == h && m.Hz > max) max = m.Hz;
            return true;
        }

        /// <summary>Stellt die Hz bei gleicher Auflösung um (bleibt auch nach Neustart).</summary>
        public static bool Set(int hz) {
            int w, h, cur;
            // The short-circuit means no change is attempted when the current mode cannot be read,
            // and -1 keeps the scaling as it is.
            return Current(out w, out h, out cur) && SetMode(w, h, hz, -1);
        }

        /// <summary>
        /// Switches resolution and Hz. scaling is the display's scaling for resolutions below the
        /// native one (0 = Standard, 1 = Strecken, 2 = Zentriert); -1 leaves it as it is.
        /// </summary>
        public static bool SetMode(int width, int height, int hz, int scaling) {
            var dm = NewDevMode();
            dm.dmPelsWidth = width; dm.dmPelsHeight = height; dm.dmDisplayFrequency = hz;
            // Only flagged fields are applied, so the zeroed remaining fields of the fresh struct
            // are ignored.
            dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
            // For example, scaling 1 writes 1 into dmDisplayFixedOutput and adds its flag; any
            // negative value skips both.
            if (scaling >= 0) { dm.dmDisplayFixedOutput = scaling; dm.dmFields |= DM_DISPLAYFIXEDOUTPUT; }
            // Any result other than DISP_CHANGE_SUCCESSFUL, including a request for a restart,
            // yields false.
            return ChangeDisplaySettingsEx(null, ref dm, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero) == DISP_CHANGE_SUCCESSFUL;
        }
    }
}
