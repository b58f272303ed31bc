/*
 * Tests the screen colour, gamma, night schedule, vibrance, ping, alert and play-time code against
 * a Win32 stub that writes each call it receives as a line in the file named by WIN32_STUB_LOG.
 * Most tests call a static class and then check the numbers on the last matching log line, which
 * Last returns. The ping test polls with WaitFor because measurement runs in the background. Tests
 * that change static state (ScreenColor.Night, the Alerts timestamps, environment variables) set
 * it back in finally blocks or at the end, so later tests start from the defaults.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Norneto.Tests
{
    public class DisplayTests
    {
        // Numbers of the last stand-in log line that starts with name.
        static double[] Last(string name)
        {
            string line = File.ReadAllLines(Environment.GetEnvironmentVariable("WIN32_STUB_LOG")).Last(l => l.StartsWith(name + " "));
            return line.Substring(name.Length + 1).Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void ColourSettingsReachTheScreenAsMatrixAndRamp()
        {
            // Init must succeed before Apply can log a matrix. Night is set to zero so that only
            // the colour settings shape the matrix.
            Assert.True(ScreenColor.Init());
            ScreenColor.Night = 0;
            var s = new Settings { Hue = 180 };
            ScreenColor.Apply(s);
            // The colour effect is logged as 25 numbers, a 5×5 matrix written five per row. The
            // identity check at the end of this test relies on that layout.
            double[] m = Last("MagSetFullscreenColorEffect");
            // Half a turn: red becomes cyan, white stays white.
            Assert.True(m[0] < 0 && m[1] > 0.4 && m[2] > 0.4);
            // For each output column, the weights from the three input rows add up to 1 (to three
            // decimals). That is what keeps white at white after a hue rotation.
            for (int col = 0; col < 3; col++) Assert.Equal(1, m[col] + m[5 + col] + m[10 + col], 3);

            s.Hue = 0; s.Saturation = 0;
            ScreenColor.Apply(s);
            m = Last("MagSetFullscreenColorEffect");
            // At saturation 0 the three weights of the first row are equal and m[5] equals m[7],
            // so every channel receives the same grey mix.
            Assert.Equal(m[0], m[1], 4); Assert.Equal(m[0], m[2], 4); Assert.Equal(m[5], m[7], 4);
            s.Saturation = 200;
            ScreenColor.Apply(s);
            // Saturation 200 must raise a channel's own weight above 1.5.
            Assert.True(Last("MagSetFullscreenColorEffect")[0] > 1.5);

            s.Gamma = 200;
            GammaRamp.Apply(s);
            // The ramp is 768 values: three channels of 256 entries. Entry i of an identity ramp
            // is i*257, so entry 128 is 32896. Gamma 200 must lift that entry more than 10000
            // above the identity value, and gamma 50 must push it more than 10000 below.
            Assert.True(Last("SetDeviceGammaRamp")[128] > 128 * 257 + 10000);
            s.Gamma = 50;
            GammaRamp.Apply(s);
            double[] ramp = Last("SetDeviceGammaRamp");
            // ramp[512 + 128] equals ramp[128], so the third channel gets the same curve as the
            // first.
            Assert.True(ramp[128] < 128 * 257 - 10000 && ramp[512 + 128] == ramp[128]);
            Assert.True(GammaRamp.LastOk);

            ScreenColor.Reset();
            GammaRamp.Reset();
            m = Last("MagSetFullscreenColorEffect");
            // After Reset the matrix is the identity: entries 0, 6, 12, 18 and 24 (i % 6 == 0) are
            // 1 and all others are 0.
            for (int i = 0; i < 25; i++) Assert.Equal(i % 6 == 0 ? 1 : 0, m[i], 4);
            ramp = Last("SetDeviceGammaRamp");
            // The reset ramp is linear in every channel, i % 256 * 257, so entry 255 of each
            // channel reaches 65535.
            for (int i = 0; i < 768; i++) Assert.Equal(i % 256 * 257, ramp[i]);
        }

        [Fact]
        public void NightScheduleCrossesMidnightAndTintsTheScreen()
        {
            // NightFrom and NightTo are minutes since midnight (21*60 = 1260, 7*60 = 420). Because
            // From is later than To, the window wraps past midnight, which the 23:30 and 03:00
            // checks below confirm.
            var s = new Settings { NightAuto = true, NightFrom = 21 * 60, NightTo = 7 * 60, NightStrength = 60 };
            DateTime day = new DateTime(2025, 3, 10);
            Assert.True(NightMode.IsActive(s, day.AddHours(23.5)));
            Assert.True(NightMode.IsActive(s, day.AddHours(3)));
            // The start minute counts as inside the window and the end minute as outside, so 21:00
            // is active and 07:00 is not.
            Assert.True(NightMode.IsActive(s, day.AddHours(21)));
            Assert.False(NightMode.IsActive(s, day.AddHours(7)));
            Assert.False(NightMode.IsActive(s, day.AddHours(12)));
            Assert.Equal(0, NightMode.Strength(s, day.AddHours(12)));
            // Hm turns minutes into two-digit hours and minutes: 1260 becomes "21:00".
            Assert.Equal("21:00", NightMode.Hm(s.NightFrom));
            s.NightAuto = false;
            Assert.False(NightMode.IsActive(s, day.AddHours(23)));
            s.NightOn = true;   // von Hand: auch mittags
            // When night mode is on, Strength is NightStrength divided by 100, so 60 gives 0.6.
            Assert.Equal(0.6, NightMode.Strength(s, day.AddHours(12)), 3);

            Assert.True(ScreenColor.Init());
            ScreenColor.Night = NightMode.Strength(s, day.AddHours(12));
            try
            {
                // ApplyNightOnly uses the Night value set just above instead of a Settings object.
                ScreenColor.ApplyNightOnly();
                double[] m = Last("MagSetFullscreenColorEffect");
                Assert.Equal(1, m[0], 3);
                // With a 0.6 tint, red passes through unchanged (m[0] = 1). Green (m[6]) is cut
                // less than blue (m[12]), and blue drops below 0.7.
                Assert.True(m[12] < 0.7 && m[6] < 1 && m[6] > m[12]);
            }
            finally { ScreenColor.Night = 0; ScreenColor.Reset(); }
        }

        [Fact]
        public void VibranceHundredIsTheGpuMaximum()
        {
            Assert.True(NvVibrance.Init());
            NvVibrance.Set(100);
            // Each logged line carries two numbers. Set(100) sends 63 as the second one, and
            // Set(50) sends 0.
            Assert.Equal(new double[] { 0, 63 }, Last("NvAPI_SetDVCLevel"));
            NvVibrance.Set(50);
            Assert.Equal(0, Last("NvAPI_SetDVCLevel")[1]);
        }

        /// <summary>
        /// Polls every 20 ms for up to 3 s, then evaluates the condition once more, so a condition
        /// that turns true right at the deadline still passes.
        /// </summary>
        static bool WaitFor(Func<bool> ok)
        {
            var sw = Stopwatch.StartNew();
            while (!ok() && sw.ElapsedMilliseconds < 3000) Thread.Sleep(20);
            return ok();
        }

        [Fact]
        public void PingMeasuresTheHostAndCountsLostPings()
        {
            var good = new SystemStats { PingEnabled = true };
            var lost = new SystemStats { PingEnabled = true };
            try
            {
                good.StartPing();
                // Ping stays negative until a reply arrives, so Ping >= 0 means a measurement came
                // back.
                Assert.True(WaitFor(() => good.Ping >= 0));
                Assert.Equal(0, good.Loss);
                // The loopback broadcast address never answers an echo, and nothing leaves the machine.
                Environment.SetEnvironmentVariable("NORNETO_NET_HOST", "127.255.255.255");
                lost.StartPing();
                Assert.True(WaitFor(() => lost.Loss > 0));
                // Without any reply Ping stays at -1 while Loss rises above zero.
                Assert.Equal(-1, lost.Ping);
            }
            finally
            {
                good.PingEnabled = lost.PingEnabled = false;
                Environment.SetEnvironmentVariable("NORNETO_NET_HOST", "127.0.0.1");
            }
        }

        [Fact]
        public void WarningsFireOnceAboveTheLimitAndNotAgainWithinTheMinute()
        {
            // The limits are 80 for ping and 85 for GPU heat. The first readings (40 and 70) are
            // below both, so Tick must leave both timestamps at MinValue, meaning no warning
            // fired.
            var s = new Settings { PingWarnOn = true, PingLimit = 80, HeatWarnOn = true, GpuLimit = 85 };
            var st = new SystemStats { Ping = 40, GpuTemp = 70 };
            // Alerts keeps its timestamps in static fields shared by all tests, so they are reset
            // before the first Tick and again at the end.
            Alerts.LastPing = Alerts.LastHeat = DateTime.MinValue;
            Alerts.Tick(s, st);
            Assert.Equal(DateTime.MinValue, Alerts.LastPing);
            Assert.Equal(DateTime.MinValue, Alerts.LastHeat);

            st.Ping = 120; st.GpuTemp = 90;
            Alerts.Tick(s, st);
            DateTime ping = Alerts.LastPing, heat = Alerts.LastHeat;
            Assert.True(DateTime.Now - ping < TimeSpan.FromSeconds(5) && DateTime.Now - heat < TimeSpan.FromSeconds(5));
            Thread.Sleep(20);
            // A second Tick 20 ms later finds both timestamps within the minute, so they stay the
            // same and no repeat warning is sent.
            Alerts.Tick(s, st);
            Assert.Equal(ping, Alerts.LastPing);
            Assert.Equal(heat, Alerts.LastHeat);

            // A minute later it warns again; lost packets warn even with a low ping.
            Alerts.LastPing = DateTime.Now.AddSeconds(-61);
            st.Ping = 20; st.Loss = 10;
            Alerts.Tick(s, st);
            Assert.True(DateTime.Now - Alerts.LastPing < TimeSpan.FromSeconds(5));
            Alerts.LastPing = Alerts.LastHeat = DateTime.MinValue;
        }

        [Fact]
        public void PlayTimeOfTheGameInFrontIsSavedLoadedAndFormatted()
        {
            // The stored totals may already include time from earlier runs, so the test compares
            // only the difference from this starting value.
            int before = PlayTime.DaySeconds(DateTime.Today);
            try
            {
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Testspiel");
                // Two ticks of 1800 seconds each add up to a 3600-second session for the stub
                // foreground title.
                PlayTime.Tick(1800);
                PlayTime.Tick(1800);
                Assert.Equal("Testspiel", PlayTime.CurrentTitle);
                Assert.Equal(3600, PlayTime.SessionSeconds);
                // Norneto's own window is never counted, and ends the session.
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND_PID", Process.GetCurrentProcess().Id.ToString());
                PlayTime.Tick(5);
                Assert.Equal("", PlayTime.CurrentTitle);
                Assert.Equal(0, PlayTime.SessionSeconds);

                PlayTime.Save();
                PlayTime.Load();
                // A Save and Load round trip must keep exactly 3600 extra seconds for today. This
                // shows the 5-second tick on Norneto's own window was not added.
                Assert.Equal(3600, PlayTime.DaySeconds(DateTime.Today) - before);
                Assert.Equal("Testspiel", PlayTime.Top(7, 1)[0].Key);
                // Format shows whole hours as "1 h" and 5400 s as "1 h 30 min", and still shows "0
                // min" for zero.
                Assert.Equal("1 h", PlayTime.Format(3600));
                Assert.Equal("1 h 30 min", PlayTime.Format(5400));
                Assert.Equal("0 min", PlayTime.Format(0));
            }
            finally
            {
                // Setting the stub variables to null removes them, so later tests see the
                // foreground window the stub reports by default.
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND_PID", null);
            }
        }
    }
}
