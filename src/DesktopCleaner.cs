/*
 * Tidies the top level of the Desktop by moving entries into folders per category. Plan scans
 * files and folders and maps each file to a category by its lowercased extension. It skips
 * desktop.ini, entries starting with ~$, hidden or system entries, and the category folders
 * themselves. Count tallies that plan per category. Run performs the moves, picking a free name
 * when the target is taken, and appends one "target<TAB>source" line per successful move to an
 * undo log under AppData. Undo reads that log newest first, moves entries back, keeps only failed
 * lines, and deletes category folders left empty.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: AssemblyVersion("5.29.0.0")]

namespace Norneto
{
    // ============================================================
    // DesktopCleaner — räumt den Desktop grob auf
    // Sortiert Dateien nach Typ in Ordner (Bilder, Videos, Musik, …).
    // ============================================================
    internal static class DesktopCleaner
    {
        /// <summary>
        /// Container folder used when oneFolder is set; IsOurFolder also treats this name as
        /// protected.
        /// </summary>
        public const string RootName = "Aufgeräumt";

        // Endung klein -> Ordnername, der Rest: Sonstiges.
        public static readonly Cat[] Cats = new Cat[] {
            new Cat("Bilder", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".heic", ".ico", ".svg", ".tif", ".tiff", ".psd", ".jfif"),
            new Cat("Videos", ".mp4", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".flv", ".m4v"),
            new Cat("Musik", ".mp3", ".wav", ".flac", ".ogg", ".m4a", ".aac", ".wma", ".opus"),
            new Cat("Dokumente", ".pdf", ".doc", ".docx", ".txt", ".rtf", ".odt", ".xls", ".xlsx", ".csv", ".ppt", ".pptx", ".md", ".epub", ".log", ".json"),
            new Cat("Archive", ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso"),
            new Cat("Programme", ".exe", ".msi", ".bat", ".cmd", ".ps1", ".jar", ".appx", ".msix", ".reg"),
            new Cat("Verknüpfungen", ".lnk", ".url"),
            new Cat("Ordner"),
            new Cat("Sonstiges"),
        };

        public class Cat { public string Name; public string[] Ext; public Cat(string name, params string[] ext) { Name = name; Ext = ext; } }

        public class Move
        {
            public string From;
            public string To;
            public string Cat;
            public bool IsDir;
        }

        public static string DesktopDir
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        }

        /// <summary>
        /// Run appends to this log; Undo rewrites it with the lines that failed or deletes it.
        /// </summary>
        static string UndoFile
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"), "desktop-undo.txt"); }
        }

        /// <summary>
        /// "Foto.JPG" gives ".jpg", which maps to Bilder; a name without an extension yields an
        /// empty string, which matches nothing and ends in Sonstiges.
        /// </summary>
        static string CatOf(string path, bool isDir)
        {
            if (isDir) return "Ordner";
            string ext = Path.GetExtension(path).ToLowerInvariant();
            foreach (Cat c in Cats)
                foreach (string e in c.Ext)
                    if (e == ext) return c.Name;
            return "Sonstiges";
        }

        static bool IsOurFolder(string name)
        {
            if (string.Equals(name, RootName, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (Cat c in Cats)
                if (string.Equals(name, c.Name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static List<Move> Plan(bool keepLinks, bool keepFolders, bool oneFolder)
        {
            var plan = new List<Move>();
            string desk = DesktopDir;
            if (!Directory.Exists(desk)) return plan;
            // Category folders go either directly on the Desktop or inside the container folder.
            string root = oneFolder ? Path.Combine(desk, RootName) : desk;

            foreach (string f in Directory.GetFiles(desk))
            {
                string name = Path.GetFileName(f);
                if (Skip(f, name)) continue;
                string cat = CatOf(f, false);
                if (keepLinks && cat == "Verknüpfungen") continue;
                plan.Add(new Move { From = f, To = Path.Combine(Path.Combine(root, cat), name), Cat = cat });
            }

            if (!keepFolders)
                foreach (string d in Directory.GetDirectories(desk))
                {
                    string name = Path.GetFileName(d);
                    // Skipping folders that carry a category or container name keeps a second run
                    // from moving them into Ordner.
                    if (IsOurFolder(name) || Skip(d, name)) continue;
                    plan.Add(new Move { From = d, To = Path.Combine(Path.Combine(root, "Ordner"), name), Cat = "Ordner", IsDir = true });
                }

            return plan;
        }

        // Systemzeug (desktop.ini), versteckte und Sperr-Dateien lässt man in Ruhe
        static bool Skip(string path, string name)
        {
            if (string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
            // Names starting with ~$ are skipped.
            if (name.StartsWith("~$")) return true;
            try
            {
                FileAttributes a = File.GetAttributes(path);
                if ((a & FileAttributes.Hidden) != 0 || (a & FileAttributes.System) != 0) return true;
            }
            catch { return true; }
            return false;
        }

        public static Dictionary<string, int> Count(List<Move> plan)
        {
            var counts = new Dictionary<string, int>();
            foreach (Move m in plan)
            {
                // TryGetValue leaves c at 0 for a new category, so the first entry stores 1.
                int c; counts.TryGetValue(m.Cat, out c);
                counts[m.Cat] = c + 1;
            }
            return counts;
        }

        // Gibt die Anzahl verschobener Einträge zurück.
        public static int Run(List<Move> plan, out int skipped)
        {
            skipped = 0;
            int done = 0;
            var undo = new List<string>();
            foreach (Move m in plan)
            {
                try
                {
                    // Category folders are created on demand, right before the first move into
                    // them.
                    Directory.CreateDirectory(Path.GetDirectoryName(m.To));
                    // The free name is checked just before moving, so earlier moves in this loop
                    // are already taken into account.
                    string to = Free(m.To);
                    if (m.IsDir) Directory.Move(m.From, to);
                    else File.Move(m.From, to);
                    // The log records the name actually used, which may carry a " (2)" suffix, so
                    // Undo finds the entry.
                    undo.Add(to + "\t" + m.From);
                    done++;
                }
                catch { skipped++; }
            }
            if (undo.Count > 0)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(UndoFile));
                    // Appending lets several runs accumulate, and a single Undo reverses all of
                    // them.
                    File.AppendAllLines(UndoFile, undo.ToArray(), Encoding.UTF8);
                }
                catch { }
            }
            return done;
        }

        // Zielname vergeben, falls schon etwas dort liegt — nichts überschreiben
        static string Free(string path)
        {
            // When "a.txt" is taken, the loop tries "a (2).txt" through "a (999).txt". After that
            // it adds six hex characters from a new Guid.
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            for (int i = 2; i < 1000; i++)
            {
                string c = Path.Combine(dir, stem + " (" + i + ")" + ext);
                if (!File.Exists(c) && !Directory.Exists(c)) return c;
            }
            return Path.Combine(dir, stem + " " + Guid.NewGuid().ToString("N").Substring(0, 6) + ext);
        }

        public static int UndoCount
        {
            // Each log line stands for one move; a missing or unreadable log reports 0.
            get { try { return File.Exists(UndoFile) ? File.ReadAllLines(UndoFile).Length : 0; } catch { return 0; } }
        }

        public static int Undo(out int failed)
        {
            failed = 0;
            int done = 0;
            if (!File.Exists(UndoFile)) return 0;
            string[] lines;
            try { lines = File.ReadAllLines(UndoFile, Encoding.UTF8); }
            catch { return 0; }

            var keep = new List<string>();   // alles, was diesmal schiefgeht -> für den nächsten Versuch stehen lassen
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The newest lines are processed first, so later runs are reversed before earlier
            // ones.
            for (int i = lines.Length - 1; i >= 0; i--)   // von hinten, Ordner mit drin
            {
                string[] p = lines[i].Split('\t');
                // Lines without exactly one tab are neither undone nor kept, so they vanish when
                // the log is rewritten.
                if (p.Length != 2) continue;
                string from = p[0], to = p[1];
                try
                {
                    // If the original spot is occupied again, Free picks a numbered name. If
                    // neither path exists, nothing is moved or counted and the line is dropped.
                    if (Directory.Exists(from)) { Directory.Move(from, Free(to)); done++; }
                    else if (File.Exists(from)) { File.Move(from, Free(to)); done++; }
                    dirs.Add(Path.GetDirectoryName(from));
                }
                catch { failed++; keep.Insert(0, lines[i]); }
            }
            // Category folders go first, so the container can be removed afterwards once it is
            // empty.
            foreach (string d in dirs) TryRemoveEmpty(d);
            TryRemoveEmpty(Path.Combine(DesktopDir, RootName));
            try
            {
                // The log is deleted once everything is restored; otherwise only the failed lines
                // remain for the next attempt.
                if (keep.Count == 0) File.Delete(UndoFile);
                else File.WriteAllLines(UndoFile, keep.ToArray(), Encoding.UTF8);
            }
            catch { }
            return done;
        }

        static void TryRemoveEmpty(string dir)
        {
            try { if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); }
            catch { }
        }

        public static void OpenFolder(bool oneFolder)
        {
            try
            {
                string root = oneFolder ? Path.Combine(DesktopDir, RootName) : DesktopDir;
                // Without a container folder, the Desktop itself is opened.
                if (!Directory.Exists(root)) root = DesktopDir;
                Process.Start("explorer.exe", "\"" + root + "\"");
            }
            catch { }
        }
    }
}
