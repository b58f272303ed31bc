/*
 * Switches a fixed set of HKEY_LOCAL_MACHINE DWORD values between a "Pro-Boost" setting and a
 * saved or fallback setting. Each row of Entries holds, in order, the key path, the value name,
 * the value to apply and the fallback value. DoApply and DoRevert write to the registry, so the UI
 * calls ApplyElevated or RevertElevated, which restart the executable as administrator with a
 * command-line switch. IsActive only reads values. DoApply saves the earlier values in
 * proboost.dat under the roaming AppData folder, and DoRevert reads that file and then deletes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Norneto
{
    // ProBoost: stellt die Windows-Registry auf Spiele-Priorität um (Win32PrioritySeparation=38 u. a.)
    // und sichert die alten Werte, "Revert" stellt sie wieder her.
    internal static class ProBoost
    {
        // NetworkThrottlingIndex / SystemResponsiveness: Multimedia-SystemProfile,
        // Win32PrioritySeparation: CurrentControlSet\Control\PriorityControl
        static readonly string[][] Entries = new string[][] {
            new string[] {"SYSTEM\\CurrentControlSet\\Control\\PriorityControl", "Win32PrioritySeparation", "38", "2"},
            new string[] {"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile", "SystemResponsiveness", "0", "20"},
            new string[] {"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile", "NetworkThrottlingIndex", "-1", "10"},
            new string[] {"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile\\Tasks\\Games", "GPU Priority", "8", "8"},
            new string[] {"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile\\Tasks\\Games", "Priority", "6", "2"}
        };

        static string BackupPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto", "proboost.dat"); }
        }

        /// <summary>
        /// Returns the DWORD under HKLM. It returns null when the key or value is absent or any
        /// exception occurs, so callers treat missing and unreadable values the same way.
        /// </summary>
        static int? Read(string path, string name)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(path))
                {
                    object v = k == null ? null : k.GetValue(name);
                    return v == null ? null : (int?)Convert.ToInt32(v);
                }
            }
            catch { return null; }
        }

        public static bool IsActive()
        {
            foreach (string[] e in Entries)
            {
                int? v = Read(e[0], e[1]);
                // One missing or different value makes the whole boost count as inactive. For
                // example, Priority reading 2 instead of 6 gives false.
                if (v == null || v.Value != int.Parse(e[2])) return false;
            }
            return true;
        }

        // läuft elevated
        public static void DoApply()
        {
            List<string> backup = new List<string>();
            foreach (string[] e in Entries)
            {
                int? old = Read(e[0], e[1]);
                // Writes one line per entry as path||name||value. A "-" marks a value that did not
                // exist before, so revert deletes it instead of writing a number.
                backup.Add(e[0] + "||" + e[1] + "||" + (old == null ? "-" : old.Value.ToString()));
                try
                {
                    // CreateSubKey opens the key, or creates it if it is absent. A failure on one
                    // entry is swallowed and the loop goes on with the rest.
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(e[0]))
                        k.SetValue(e[1], int.Parse(e[2]), RegistryValueKind.DWord);
                }
                catch { }
            }
            // The backup is written only after all entries are set. If this write fails, revert
            // falls back to the defaults in column 3. A backup from an earlier apply is kept: it
            // holds the values from before Pro-Boost.
            if (File.Exists(BackupPath)) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(BackupPath)); File.WriteAllLines(BackupPath, backup.ToArray()); } catch { }
        }

        public static void DoRevert()
        {
            if (File.Exists(BackupPath))
            {
                foreach (string line in File.ReadAllLines(BackupPath))
                {
                    // Lines that do not split into exactly three parts, such as blank lines, are
                    // skipped.
                    string[] p = line.Split(new[] { "||" }, StringSplitOptions.None);
                    if (p.Length != 3) continue;
                    try
                    {
                        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(p[0]))
                        {
                            if (p[2] == "-")
                            {
                                // Passing false keeps DeleteValue silent when the value is already
                                // gone.
                                k.DeleteValue(p[1], false);
                            }
                            else
                            {
                                int v;
                                if (int.TryParse(p[2], out v)) k.SetValue(p[1], v, RegistryValueKind.DWord);
                            }
                        }
                    }
                    catch { }
                }
                // The backup is deleted even if some entries could not be restored, so the next
                // apply saves fresh earlier values.
                try { File.Delete(BackupPath); } catch { }
            }
            else
            {
                // Without a backup, every entry gets its fallback value from index 3. For example,
                // Win32PrioritySeparation becomes 2 and SystemResponsiveness becomes 20.
                foreach (string[] e in Entries)
                {
                    try
                    {
                        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(e[0]))
                            k.SetValue(e[1], int.Parse(e[3]), RegistryValueKind.DWord);
                    }
                    catch { }
                }
            }
        }

        // startet die EXE elevated mit dem gewünschten Schalter
        public static bool ApplyElevated() { return RunElevated("--proboost-apply"); }
        public static bool RevertElevated() { return RunElevated("--proboost-revert"); }

        /// <summary>
        /// Starts the program's own executable through the shell with the "runas" verb, which shows
        /// the UAC prompt. If the user declines, Process.Start throws and the method returns false.
        /// Otherwise it waits up to 20 seconds and returns true once the child has started, whether
        /// or not it has finished by then.
        /// </summary>
        static bool RunElevated(string arg)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, arg);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit(20000);
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
