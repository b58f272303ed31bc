/*
 * Switches a focus state by setting the taskbar to auto-hide through SHAppBarMessage and by
 * writing ToastEnabled as 0 under the per-user PushNotifications key. When switching on, Set
 * records in static fields which of the two it actually changed and the earlier ToastEnabled
 * value. Switching off undoes only those recorded changes. A call that asks for the current state
 * does nothing.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Norneto {
    // Fokus-Modus: Taskleiste automatisch ausblenden und Windows-Benachrichtigungen aus.
    // Gemerkt wird nur, was beim Einschalten wirklich geändert wurde; nur das wird beim Ausschalten
    // zurückgestellt, eigene Einstellungen des Nutzers bleiben.
    internal static class FocusMode {
        const string ToastKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications";
        const int ABM_GETSTATE = 4, ABM_SETSTATE = 10, ABS_AUTOHIDE = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct APPBARDATA { public int cbSize; public IntPtr hWnd; public int uCallbackMessage; public int uEdge; public int left, top, right, bottom; public IntPtr lParam; }

        [DllImport("shell32.dll")] static extern IntPtr SHAppBarMessage(int msg, ref APPBARDATA data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, string lParam, int flags, int timeout, out IntPtr result);

        static bool active, hidTaskbar, mutedToasts;
        /// <summary>Der Wert von ToastEnabled vor dem Einschalten; null = gab es nicht.</summary>
        static object toastBefore;

        public static bool Active { get { return active; } }

        public static void Set(bool on) {
            if (on == active) return;
            if (on) {
                int state = TaskbarState();
                // Auto-hide is added only when it was off, and the other state bits are kept. If
                // it was already on, nothing is recorded, so switching off leaves it on.
                hidTaskbar = (state & ABS_AUTOHIDE) == 0;
                if (hidTaskbar) SetTaskbarState(state | ABS_AUTOHIDE);
                toastBefore = Registry.GetValue(ToastKey, "ToastEnabled", null);
                // Toasts count as already muted only when ToastEnabled exists as the int 0. A
                // missing value or any other value leads to writing 0.
                mutedToasts = !(toastBefore is int && (int)toastBefore == 0);
                if (mutedToasts) { Registry.SetValue(ToastKey, "ToastEnabled", 0, RegistryValueKind.DWord); Broadcast(); }
            } else {
                // The state is read again here, so that only the auto-hide bit is removed.
                if (hidTaskbar) SetTaskbarState(TaskbarState() & ~ABS_AUTOHIDE);
                if (mutedToasts) {
                    // An earlier int value is written back. If there was none, the value is
                    // deleted instead.
                    if (toastBefore is int) Registry.SetValue(ToastKey, "ToastEnabled", toastBefore, RegistryValueKind.DWord);
                    else using (RegistryKey k = Registry.CurrentUser.OpenSubKey(GameMode.ToastKey, true)) if (k != null) k.DeleteValue("ToastEnabled", false);
                    Broadcast();
                }
                // Both flags are cleared so that the next switch-on records afresh.
                hidTaskbar = mutedToasts = false;
            }
            active = on;
        }

        static int TaskbarState() {
            // cbSize must hold the struct size for the shell call.
            APPBARDATA d = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)) };
            return (int)SHAppBarMessage(ABM_GETSTATE, ref d);
        }

        static void SetTaskbarState(int state) {
            // ABM_SETSTATE takes the new state in lParam.
            APPBARDATA d = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)), lParam = (IntPtr)state };
            SHAppBarMessage(ABM_SETSTATE, ref d);
        }

        // WM_SETTINGCHANGE an alle Fenster, damit die Benachrichtigungs-Einstellung sofort gilt.
        static void Broadcast() {
            IntPtr r;
            SendMessageTimeout((IntPtr)0xFFFF, 0x001A, IntPtr.Zero, "PushNotifications", 2, 1000, out r);   // SMTO_ABORTIFHUNG
        }
    }
}
