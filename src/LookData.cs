using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Norneto {
    // "Setup teilen": Farb-Tuning + Crosshair als eine Zeile. Der Code ist ein Präfix und das
    // JSON der Werte in Base64; die zwölf Farbwerte stehen in der Reihenfolge von ColorSlots.
    internal static class LookData {
        const string Prefix = "NORNETO-SETUP1:";
        static readonly string[] Keys = { "Hue", "Saturation", "Vibrance", "Red", "Green", "Blue", "Brightness", "Contrast", "Temperature", "Gamma", "ShadowLift", "HighlightCut" };
        // Bereiche der Regler auf der Farbseite
        static readonly double[] Min = { -180, 0, 50, 0, 0, 0, -50, 50, -50, 50, 0, 0 };
        static readonly double[] Max = { 180, 300, 100, 200, 200, 200, 50, 150, 50, 200, 100, 100 };

        public static string ToCode(Settings s) {
            string[] v = ColorSlots.Pack(s).Split(';');
            StringBuilder j = new StringBuilder("{\"v\":1");
            for (int i = 0; i < Keys.Length; i++) j.Append(",\"").Append(Keys[i]).Append("\":").Append(v[i]);
            j.Append(",\"Crosshair\":\"").Append(s.Crosshair.ToCode()).Append("\",\"CrosshairAnim\":").Append(s.CrosshairAnim).Append('}');
            return Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(j.ToString()));
        }

        /// <summary>Das JSON des Codes, null für alles, was kein Setup-Code ist.</summary>
        public static string FromCode(string code) {
            if (code == null || !code.Trim().StartsWith(Prefix)) return null;
            try {
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(code.Trim().Substring(Prefix.Length)));
                return json.StartsWith("{") ? json : null;
            } catch { return null; }
        }

        /// <summary>
        /// Übernimmt Farben + Crosshair und schaltet beide ein. Fehlt ein Wert oder ist er kaputt,
        /// bleibt s unverändert und das Ergebnis ist false.
        /// </summary>
        public static bool Apply(string json, Settings s) {
            if (json == null) return false;
            CultureInfo c = CultureInfo.InvariantCulture;
            Dictionary<string, string> f = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(json, "\"(\\w+)\"\\s*:\\s*(\"[^\"]*\"|[^,}\\s]+)")) f[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
            string[] v = new string[Keys.Length];
            for (int i = 0; i < Keys.Length; i++) {
                double d;
                if (!f.ContainsKey(Keys[i]) || !double.TryParse(f[Keys[i]], NumberStyles.Float, c, out d) || double.IsNaN(d)) return false;
                v[i] = Math.Max(Min[i], Math.Min(Max[i], d)).ToString("R", c);
            }
            CrosshairSpec spec = f.ContainsKey("Crosshair") ? CrosshairSpec.FromCode(f["Crosshair"]) : null;
            int anim = 0;
            if (spec == null || (f.ContainsKey("CrosshairAnim") && !int.TryParse(f["CrosshairAnim"], NumberStyles.Integer, c, out anim))) return false;
            ColorSlots.Unpack(string.Join(";", v), s);
            s.Crosshair = spec;
            s.CrosshairAnim = Math.Max(0, Math.Min(2, anim));
            s.ColorsOn = true;
            s.CrosshairOn = true;
            return true;
        }
    }

    // Profile pro Spiel: Farben + Crosshair je Prozessname, eigene Datei neben den Einstellungen.
    // Läuft ein Spiel mit Profil, wird sein Look gesetzt; danach kommt der normale Look zurück.
    internal static class GameProfiles {
        /// <summary>"" = kein Profil aktiv, sonst der Prozessname (ohne .exe).</summary>
        public static string ActiveExe = "";
        /// <summary>Prozessname → Setup-Code (LookData).</summary>
        public static Dictionary<string, string> All = Load();

        static string normal;
        static bool normalColorsOn, normalCrosshairOn;

        static string FilePath {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"), "gameprofiles.dat"); }
        }

        static Dictionary<string, string> Load() {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath)) {
                        int eq = line.IndexOf('=');
                        if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
            } catch { }
            return d;
        }

        static void Save() {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> e in All) lines.Add(e.Key + "=" + e.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines.ToArray());
        }

        public static void Set(string exe, Settings s) { All[exe] = LookData.ToCode(s); Save(); }

        public static void Remove(string exe) { All.Remove(exe); Save(); }

        /// <summary>Alle 5 s: true, wenn sich die Einstellungen geändert haben (dann ReloadLook).</summary>
        public static bool Tick(Settings s, bool enabled) {
            string running = "";
            if (enabled && All.Count > 0)
                foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcesses()) {
                    try { if (running.Length == 0 && All.ContainsKey(p.ProcessName)) running = p.ProcessName; } catch { }
                    p.Dispose();
                }
            if (string.Equals(running, ActiveExe, StringComparison.OrdinalIgnoreCase)) return false;
            Restore(s);
            if (running.Length > 0) {
                normal = LookData.ToCode(s);
                normalColorsOn = s.ColorsOn; normalCrosshairOn = s.CrosshairOn;
                LookData.Apply(LookData.FromCode(All[running]), s);
                ActiveExe = running;
            }
            return true;
        }

        /// <summary>Setzt den normalen Look zurück, wenn gerade ein Profil aktiv ist.</summary>
        public static void Restore(Settings s) {
            if (ActiveExe.Length == 0) return;
            LookData.Apply(LookData.FromCode(normal), s);
            s.ColorsOn = normalColorsOn; s.CrosshairOn = normalCrosshairOn;
            ActiveExe = "";
        }
    }
}
