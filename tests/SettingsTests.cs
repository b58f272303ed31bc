/*
 * Checks that settings, colour-slot codes, crosshair codes, presets and the language switch come
 * back as expected. The tests that touch the settings files clear config.dat and settings.ini in
 * the per-user application data folder before and after running, so each one starts with no file
 * and leaves none behind. The full round trip walks every public instance field by reflection, so
 * a field added later is covered without editing the test. The culture test changes the thread
 * culture and restores it in finally, so a decimal comma cannot carry over into later tests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Norneto.Tests
{
    // The settings file, the registry, the language flag and the stand-in devices are shared state:
    // these tests run alone, one after another.
    [CollectionDefinition("System state", DisableParallelization = true)]
    public class SystemStateCollection { }

    [Collection("System state")]
    public class SettingsTests
    {
        /// <summary>
        /// This is the same folder from which the system tests delete config.dat, so both test
        /// classes clean the same files.
        /// </summary>
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"); } }

        static void Clear()
        {
            // File.Delete does nothing when a file is missing, so Clear works whether or not an
            // earlier run left files behind.
            foreach (var f in new[] { "config.dat", "settings.ini" }) File.Delete(Path.Combine(Dir, f));
        }

        [Fact]
        public void EverySettingIsSavedAndLoadedBack()
        {
            Clear();
            try
            {
                var s = new Settings();
                // every plain field gets a value other than its default, so a key missing in Save or Load shows
                foreach (FieldInfo f in typeof(Settings).GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    // Only bool, int, double and string fields are changed here. Other value-type
                    // fields keep their value but are still compared below.
                    object v = f.GetValue(s);
                    if (v is bool) f.SetValue(s, !(bool)v);
                    else if (v is int) f.SetValue(s, (int)v + 1);
                    else if (v is double) f.SetValue(s, (double)v + 1.25);
                    else if (f.FieldType == typeof(string)) f.SetValue(s, f.Name == "Language" ? "en" : "x" + f.Name);
                }
                // Crosshair, Slots, ColorSlots and Backups are neither value types nor strings, so
                // the comparison loop skips them and they get their own values and checks.
                s.Crosshair = new CrosshairSpec { Style = 3, Size = 9.5, Dot = true };
                s.Slots[2] = s.Crosshair.ToCode();
                s.ColorSlots[1] = "1;2;3;4;5;6;7;8;9;10;11;12";
                s.Backups["debloat:A|B"] = "<none>";
                s.Save();
                var b = Settings.Load();
                foreach (FieldInfo f in typeof(Settings).GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (f.FieldType.IsValueType || f.FieldType == typeof(string))
                        Assert.True(Equals(f.GetValue(s), f.GetValue(b)), f.Name + ": " + f.GetValue(b));
                Assert.Equal(s.Crosshair.ToCode(), b.Crosshair.ToCode());
                Assert.Equal(s.Slots, b.Slots);
                Assert.Equal(s.ColorSlots, b.ColorSlots);
                Assert.Equal("<none>", b.Backups["debloat:A|B"]);
            }
            finally { Clear(); }
        }

        [Fact]
        public void LegacyIniIsReadAndDamagedLinesKeepDefaults()
        {
            Clear();
            try
            {
                Directory.CreateDirectory(Dir);
                // Each line tests one parsing rule. A non-number, a line without "=" and an empty
                // key are skipped. A bad crosshair or slot code stays unset. PingLimit 999.9 ends
                // as 400, and "fr" ends as "de". The resolution line leaves ResPrevW at 0. A
                // "Backup." key fills Backups, with the spaces around "=" trimmed.
                File.WriteAllLines(Path.Combine(Dir, "settings.ini"), new[] {
                    "Enabled=0", "Hue=12.5", "Saturation=viel", "kaputte Zeile", "=5", "Crosshair=kein Code",
                    "Slot1=Unsinn", "ColorSlot7=1;2", "PingLimit=999.9", "Language=fr", "ResPrev=1920x1080", "Backup.x|y = 1" });
                var s = Settings.Load();
                Assert.False(s.ColorsOn);
                Assert.Equal(12.5, s.Hue);
                Assert.Equal(100.0, s.Saturation);
                Assert.Equal(new CrosshairSpec().ToCode(), s.Crosshair.ToCode());
                Assert.Null(s.Slots[1]);
                Assert.Equal(400, s.PingLimit);
                Assert.Equal("de", s.Language);
                Assert.Equal(0, s.ResPrevW);
                Assert.Equal("1", s.Backups["x|y"]);
                // once saved, config.dat wins over the old file
                s.Hue = 3; s.Save();
                // If the old file were still read, this line would set Hue to 7. The expected 3
                // shows that it is ignored.
                File.AppendAllText(Path.Combine(Dir, "settings.ini"), "Hue=7\r\n");
                Assert.Equal(3.0, Settings.Load().Hue);
            }
            finally { Clear(); }
        }

        [Fact]
        public void CrosshairCodeRoundTripsAndRejectsForeignText()
        {
            var c = new CrosshairSpec { Style = 5, Size = 7.5, Opacity = 80, OffsetX = -12.25, Outline = true, Dot = true };
            // The trailing CR LF checks that FromCode accepts a code as read from a line of a
            // file. Comparing the codes covers every member the code carries.
            var back = CrosshairSpec.FromCode(c.ToCode() + "\r\n");
            Assert.Equal(c.ToCode(), back.ToCode());
            // Text that is not a crosshair code gives null, not a default spec.
            Assert.Null(CrosshairSpec.FromCode("0;P;c;5"));
        }

        [Fact]
        public void PresetResetsThenAppliesItsValues()
        {
            // Hue 30, Gamma 80 and ShadowLift 5 are not defaults. The packed code below starts
            // with 0, not 30, which shows that ApplyTo resets every colour value before applying
            // the preset. ColorsOn is not part of the preset and stays false.
            var s = new Settings { Hue = 30, Gamma = 80, ShadowLift = 5, ColorsOn = false };
            Presets.ApplyTo("Pop", s);
            Assert.Equal("0;160;80;100;100;100;0;106;0;100;0;0", ColorSlots.Pack(s));
            Assert.False(s.ColorsOn);
            // every listed name is known to ApplyTo; only "Neutral" leaves the defaults
            string neutral = ColorSlots.Pack(new Settings());
            foreach (var name in Presets.Names)
            {
                // s still holds the previous preset here, so only a reset before applying lets
                // "Neutral" match a fresh Settings.
                Presets.ApplyTo(name, s);
                Assert.Equal(name == "Neutral", ColorSlots.Pack(s) == neutral);
            }
        }

        [Fact]
        public void ColorSlotIsStoredAndAppliedUnderAnyCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a decimal comma, so any Pack, Save or Load that formats or parses with
            // the current culture would fail to round-trip -2.5 or 12.75.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            Clear();
            try
            {
                var s = new Settings { Hue = -2.5, Saturation = 130, Temperature = 12.75, Gamma = 90, HighlightCut = 4 };
                s.ColorSlots[2] = ColorSlots.Pack(s);
                s.Save();
                var t = new Settings();
                // The slot is read from a freshly loaded Settings and unpacked into a separate
                // object, so Save, Load and Unpack are checked together.
                Assert.True(ColorSlots.Unpack(Settings.Load().ColorSlots[2], t));
                Assert.Equal(ColorSlots.Pack(s), ColorSlots.Pack(t));
                // a short code of nine values loads with the later values at their defaults
                Assert.True(ColorSlots.Unpack("1;2;3;4;5;6;7;8;9", t));
                Assert.Equal("1;2;3;4;5;6;7;8;9;100;0;0", ColorSlots.Pack(t));
                // a bad value or a too short code changes nothing
                Assert.False(ColorSlots.Unpack("5;5;5;5;5;5;5;5;x;5", t));
                Assert.False(ColorSlots.Unpack("5;5;5", t));
                // t.Hue is still 1 from the nine-value code. This proves both failed calls left t
                // untouched and did not apply the values before the bad one.
                Assert.Equal(1.0, t.Hue);
            }
            finally { Clear(); Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void TextsAreTranslatedToEnglishAndBack()
        {
            try
            {
                // SetLanguage(true) makes T return English. The finally switches back so later
                // tests see the German texts.
                L.SetLanguage(true);
                Assert.Equal("Clear standby memory", L.T("Standby-Speicher leeren"));
                // The numbers inside the sentences, 60, 144 and 12, must be carried over into the
                // translation.
                Assert.Equal("Refresh rate: only 60 Hz – possible: 144", L.T("Bildwiederholrate: nur 60 Hz – möglich sind 144"));
                Assert.Equal("License: Norneto Light (12 days left)", L.T("Lizenz: Norneto Light (noch 12 Tage)"));
            }
            finally { L.SetLanguage(false); }
            // With English switched off, T returns its German input unchanged.
            Assert.Equal("Standby-Speicher leeren", L.T("Standby-Speicher leeren"));
        }
    }
}
