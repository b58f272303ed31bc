using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Norneto
{
    /// <summary>
    /// Die Exe, für die zuletzt die Verknüpfungen gemacht wurden, ist "die installierte"
    /// (HKCU\Software\Norneto, Path). Eine andere Kopie gibt an sie ab, solange sie nicht älter ist.
    /// </summary>
    internal static class Installer
    {
        const string Key = @"Software\Norneto";

        static string Installed()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
                return k == null ? null : k.GetValue("Path") as string;
        }

        static bool Same(string a, string b)
        {
            return a != null && String.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>true = die installierte Exe wurde mit denselben Argumenten gestartet; dieser Prozess endet.</summary>
        public static bool Redirect(string[] args)
        {
            try
            {
                string exe = Application.ExecutablePath, home = Installed();
                if (home == null || Same(home, exe) || !File.Exists(home)) return false;
                // Eine neuere Kopie (z. B. frisch geladen) läuft selbst und wird beim Start die installierte.
                if (AssemblyName.GetAssemblyName(home).Version < typeof(Installer).Assembly.GetName().Version) return false;
                StringBuilder line = new StringBuilder();
                foreach (string a in args) line.Append(line.Length > 0 ? " " : "").Append('"').Append(a).Append('"');
                Process.Start(new ProcessStartInfo(home, line.ToString()) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(home) });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Läuft bei jedem Start auf einem Pool-Thread: nur wenn die Exe neu oder umgezogen ist,
        /// werden Desktop- und Startmenü-Verknüpfung (neu) gemacht und der Pfad gemerkt.
        /// </summary>
        public static void EnsureShortcuts()
        {
            try
            {
                string exe = Application.ExecutablePath;
                if (Same(Installed(), exe)) return;
                Link(Environment.SpecialFolder.DesktopDirectory, exe);
                Link(Environment.SpecialFolder.Programs, exe);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("Path", exe);
            }
            catch { }
        }

        // Über das Windows Script Host-Objekt, wie es jedes Setup macht. Fehlt es, gibt es keine Verknüpfung.
        static void Link(Environment.SpecialFolder folder, string exe)
        {
            object shell = null;
            try
            {
                string dir = Environment.GetFolderPath(folder);
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (dir.Length == 0 || !Directory.Exists(dir) || t == null) return;
                shell = Activator.CreateInstance(t);
                object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(dir, "Norneto.lnk") });
                Type lt = lnk.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { exe });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Path.GetDirectoryName(exe) });
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { exe + ",0" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            }
            catch { }
            finally { if (shell != null) try { Marshal.ReleaseComObject(shell); } catch { } }
        }
    }

    /// <summary>
    /// Nach einer neuen Version zeigt der Explorer noch das alte Symbol aus seinem Cache. Einmal
    /// je Version bekommt die Shell Bescheid, dass sich Symbole geändert haben (im Hintergrund).
    /// </summary>
    internal static class IconRefresh
    {
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        const int SHCNE_ASSOCCHANGED = 0x08000000;
        const uint SHCNF_IDLIST = 0;

        public static void Run()
        {
            try
            {
                string marker = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"), "icon.ver");
                string ver = typeof(IconRefresh).Assembly.GetName().Version.ToString();
                if (File.Exists(marker) && File.ReadAllText(marker).Trim() == ver) return;
                ThreadPool.QueueUserWorkItem(delegate(object _)
                {
                    try
                    {
                        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                        Directory.CreateDirectory(Path.GetDirectoryName(marker));
                        File.WriteAllText(marker, ver);
                    }
                    catch { }
                });
            }
            catch { }
        }
    }
}
