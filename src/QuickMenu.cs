using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Norneto {
    // ====== Schnellmenü (Alt + X) ======
    // Farben, Crosshair, Info-Anzeige, Game-Modus und Presets umschalten – ohne das Hauptfenster.
    internal static class QuickMenu {
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Eine Kurztaste wurde an- oder abgeschaltet; MainForm registriert neu.</summary>
        public static event Action HotkeyChanged;
        static ContextMenuStrip menu;

        public static void NotifyHotkeyChanged() {
            Action h = HotkeyChanged;
            if (h != null) h();
        }

        public static void Toggle(IApp app, Action<string> applyPreset) {
            if (menu != null && menu.Visible) { menu.Close(); return; }
            if (menu != null) menu.Dispose();
            Settings s = app.Settings;
            menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false, ShowCheckMargin = true };
            Item(L.T("Farben"), s.ColorsOn, delegate { s.ColorsOn = !s.ColorsOn; app.ApplyColors(); });
            Item(L.T("Crosshair"), s.CrosshairOn, delegate { s.CrosshairOn = !s.CrosshairOn; app.ApplyCrosshair(); });
            Item(L.T("Info-Anzeige"), s.MonitorOn, delegate { s.MonitorOn = !s.MonitorOn; app.ApplyMonitor(); });
            Item(L.T("Game-Modus"), s.GameModeOn, delegate {
                // Wie auf der Boost-Seite: sofort speichern, beim Ausschalten einen laufenden Game-Modus beenden.
                s.GameModeOn = !s.GameModeOn; s.Save();
                if (!s.GameModeOn) GameMode.Deactivate();
            });
            menu.Items.Add(new ToolStripSeparator());
            foreach (string name in Presets.Names) {
                string n = name;
                Item(L.T("Preset") + ": " + L.T(n), false, delegate { applyPreset(n); });
            }
            // Das Menü kommt auch über ein Spiel: an der Maus zeigen und nach vorne holen, damit ein
            // Klick daneben es wieder schließt.
            menu.Show(Cursor.Position);
            SetForegroundWindow(menu.Handle);
        }

        static void Item(string text, bool on, EventHandler click) {
            var item = new ToolStripMenuItem(text) { Checked = on, ForeColor = Theme.Text };
            item.Click += click;
            menu.Items.Add(item);
        }
    }
}
