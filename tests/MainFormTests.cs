/*
 * Opens the main window through Kit and drives it by clicking tray items, ticking its timers by
 * name or running it in its own message loop. It checks the results in the log after a mark and in
 * private fields read by name. Identity and Last come from DisplayJobsTests, and each check
 * compares the last call of one kind after a mark.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Norneto.Tests.DisplayJobsTests;

namespace Norneto.Tests
{
    /// <summary>What the main window does beside its pages: the tray menu, quitting, its timers and the licence watch.</summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so cleaning in the constructor and in
        /// Dispose frames each test.
        /// </summary>
        public MainFormTests() { Kit.Clean(); }
        public void Dispose() { Kit.Clean(); }

        [Fact]
        public void TrayMenuSwitchesColoursAndCrosshairAndQuitPutsTheScreenBack()
        {
            using (MainForm f = Kit.Open("Display"))
            {
                ToolStripItem colours = Kit.Get<ToolStripMenuItem>(f, "trayColors"), cross = Kit.Get<ToolStripMenuItem>(f, "trayCross");
                f.Settings.Saturation = 150; f.Settings.Gamma = 150; f.Settings.Vibrance = 80;
                colours.PerformClick();
                // The first click switches colours off, and the item's text flips to offer
                // switching them on.
                Assert.True(!f.Settings.ColorsOn && colours.Text == "Farben einschalten");
                long mark = AppHarness.LogMark();
                colours.PerformClick();
                Assert.True(f.Settings.ColorsOn && colours.Text == "Farben ausschalten");
                // With saturation, gamma and vibrance off neutral, switching colours on must send
                // a non-identity colour effect and a non-zero DVC level.
                Assert.DoesNotContain(Identity, Last(mark, "MagSetFullscreenColorEffect"));
                Assert.NotEqual("NvAPI_SetDVCLevel 0 0", Last(mark, "NvAPI_SetDVCLevel"));
                cross.PerformClick();
                var overlay = Kit.Get<CrosshairOverlay>(f, "overlay");
                Assert.True(f.Settings.CrosshairOn && overlay.Visible && cross.Text == "Crosshair verstecken");
                f.Settings.TbOn = true;
                TaskbarFx.FromSettings(f.Settings);   // as the desktop page switches the taskbar look on

                mark = AppHarness.LogMark();
                // Quitting must undo every screen change: an identity colour effect, the magnifier
                // released, a linear gamma ramp, DVC back to 0, taskbar accent 0 and the overlay
                // hidden.
                Kit.Quit(f);
                Assert.StartsWith(Identity, Last(mark, "MagSetFullscreenColorEffect"));
                Assert.Contains("MagUninitialize", AppHarness.LogSince(mark));
                // The ramp has 768 entries, three runs of 0 to 255 scaled by 257, so entry 1 is
                // 257 and entry 255 is 65535.
                Assert.Equal("SetDeviceGammaRamp " + string.Join(" ", Enumerable.Range(0, 768).Select(i => i % 256 * 257)), Last(mark, "SetDeviceGammaRamp"));
                Assert.Equal("NvAPI_SetDVCLevel 0 0", Last(mark, "NvAPI_SetDVCLevel"));
                Assert.StartsWith("SetWindowCompositionAttribute Shell_TrayWnd accent=0 ", Last(mark, "SetWindowCompositionAttribute"));
                Assert.False(overlay.Visible);
            }
        }

        [Fact]
        public void NightTimerTintsOnScheduleAndTheBreakReminderComesOncePerSession()
        {
            using (MainForm f = Kit.Open("Display"))
            {
                Settings s = f.Settings;
                // Minutes since midnight. From is now plus 23 h and to is now plus 1 h, modulo
                // 1440, so the window starts an hour ago and ends an hour ahead: at 600 it runs
                // from 540 to 660.
                int now = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
                s.NightAuto = true; s.NightFrom = (now + 23 * 60) % 1440; s.NightTo = (now + 60) % 1440; s.NightStrength = 60;
                long mark = AppHarness.LogMark();
                Kit.Tick(f, "nightTimer");
                Assert.True(ScreenColor.Night > 0);
                Assert.DoesNotContain(Identity, Last(mark, "MagSetFullscreenColorEffect"));
                // With automatic night off, the next tick clears the tint and sends the identity
                // effect.
                s.NightAuto = false;
                mark = AppHarness.LogMark();
                Kit.Tick(f, "nightTimer");
                Assert.Equal(0, ScreenColor.Night);
                Assert.StartsWith(Identity, Last(mark, "MagSetFullscreenColorEffect"));

                // A tick is 5 s of play: the twelfth makes the minute the reminder waits for.
                s.BreakRemindMin = 1;
                // Names a foreground program, so the track timer counts play time.
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Testspiel");
                for (int i = 0; i < 11; i++) Kit.Tick(f, "trackTimer");
                Assert.False(Kit.Get<bool>(f, "breakReminded"));
                Kit.Tick(f, "trackTimer");
                Assert.True(Kit.Get<bool>(f, "breakReminded"));
                // With nothing in front, the next tick ends the session and clears the reminder
                // flag.
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
                Kit.Tick(f, "trackTimer");
                Assert.False(Kit.Get<bool>(f, "breakReminded"));
                Kit.Quit(f);
            }
        }

        [Fact]
        public void TrayStartRunsTimersAndHotkeysHiddenUntilOpened()
        {
            // As Program runs it with --tray, behind the licence.
            LicenseStore.Current = License.MakePreview("light");
            if (ProfileStore.Current == null) ProfileStore.Current = new Profile { Username = "tester" };
            // Passing true starts the window in tray mode, where it must have a handle yet stay
            // hidden.
            MainForm f = new MainForm(true);
            f.Settings.PingWarnOn = true;
            Kit.Get<Timer>(f, "licenseWatch").Interval = 300;   // 30 s in the program
            bool hidden = false, statsRan = false, opened = false, timedOut = false;
            string[] hotkey = null;
            Form wizard = null;
            long mark = AppHarness.LogMark();
            // The steps run inside the form's own message loop. The first tick records whether the
            // window is hidden and sends the colour hotkey. A later tick, once the stats have
            // pinging on, opens the window from the tray and lets the licence run out.
            var steps = new Timer { Interval = 100 };
            steps.Tick += delegate
            {
                if (hotkey == null)
                {
                    hidden = f.IsHandleCreated && !f.Visible;
                    long before = AppHarness.LogMark();
                    Kit.Hotkey(f, mark, 0x4003, Keys.F10);   // Ctrl+Alt+F10: colours
                    hotkey = AppHarness.LogSince(before);
                }
                else if (!statsRan && Kit.Get<SystemStats>(f, "stats").PingEnabled)
                {
                    statsRan = true;
                    Kit.Get<NotifyIcon>(f, "tray").ContextMenuStrip.Items[0].PerformClick();   // "Öffnen"
                    opened = f.Visible;
                    LicenseStore.Current = License.MakePreview("days:0");   // the role runs out
                    steps.Stop();
                }
            };
            // Dialogs during the run are answered: the onboarding wizard is recorded and its
            // button clicked, and message boxes get OK.
            JobKit.Answer(d =>
            {
                if (d is OnboardingForm) { wizard = d; AppHarness.Click(AppHarness.Find<ChromeButton>(d)); return true; }
                if (d.GetType().Name == "MessageBoxForm") JobKit.Press(d, "OK");
                return false;
            });
            steps.Start();
            // Ends the loop after 20 s, so a hung run fails on timedOut instead of blocking the
            // test run.
            var watchdog = new System.Threading.Timer(_ => f.BeginInvoke((Action)delegate { timedOut = true; Application.ExitThread(); }), null, 20000, -1);
            Application.Run(f);
            watchdog.Dispose();
            steps.Stop();
            Kit.Quit(f);
            Assert.False(timedOut);
            Assert.True(hidden);
            // The hotkey must have led to a colour-effect call.
            Assert.Contains(hotkey, l => l.StartsWith("MagSetFullscreenColorEffect"));
            Assert.True(statsRan && opened && wizard != null);
        }

        [Fact]
        public void LicenceWatchSendsARevokedLicenceBackToTheWizard()
        {
            MainForm f = Kit.Open("Display");
            Form box = null, wizard = null;
            JobKit.Answer(d =>
            {
                if (d is OnboardingForm) { wizard = d; AppHarness.Click(AppHarness.Find<ChromeButton>(d)); return true; }
                if (box == null && d.GetType().Name == "MessageBoxForm") { box = d; JobKit.Press(d, "OK"); }
                return false;
            });
            // Revoking the licence and ticking the watch must show a message and then the wizard.
            // Only the first message box is recorded.
            LicenseStore.Current.IsRevoked = true;
            Kit.Tick(f, "licenseWatch");
            // Cancelling the forced sign-in ends the program.
            Assert.True(box != null && wizard != null);
            Assert.DoesNotContain(f, Application.OpenForms.Cast<Form>());
            Assert.False(Kit.Get<NotifyIcon>(f, "tray").Visible);
        }
    }
}
