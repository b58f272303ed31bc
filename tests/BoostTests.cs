/*
 * Tests the boost building blocks directly, without a window. It covers each tweak's apply, active
 * check and revert against the registry, SPI values and power plan, the temp cleaner's one-day age
 * rule, the game mode tick with a real background process, refresh rate modes, the taskbar accent
 * and the crosshair overlay's placement. Results are read from the registry, the process table and
 * the harness log, where each system call leaves a text line. Every test puts back what it changed
 * in a finally block, because the registry, TEMP and the display mode are shared by all tests in
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Norneto.Tests
{
    public class BoostTests
    {
        /// <summary>
        /// The GUID of the power scheme expected as active before any tweak and after every revert.
        /// </summary>
        const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";

        static long LogLength() { return AppHarness.LogMark(); }

        /// <summary>
        /// Joins the log lines since start into one string, so Assert.Contains looks for a
        /// substring anywhere in them.
        /// </summary>
        static string LogSince(long start) { return string.Join("\n", AppHarness.LogSince(start)); }

        static object Reg(string path, string name)
        {
            // Reads under the current user and returns null for a missing key or value.
            using (var k = Registry.CurrentUser.OpenSubKey(path)) return k == null ? null : k.GetValue(name);
        }

        // Everything the twelve tweaks touch: registry values ("-" = absent), SPI values, power plan.
        static string Snapshot()
        {
            var parts = new List<string>();
            foreach (Tweak t in Boost.All)
            {
                var r = t as RegTweak;
                // Each RegTweak value is a key path and value name pair; v[0] is the path and v[1]
                // the name.
                if (r != null) foreach (var v in r.Values) parts.Add(v[0] + "|" + v[1] + "=" + (Reg(v[0], v[1]) ?? "-"));
                var spi = t as SpiTweak;
                // An SPI tweak appears as its Id with its Read values joined by commas.
                if (spi != null) parts.Add(t.Id + "=" + string.Join(",", spi.Read()));
            }
            parts.Add("plan=" + PowerPlanTweak.ActiveScheme());
            return string.Join("\n", parts);
        }

        [Fact]
        public void EveryTweakAppliesShowsActiveAndRevertsToWhatItFound()
        {
            // One value is present before (notifications on), the others are absent.
            using (var k = Registry.CurrentUser.CreateSubKey(GameMode.ToastKey)) k.SetValue("ToastEnabled", 1, RegistryValueKind.DWord);
            // One backups dictionary is shared by all twelve tweaks, and after reverting every
            // tweak it must be empty.
            var backups = new Dictionary<string, string>();
            string before = Snapshot();
            PowerPlanTweak.Remember(backups);
            long log = LogLength();
            try
            {
                foreach (Tweak t in Boost.All)
                {
                    // None is active before applying. The title argument names the tweak in a
                    // failure message.
                    Assert.False(t.IsActive(), t.Title);
                    t.Apply(backups);
                    Assert.True(t.IsActive(), t.Title);
                }
                Assert.Equal(Boost.All.Length, Boost.ActiveCount());
                string applied = LogSince(log);
                Assert.Contains("powercfg /setactive " + PowerPlanTweak.High, applied);
                Assert.Contains("SPI_SETMOUSE 0 0 0", applied);
                Assert.Contains("SPI_SETANIMATION 0", applied);
                Assert.Equal(0, Reg(GameMode.ToastKey, "ToastEnabled"));
                // Convert.ToString accepts the value whether it is stored as a number or as a
                // string.
                Assert.Equal("0", Convert.ToString(Reg(@"System\GameConfigStore", "GameDVR_Enabled")));
                // The StickyKeys Flags value must be written as a string, not as a DWORD.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Accessibility\StickyKeys"))
                    Assert.Equal(RegistryValueKind.String, k.GetValueKind("Flags"));

                // Backing up again must not overwrite the first backup.
                Boost.All[6].Apply(backups);

                foreach (Tweak t in Boost.All)
                {
                    // Reverts in the same order as applying, and after each revert the tweak must
                    // read as inactive.
                    t.Revert(backups);
                    Assert.False(t.IsActive(), t.Title);
                }
                Assert.Equal(0, Boost.ActiveCount());
                // The snapshot must match exactly. This includes ToastEnabled = 1 set before,
                // which the backup writes back instead of deleting.
                Assert.Equal(before, Snapshot());
                Assert.Empty(backups);
            }
            finally
            {
                // If an assert failed, every tweak is still reverted through Boost.Safe, and then
                // the prepared value is removed.
                foreach (Tweak t in Boost.All) Boost.Safe(() => { t.Revert(backups); return true; });
                using (var k = Registry.CurrentUser.CreateSubKey(GameMode.ToastKey)) k.DeleteValue("ToastEnabled", false);
            }
        }

        [Fact]
        public void TempCleanerMeasuresAndRemovesOnlyFilesOlderThanADay()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norneto-temp-" + Guid.NewGuid().ToString("N"));
            string sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
            string oldA = Path.Combine(dir, "old.tmp"), oldB = Path.Combine(sub, "old.log"), fresh = Path.Combine(sub, "fresh.tmp");
            File.WriteAllBytes(oldA, new byte[3000]);
            File.WriteAllBytes(oldB, new byte[500]);
            File.WriteAllBytes(fresh, new byte[7000]);
            // oldA is 3 days old and oldB 25 hours, both past one day, while fresh is new. The
            // expected total is 3000 + 500 = 3500 bytes, and oldB sits in a subfolder, so
            // subfolders are counted too.
            File.SetLastWriteTimeUtc(oldA, DateTime.UtcNow.AddDays(-3));
            File.SetLastWriteTimeUtc(oldB, DateTime.UtcNow.AddHours(-25));
            string was = Environment.GetEnvironmentVariable("TEMP");
            // TEMP is redirected so the cleaner reads this folder. finally puts back the earlier
            // value, even a null one.
            Environment.SetEnvironmentVariable("TEMP", dir);
            try
            {
                Assert.Equal(3500, TempCleaner.MeasureBytes());
                // Clean returns the bytes it deleted, which equal what was measured, and a second
                // measurement then finds nothing.
                Assert.Equal(3500, TempCleaner.Clean());
                Assert.False(File.Exists(oldA));
                Assert.False(File.Exists(oldB));
                Assert.True(File.Exists(fresh));
                Assert.Equal(0, TempCleaner.MeasureBytes());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TEMP", was);
                Directory.Delete(dir, true);
            }
        }

        static ProcessPriorityClass Priority(int pid)
        {
            using (var p = Process.GetProcessById(pid)) return p.PriorityClass;
        }

        [Fact]
        public void GameModeAppliesTheChosenMeasuresWhileAGameIsInFrontAndRestoresThem()
        {
            // A background app the game mode slows down: a copy of sleep named Discord.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norneto-gm-" + Guid.NewGuid().ToString("N"))).FullName;
            string exe = Path.Combine(dir, "Discord");
            // A copy of /bin/sleep under that file name gives a real process that the game mode
            // can find by name. The argument 30 keeps it running for 30 seconds, longer than the
            // test.
            File.Copy("/bin/sleep", exe);
            Process helper = Process.Start(exe, "30");
            // Priority, power and mute are on while RAM and close are off, so the helper is slowed
            // down but never closed.
            var s = new Settings { GameModeOn = true, GmPriority = true, GmPower = true, GmRam = false, GmMute = true, GmClose = false };
            try
            {
                // Waits up to 40 × 50 ms = 2 s for the helper to appear under that process name.
                for (int i = 0; i < 40 && Process.GetProcessesByName("Discord").All(p => p.Id != helper.Id); i++) Thread.Sleep(50);
                Assert.Equal(ProcessPriorityClass.Normal, Priority(helper.Id));
                Assert.Equal(Balanced, PowerPlanTweak.ActiveScheme());

                GameMode.Tick(s, 5);
                Assert.False(GameMode.Active);   // no game in front yet

                // With the foreground variable set, the next tick sees a game in front and
                // activates.
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Testspiel");
                GameMode.Tick(s, 5);
                Assert.True(GameMode.Active);
                Assert.Contains("Testspiel", GameMode.StatusText(s));
                // Each chosen measure is checked: the helper runs at BelowNormal, the
                // high-performance scheme is active and notifications are 0.
                Assert.Equal(ProcessPriorityClass.BelowNormal, Priority(helper.Id));
                Assert.Equal(PowerPlanTweak.High, PowerPlanTweak.ActiveScheme());
                Assert.Equal(0, Reg(GameMode.ToastKey, "ToastEnabled"));

                // The game is gone: everything goes back to what was found.
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
                GameMode.Tick(s, 5);
                Assert.False(GameMode.Active);
                Assert.Equal(ProcessPriorityClass.Normal, Priority(helper.Id));
                Assert.Equal(Balanced, PowerPlanTweak.ActiveScheme());
                Assert.Null(Reg(GameMode.ToastKey, "ToastEnabled"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
                GameMode.Deactivate();
                // Kill can throw if the helper has already exited, so any error here is ignored.
                try { helper.Kill(); helper.WaitForExit(2000); } catch { }
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RefreshRateGoesToTheHighestModeAndSetModeRestoresTheOldOne()
        {
            int cur, max;
            // Read fills in the current and the highest rate, expected here to be 60 and 144.
            Assert.True(RefreshRate.Read(out cur, out max));
            Assert.Equal(60, cur);
            Assert.Equal(144, max);
            long log = LogLength();
            try
            {
                Assert.True(RefreshRate.Set(max));
                Assert.Contains("ChangeDisplaySettingsExW 1920x1080@144", LogSince(log));
                RefreshRate.Read(out cur, out max);
                Assert.Equal(144, cur);
                // The first entry of Modes is expected to be the highest mode, the one Set
                // switched to.
                var top = RefreshRate.Modes()[0];
                Assert.Equal(new[] { 1920, 1080, 144 }, new[] { top.Width, top.Height, top.Hz });

                Assert.True(RefreshRate.SetMode(1920, 1080, 60, -1));
                RefreshRate.Read(out cur, out max);
                Assert.Equal(60, cur);
            }
            finally { RefreshRate.SetMode(1920, 1080, 60, -1); }
        }

        [Fact]
        public void TaskbarLookIsAppliedAndStopClearsTheAccent()
        {
            var s = new Settings { TbOn = true, TbMode = 2, TbOpacity = 50 };
            long log = LogLength();
            try
            {
                TaskbarFx.FromSettings(s);
                // TbMode 2 is expected to give accent 4, and TbOpacity 50 gives alpha 0x7f, since
                // 50% of 255 is 127.5, truncated to 127 = 0x7f, over black.
                Assert.Contains("SetWindowCompositionAttribute Shell_TrayWnd accent=4 flags=2 color=0x7f000000", LogSince(log));
                log = LogLength();
                TaskbarFx.Stop();
                // Stop puts the taskbar back to accent 0.
                Assert.Contains("SetWindowCompositionAttribute Shell_TrayWnd accent=0", LogSince(log));
            }
            finally { TaskbarFx.Stop(); }
        }

        [Fact]
        public void CrosshairOverlaySitsCentredWithTheCrosshairAtItsCentreAndHides()
        {
            // Style 0 with a dot in pure red. The pixel scan below finds red by thresholds, not by
            // exact colour.
            var spec = new CrosshairSpec { Style = 0, Dot = true, Argb = Color.FromArgb(255, 0, 0).ToArgb() };
            using (var overlay = new CrosshairOverlay())
            {
                overlay.ShowSpec(spec, 0);
                Assert.True(overlay.Visible);
                Rectangle screen = Screen.PrimaryScreen.Bounds, b = overlay.Bounds;
                // The overlay's centre must equal the screen's centre, with integer halves on both
                // sides.
                Assert.Equal(screen.X + screen.Width / 2, b.X + b.Width / 2);
                Assert.Equal(screen.Y + screen.Height / 2, b.Y + b.Height / 2);

                using (var bmp = new Bitmap(b.Width, b.Height))
                {
                    overlay.DrawToBitmap(bmp, new Rectangle(0, 0, b.Width, b.Height));
                    // c is half the width and is used for y as well, so the check at (c, c)
                    // assumes a square overlay.
                    int c = b.Width / 2;
                    Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), bmp.GetPixel(c, c).ToArgb());
                    // The red pixels lie symmetric around the centre point (the renderer's centre is a pixel corner).
                    int minX = int.MaxValue, maxX = -1, minY = int.MaxValue, maxY = -1;
                    for (int y = 0; y < b.Height; y++)
                        for (int x = 0; x < b.Width; x++)
                        {
                            Color p = bmp.GetPixel(x, y);
                            // A pixel counts as red when R ≥ 200 and G, B ≤ 60, which tolerates
                            // blended edge pixels.
                            if (p.R < 200 || p.G > 60 || p.B > 60) continue;
                            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                        }
                    // Red pixels from 45 to 54, for example, give (45 + 54 + 1) / 2 = 50, the
                    // corner between pixels 49 and 50, which must equal c.
                    Assert.Equal(c, (minX + maxX + 1) / 2.0);
                    Assert.Equal(c, (minY + maxY + 1) / 2.0);
                }

                // A shifted crosshair moves the window by the offset.
                spec.OffsetX = 40;
                // The 40 px offset must move the window's centre 40 px to the right of the
                // screen's centre.
                overlay.ShowSpec(spec, 1);
                Assert.Equal(screen.X + screen.Width / 2 + 40, overlay.Left + overlay.Width / 2);

                // Hiding makes the overlay invisible while the object stays usable until the using
                // block disposes it.
                overlay.HideOverlay();
                Assert.False(overlay.Visible);
            }
        }
    }
}
