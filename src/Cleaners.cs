using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Norneto {
    // ====== TEMP-DATEIEN ======
    // Nur Dateien, die älter als 1 Tag sind. Dateien in Benutzung lassen sich nicht löschen und bleiben.
    internal static class TempCleaner {
        static string Root {
            get { return Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath(); }
        }

        /// <summary>Bytes, die Clean freigeben würde (gleicher Filter).</summary>
        public static long MeasureBytes() { return Sweep(Root, DateTime.UtcNow.AddDays(-1), false); }

        /// <summary>Löscht und gibt die wirklich freigegebenen Bytes zurück.</summary>
        public static long Clean() { return Sweep(Root, DateTime.UtcNow.AddDays(-1), true); }

        // Walks the folders by hand, so a folder without access is skipped instead of ending the run.
        static long Sweep(string dir, DateTime before, bool delete) {
            long sum = 0;
            try {
                foreach (string f in Directory.GetFiles(dir)) {
                    try {
                        var fi = new FileInfo(f);
                        if (fi.LastWriteTimeUtc >= before) continue;
                        long len = fi.Length;
                        if (delete) fi.Delete();
                        sum += len;
                    } catch { }
                }
                foreach (string d in Directory.GetDirectories(dir)) sum += Sweep(d, before, delete);
            } catch { }
            return sum;
        }
    }

    // ====== RAM FREIGEBEN ======
    // Leert den Arbeitsspeicher (Working Set) der anderen Prozesse; Windows lädt nur nach, was gebraucht wird.
    internal static class MemoryCleaner {
        [DllImport("psapi.dll")] static extern bool EmptyWorkingSet(IntPtr process);

        /// <summary>
        /// Number of processes trimmed. Processes without access (system, other users) are
        /// skipped. except is a process that is left alone, e.g. the game in front.
        /// </summary>
        public static int TrimAll(int except = 0) {
            int n = 0, own = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcesses()) {
                try { if (p.Id != own && p.Id != except && EmptyWorkingSet(p.Handle)) n++; }
                catch { }
                finally { p.Dispose(); }
            }
            return n;
        }
    }
}
