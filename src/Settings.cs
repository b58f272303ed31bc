/*
 * Holds every user option as a public field with its default, and persists the options as a plain
 * key=value text file under the roaming application-data folder. Load reads config.dat, or the
 * older settings.ini when config.dat is absent, while Save always writes config.dat, so one save
 * moves a legacy file over to the new name. Reading and writing share the key names, the "1"/"0"
 * encoding of flags and invariant-culture numbers, so a key added to one side must also be added
 * to the other or its value is lost on the next restart. CopyFrom copies all public fields by
 * reflection, except the backup map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Norneto
{
    internal class Settings
    {
        /// <summary>
        /// Number of crosshair slots; Load accepts Slot0 to Slot7 and Save writes the same range.
        /// </summary>
        public const int SlotCount = 8;

        public bool ColorsOn = true;
        /// <summary>
        /// These twelve colour fields mirror the values ColorSlots.Pack writes, and their defaults
        /// match the baseline Presets.ApplyTo resets to.
        /// </summary>
        public double Hue;
        public double Saturation = 100.0;
        public double Vibrance = 50.0;
        public double Red = 100.0;
        public double Green = 100.0;
        public double Blue = 100.0;
        public double Brightness;
        public double Contrast = 100.0;
        public double Temperature;
        public double Gamma = 100.0;
        public double ShadowLift;
        public double HighlightCut;
        /// <summary>
        /// Three slots, each holding a code in the ColorSlots.Pack format; Load fills ColorSlot0 to
        /// ColorSlot2 and Save skips null or empty entries.
        /// </summary>
        public string[] ColorSlots = new string[3];

        public bool TrackerOn = true;
        public int BreakRemindMin = 120;
        public bool SoundOn = true;
        public int SoundVol = 50;
        public int SoundPack;

        public bool GameModeOn;
        public bool GmPriority = true;
        public bool GmPower = true;
        public bool GmRam = true;
        public bool GmMute = true;
        public bool GmClose;
        public string GmCloseApps = "";
        public bool QuickMenuOn = true;
        public bool MicHotkeyOn = true;
        public bool PingWarnOn;
        /// <summary>
        /// Load clamps this to the range 20 to 400.
        /// </summary>
        public int PingLimit = 80;
        public bool HeatWarnOn;
        /// <summary>
        /// Load clamps both limits to the range 50 to 110.
        /// </summary>
        public int GpuLimit = 85;
        public int CpuLimit = 90;

        /// <summary>
        /// Load clamps this to the range 0 to 2.
        /// </summary>
        public int CrosshairAnim;
        public bool CrosshairOn;
        public CrosshairSpec Crosshair = new CrosshairSpec();
        /// <summary>
        /// Entries stay null until set. Load stores a slot only when CrosshairSpec.FromCode accepts
        /// its code, and Save writes only non-null entries.
        /// </summary>
        public string[] Slots = new string[SlotCount];
        public bool CrosshairGameOnly;
        public string CrosshairGameTitle = "";

        /// <summary>
        /// Saved as eight hex digits, so an opaque colour such as FF000000 reads back as the
        /// negative int -16777216 and round-trips unchanged.
        /// </summary>
        public int AccentArgb = Theme.DefaultAccent.ToArgb();
        public string ThemeName = "Norneto";
        public int Glow = 40;
        public int Radius = 12;
        public bool Gradient = true;
        public int BgMode;
        public bool TbOn;
        public bool TbAccent;
        public bool TbMaxNormal = true;
        /// <summary>
        /// Load clamps TbMode to 0 to 3 and TbOpacity to 0 to 100.
        /// </summary>
        public int TbMode;
        public int TbOpacity = 40;

        public bool DeskKeepLinks = true;
        public bool DeskKeepFolders = true;
        public bool DeskOneFolder = true;
        public bool AudioHotkeyOn;
        public string AudioA = "";
        public string AudioB = "";
        public bool VolHotkeyOn;
        public bool HdrHotkeyOn;
        public bool FocusHotkeyOn;
        public bool ProfilesOn = true;
        public string VolApp = "";
        public bool LiveWallOn;
        public bool AutoSortOn;
        public bool ClipOn;
        public int LiveWallMode = 10;
        /// <summary>
        /// Load clamps BgSpeed to 20 to 250, while the neighbouring BgDim and LiveWallMode are cast
        /// without bounds.
        /// </summary>
        public int BgSpeed = 100;
        public int BgDim = 55;
        public string BgImage = "";

        public bool MonitorOn;
        public int MonitorCorner;
        public int MonitorSize = 1;
        public int MonitorOpacity = 90;
        public bool MonitorGameOnly;
        /// <summary>
        /// The six MonShow flags are saved together as one MonShow line with a letter for each
        /// enabled flag.
        /// </summary>
        public bool MonShowGpuTemp = true;
        public bool MonShowGpuLoad = true;
        public bool MonShowCpu = true;
        public bool MonShowRam = true;
        public bool MonShowClock = true;
        public bool MonShowPing = true;

        public bool NightOn;
        public bool NightAuto;
        public int NightFrom = 1260;
        public int NightTo = 420;
        public int NightStrength = 50;
        public bool DiscordOn = true;
        public bool ResRestoreOnExit;
        /// <summary>
        /// The previous width, height and refresh rate are saved together as one ResPrev line in
        /// WxH@Hz form.
        /// </summary>
        public int ResPrevW;
        public int ResPrevH;
        public int ResPrevHz;
        /// <summary>
        /// Load maps every value other than "en" to "de", so only these two values are ever read
        /// back.
        /// </summary>
        public string Language = "de";
        /// <summary>
        /// Maps a backup name to its stored text; each entry is saved as a line prefixed with
        /// "Backup." and is left out of CopyFrom.
        /// </summary>
        public Dictionary<string, string> Backups = new Dictionary<string, string>();

        private static string Dir
        {
            // Folder shared by config.dat, the legacy settings.ini and the save log.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Dir, "config.dat"); }
        }

        private static string LegacyPath
        {
            get { return Path.Combine(Dir, "settings.ini"); }
        }

        public static Settings Load()
        {
            // config.dat wins whenever it exists. settings.ini is read only as a fallback, and if
            // that is missing too the result is all defaults.
            return Load(File.Exists(FilePath) ? FilePath : LegacyPath);
        }

        public void Save()
        {
            // Always includes backups; the two-argument overload lets other callers write a file
            // without them.
            Save(FilePath, true);
        }

        /// <summary>
        /// Copies every public instance field, so a newly added public field takes part
        /// automatically; the const SlotCount is static and is skipped. Reference-type fields such
        /// as Slots, ColorSlots and Crosshair end up pointing at the same objects as in other, so
        /// changing one of their elements afterwards affects both instances.
        /// </summary>
        public void CopyFrom(Settings other)
        {
            // Backups is itself a public field and the loop overwrites it, so this instance's own
            // dictionary is held here and put back after the loop.
            Dictionary<string, string> backups = Backups;
            foreach (FieldInfo field in typeof(Settings).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                field.SetValue(this, field.GetValue(other));
            }
            Backups = backups;
        }

        /// <summary>
        /// Truncates towards zero before bounding: 49.7 becomes 49 and then 50 with min 50, and 120
        /// becomes 110 with max 110.
        /// </summary>
        private static int Clamp(double value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, (int)value));
        }

        /// <summary>
        /// Starts from a fresh instance, so every key that is absent, unknown or has an unusable
        /// value keeps its field default. A later line with the same key overwrites an earlier one.
        /// Any exception, such as an unreadable file, is swallowed and returns whatever was read up
        /// to that point.
        /// </summary>
        public static Settings Load(string path)
        {
            Settings s = new Settings();
            try
            {
                if (!File.Exists(path))
                {
                    return s;
                }
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Skips lines without '=' and lines that start with it, since those would have
                    // an empty key.
                    if (eq <= 0)
                    {
                        continue;
                    }
                    // Only the first '=' splits the line, so a value may itself contain '='.
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    double num;
                    // Parsed once for every line but used only by the numeric cases; a failed
                    // parse leaves the field unchanged rather than setting it to zero.
                    bool isNum = double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out num);
                    // A flag is true only for exactly "1"; "true", "yes" and an empty value all
                    // read as false.
                    bool on = val == "1";
                    switch (key)
                    {
                        case "ColorsOn":
                        // "Enabled" is read as another name for ColorsOn, but Save writes only
                        // ColorsOn.
                        case "Enabled":
                            s.ColorsOn = on;
                            break;
                        case "Hue":
                            if (isNum) s.Hue = num;
                            break;
                        case "Saturation":
                            if (isNum) s.Saturation = num;
                            break;
                        case "Vibrance":
                            if (isNum) s.Vibrance = num;
                            break;
                        case "Red":
                            if (isNum) s.Red = num;
                            break;
                        case "Green":
                            if (isNum) s.Green = num;
                            break;
                        case "Blue":
                            if (isNum) s.Blue = num;
                            break;
                        case "Brightness":
                            if (isNum) s.Brightness = num;
                            break;
                        case "Contrast":
                            if (isNum) s.Contrast = num;
                            break;
                        case "Temperature":
                            if (isNum) s.Temperature = num;
                            break;
                        case "Gamma":
                            if (isNum) s.Gamma = num;
                            break;
                        case "ShadowLift":
                            if (isNum) s.ShadowLift = num;
                            break;
                        case "HighlightCut":
                            if (isNum) s.HighlightCut = num;
                            break;
                        case "TrackerOn":
                            s.TrackerOn = on;
                            break;
                        case "BreakRemindMin":
                            // Plain (int) casts like this one truncate without bounds, unlike the
                            // Clamp cases below.
                            if (isNum) s.BreakRemindMin = (int)num;
                            break;
                        case "SoundOn":
                            s.SoundOn = on;
                            break;
                        case "SoundVol":
                            if (isNum) s.SoundVol = (int)num;
                            break;
                        case "SoundPack":
                            if (isNum) s.SoundPack = (int)num;
                            break;
                        case "GameModeOn":
                            s.GameModeOn = on;
                            break;
                        case "GmPriority":
                            s.GmPriority = on;
                            break;
                        case "GmPower":
                            s.GmPower = on;
                            break;
                        case "GmRam":
                            s.GmRam = on;
                            break;
                        case "GmMute":
                            s.GmMute = on;
                            break;
                        case "GmClose":
                            s.GmClose = on;
                            break;
                        case "GmCloseApps":
                            s.GmCloseApps = val;
                            break;
                        case "QuickMenuOn":
                            s.QuickMenuOn = on;
                            break;
                        case "MicHotkeyOn":
                            s.MicHotkeyOn = on;
                            break;
                        case "PingWarnOn":
                            s.PingWarnOn = on;
                            break;
                        case "PingLimit":
                            // Out-of-range values are pulled to the bounds: a PingLimit of 500
                            // becomes 400, and 5 becomes 20.
                            if (isNum) s.PingLimit = Clamp(num, 20, 400);
                            break;
                        case "HeatWarnOn":
                            s.HeatWarnOn = on;
                            break;
                        case "GpuLimit":
                            if (isNum) s.GpuLimit = Clamp(num, 50, 110);
                            break;
                        case "CpuLimit":
                            if (isNum) s.CpuLimit = Clamp(num, 50, 110);
                            break;
                        case "CrosshairAnim":
                            if (isNum) s.CrosshairAnim = Clamp(num, 0, 2);
                            break;
                        case "CrosshairOn":
                            s.CrosshairOn = on;
                            break;
                        case "Crosshair":
                            {
                                // A code that FromCode rejects leaves the current crosshair in
                                // place.
                                CrosshairSpec spec = CrosshairSpec.FromCode(val);
                                if (spec != null) s.Crosshair = spec;
                                break;
                            }
                        case "CrosshairGameOnly":
                            s.CrosshairGameOnly = on;
                            break;
                        case "CrosshairGameTitle":
                            s.CrosshairGameTitle = val;
                            break;
                        case "Accent":
                            {
                                int argb;
                                // Expects hex without a prefix, as Save writes it; any other text
                                // keeps the default accent.
                                if (int.TryParse(val, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb)) s.AccentArgb = argb;
                                break;
                            }
                        case "Theme":
                            s.ThemeName = val;
                            break;
                        case "Glow":
                            if (isNum) s.Glow = (int)num;
                            break;
                        case "Radius":
                            if (isNum) s.Radius = (int)num;
                            break;
                        case "Gradient":
                            s.Gradient = on;
                            break;
                        case "BgMode":
                            if (isNum) s.BgMode = (int)num;
                            break;
                        case "TbOn":
                            s.TbOn = on;
                            break;
                        case "TbAccent":
                            s.TbAccent = on;
                            break;
                        case "TbMaxNormal":
                            s.TbMaxNormal = on;
                            break;
                        case "TbMode":
                            if (isNum) s.TbMode = Clamp(num, 0, 3);
                            break;
                        case "TbOpacity":
                            if (isNum) s.TbOpacity = Clamp(num, 0, 100);
                            break;
                        case "DeskKeepLinks":
                            s.DeskKeepLinks = on;
                            break;
                        case "DeskKeepFolders":
                            s.DeskKeepFolders = on;
                            break;
                        case "DeskOneFolder":
                            s.DeskOneFolder = on;
                            break;
                        case "AudioHotkeyOn":
                            s.AudioHotkeyOn = on;
                            break;
                        case "AudioA":
                            s.AudioA = val;
                            break;
                        case "AudioB":
                            s.AudioB = val;
                            break;
                        case "VolHotkeyOn":
                            s.VolHotkeyOn = on;
                            break;
                        case "HdrHotkeyOn":
                            s.HdrHotkeyOn = on;
                            break;
                        case "FocusHotkeyOn":
                            s.FocusHotkeyOn = on;
                            break;
                        case "ProfilesOn":
                            s.ProfilesOn = on;
                            break;
                        case "VolApp":
                            s.VolApp = val;
                            break;
                        case "LiveWallOn":
                            s.LiveWallOn = on;
                            break;
                        case "AutoSortOn":
                            s.AutoSortOn = on;
                            break;
                        case "ClipOn":
                            s.ClipOn = on;
                            break;
                        case "LiveWallMode":
                            if (isNum) s.LiveWallMode = (int)num;
                            break;
                        case "BgSpeed":
                            if (isNum) s.BgSpeed = Clamp(num, 20, 250);
                            break;
                        case "BgDim":
                            if (isNum) s.BgDim = (int)num;
                            break;
                        case "BgImage":
                            s.BgImage = val;
                            break;
                        case "MonitorOn":
                            s.MonitorOn = on;
                            break;
                        case "MonitorCorner":
                            if (isNum) s.MonitorCorner = (int)num;
                            break;
                        case "MonitorSize":
                            if (isNum) s.MonitorSize = (int)num;
                            break;
                        case "MonitorOpacity":
                            if (isNum) s.MonitorOpacity = (int)num;
                            break;
                        case "MonitorGameOnly":
                            s.MonitorGameOnly = on;
                            break;
                        case "MonShow":
                            // Each flag is on when its letter appears anywhere in the value, so
                            // letter order does not matter. A value with none of T, G, C, R, U or
                            // P turns all six off.
                            s.MonShowGpuTemp = val.Contains("T");
                            s.MonShowGpuLoad = val.Contains("G");
                            s.MonShowCpu = val.Contains("C");
                            s.MonShowRam = val.Contains("R");
                            s.MonShowClock = val.Contains("U");
                            s.MonShowPing = val.Contains("P");
                            break;
                        case "NightOn":
                            s.NightOn = on;
                            break;
                        case "NightAuto":
                            s.NightAuto = on;
                            break;
                        case "NightFrom":
                            if (isNum) s.NightFrom = (int)num;
                            break;
                        case "NightTo":
                            if (isNum) s.NightTo = (int)num;
                            break;
                        case "NightStrength":
                            if (isNum) s.NightStrength = (int)num;
                            break;
                        case "DiscordOn":
                            s.DiscordOn = on;
                            break;
                        case "ResRestoreOnExit":
                            s.ResRestoreOnExit = on;
                            break;
                        case "ResPrev":
                            {
                                // Expects the WxH@Hz form Save writes, such as "1920x1080@60",
                                // which splits into three parts; any other shape leaves the three
                                // fields unchanged.
                                string[] parts = val.Split('x', '@');
                                int w, h, hz;
                                if (parts.Length == 3 && int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h) && int.TryParse(parts[2], out hz))
                                {
                                    s.ResPrevW = w;
                                    s.ResPrevH = h;
                                    s.ResPrevHz = hz;
                                }
                                break;
                            }
                        case "Language":
                            s.Language = val == "en" ? "en" : "de";
                            break;
                        default:
                            {
                                int index;
                                // Prefixed keys carry their own name or index. "Backup." is seven
                                // characters, so the key Backup.foo is stored under "foo".
                                if (key.StartsWith("Backup."))
                                {
                                    s.Backups[key.Substring(7)] = val;
                                }
                                else if (key.StartsWith("ColorSlot") && int.TryParse(key.Substring(9), out index) && index >= 0 && index < 3)
                                {
                                    // "ColorSlot" is nine characters, so ColorSlot2 gives index 2;
                                    // an index outside 0 to 2 or a non-numeric suffix falls
                                    // through and the line is ignored.
                                    s.ColorSlots[index] = val;
                                }
                                else if (key.StartsWith("Slot") && int.TryParse(key.Substring(4), out index) && index >= 0 && index < SlotCount && CrosshairSpec.FromCode(val) != null)
                                {
                                    // "Slot" is four characters, so Slot3 gives index 3. The code
                                    // is kept only when the index is below SlotCount and
                                    // CrosshairSpec.FromCode accepts it.
                                    s.Slots[index] = val;
                                }
                                break;
                            }
                    }
                }
            }
            catch
            {
            }
            return s;
        }

        /// <summary>
        /// Builds the whole file in memory and writes it in one call, so a failure while building
        /// the lines leaves the old file unchanged. Any exception is caught and only logged, so
        /// callers never see a failed save.
        /// </summary>
        public void Save(string path, bool includeBackups)
        {
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Key order only affects readability, because Load matches lines by key name, not
                // by position. Line breaks are removed from GmCloseApps and turned into spaces in
                // CrosshairGameTitle, because a break inside a value would split it into a second
                // line that Load reads as a separate key. MonShow ends with "-", which is not one
                // of the letters Load checks, so it never changes a flag.
                List<string> lines = new List<string>
                {
                    "ColorsOn=" + (ColorsOn ? "1" : "0"),
                    "Hue=" + Hue.ToString(inv),
                    "Saturation=" + Saturation.ToString(inv),
                    "Vibrance=" + Vibrance.ToString(inv),
                    "Red=" + Red.ToString(inv),
                    "Green=" + Green.ToString(inv),
                    "Blue=" + Blue.ToString(inv),
                    "Brightness=" + Brightness.ToString(inv),
                    "Contrast=" + Contrast.ToString(inv),
                    "Temperature=" + Temperature.ToString(inv),
                    "Gamma=" + Gamma.ToString(inv),
                    "ShadowLift=" + ShadowLift.ToString(inv),
                    "HighlightCut=" + HighlightCut.ToString(inv),
                    "TrackerOn=" + (TrackerOn ? "1" : "0"),
                    "BreakRemindMin=" + BreakRemindMin,
                    "SoundOn=" + (SoundOn ? "1" : "0"),
                    "SoundVol=" + SoundVol,
                    "SoundPack=" + SoundPack,
                    "GameModeOn=" + (GameModeOn ? "1" : "0"),
                    "GmPriority=" + (GmPriority ? "1" : "0"),
                    "GmPower=" + (GmPower ? "1" : "0"),
                    "GmRam=" + (GmRam ? "1" : "0"),
                    "GmMute=" + (GmMute ? "1" : "0"),
                    "GmClose=" + (GmClose ? "1" : "0"),
                    "GmCloseApps=" + (GmCloseApps ?? "").Replace("\r", "").Replace("\n", ""),
                    "QuickMenuOn=" + (QuickMenuOn ? "1" : "0"),
                    "MicHotkeyOn=" + (MicHotkeyOn ? "1" : "0"),
                    "PingWarnOn=" + (PingWarnOn ? "1" : "0"),
                    "PingLimit=" + PingLimit,
                    "HeatWarnOn=" + (HeatWarnOn ? "1" : "0"),
                    "GpuLimit=" + GpuLimit,
                    "CpuLimit=" + CpuLimit,
                    "CrosshairAnim=" + CrosshairAnim,
                    "CrosshairOn=" + (CrosshairOn ? "1" : "0"),
                    "Crosshair=" + Crosshair.ToCode(),
                    "CrosshairGameOnly=" + (CrosshairGameOnly ? "1" : "0"),
                    "CrosshairGameTitle=" + (CrosshairGameTitle ?? "").Replace("\r", "").Replace("\n", " "),
                    "Accent=" + AccentArgb.ToString("X8"),
                    "Theme=" + ThemeName,
                    "Glow=" + Glow,
                    "Radius=" + Radius,
                    "Gradient=" + (Gradient ? "1" : "0"),
                    "BgMode=" + BgMode,
                    "BgSpeed=" + BgSpeed,
                    "TbOn=" + (TbOn ? "1" : "0"),
                    "TbAccent=" + (TbAccent ? "1" : "0"),
                    "TbMaxNormal=" + (TbMaxNormal ? "1" : "0"),
                    "TbMode=" + TbMode,
                    "TbOpacity=" + TbOpacity,
                    "DeskKeepLinks=" + (DeskKeepLinks ? "1" : "0"),
                    "DeskKeepFolders=" + (DeskKeepFolders ? "1" : "0"),
                    "DeskOneFolder=" + (DeskOneFolder ? "1" : "0"),
                    "AudioHotkeyOn=" + (AudioHotkeyOn ? "1" : "0"),
                    "AudioA=" + (AudioA ?? ""),
                    "AudioB=" + (AudioB ?? ""),
                    "VolHotkeyOn=" + (VolHotkeyOn ? "1" : "0"),
                    "HdrHotkeyOn=" + (HdrHotkeyOn ? "1" : "0"),
                    "FocusHotkeyOn=" + (FocusHotkeyOn ? "1" : "0"),
                    "ProfilesOn=" + (ProfilesOn ? "1" : "0"),
                    "VolApp=" + (VolApp ?? ""),
                    "LiveWallOn=" + (LiveWallOn ? "1" : "0"),
                    "AutoSortOn=" + (AutoSortOn ? "1" : "0"),
                    "ClipOn=" + (ClipOn ? "1" : "0"),
                    "LiveWallMode=" + LiveWallMode,
                    "BgDim=" + BgDim,
                    "BgImage=" + (BgImage ?? ""),
                    "MonitorOn=" + (MonitorOn ? "1" : "0"),
                    "MonitorCorner=" + MonitorCorner,
                    "MonitorSize=" + MonitorSize,
                    "MonitorOpacity=" + MonitorOpacity,
                    "MonitorGameOnly=" + (MonitorGameOnly ? "1" : "0"),
                    "MonShow=" + (MonShowGpuTemp ? "T" : "") + (MonShowGpuLoad ? "G" : "") + (MonShowCpu ? "C" : "")
                        + (MonShowRam ? "R" : "") + (MonShowClock ? "U" : "") + (MonShowPing ? "P" : "") + "-",
                    "NightOn=" + (NightOn ? "1" : "0"),
                    "NightAuto=" + (NightAuto ? "1" : "0"),
                    "NightFrom=" + NightFrom,
                    "NightTo=" + NightTo,
                    "NightStrength=" + NightStrength,
                    "DiscordOn=" + (DiscordOn ? "1" : "0"),
                    "ResRestoreOnExit=" + (ResRestoreOnExit ? "1" : "0"),
                    "ResPrev=" + ResPrevW + "x" + ResPrevH + "@" + ResPrevHz,
                    "Language=" + Language
                };
                // Null slots are left out, so Load keeps them null.
                for (int i = 0; i < SlotCount; i++)
                {
                    if (Slots[i] != null)
                    {
                        lines.Add("Slot" + i + "=" + Slots[i]);
                    }
                }
                // Empty colour slots are left out as well, and Load then keeps them null.
                for (int i = 0; i < 3; i++)
                {
                    if (!string.IsNullOrEmpty(ColorSlots[i]))
                    {
                        lines.Add("ColorSlot" + i + "=" + ColorSlots[i]);
                    }
                }
                // Each backup becomes a Backup.<name> line, which Load sends into the map through
                // its default case.
                if (includeBackups)
                {
                    foreach (KeyValuePair<string, string> backup in Backups)
                    {
                        lines.Add("Backup." + backup.Key + "=" + backup.Value);
                    }
                }
                // Creates the application folder on the first save; it does nothing when the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                try
                {
                    FileInfo info = new FileInfo(path);
                    // A read-only flag on an existing file would make the write throw, so it is
                    // cleared first. A failure to clear it is ignored, and the write below decides
                    // the outcome.
                    if (info.Exists && info.IsReadOnly)
                    {
                        info.IsReadOnly = false;
                    }
                }
                catch
                {
                }
                // Lines are joined with CRLF and the file ends with one, replacing any earlier
                // content.
                File.WriteAllText(path, string.Join("\r\n", lines.ToArray()) + "\r\n");
                Log("OK   " + path);
            }
            catch (Exception ex)
            {
                // The error entry holds the full exception text after the path.
                Log("FEHLER " + path + "\r\n" + ex);
            }
        }

        /// <summary>
        /// Overwrites save-log.dat on each call, so the file holds only the outcome of the most
        /// recent save, stamped with local time. Errors while logging are ignored so they cannot
        /// turn a successful save into a failure.
        /// </summary>
        private static void Log(string text)
        {
            try
            {
                File.WriteAllText(Path.Combine(Dir, "save-log.dat"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n");
            }
            catch
            {
            }
        }
    }
}
