/*
 * Drives the monitor, HDR, standby-memory and debloat code and checks the results through
 * read-backs, the registry, the settings file and a text log of system calls. The log's path comes
 * from the WIN32_STUB_LOG variable. Each test records the log length before acting and reads only
 * what was written after it, so entries from earlier tests cannot satisfy its assertions. The
 * class shares the "System state" collection with the settings tests and never runs in parallel
 * with them.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Norneto.Tests
{
    [Collection("System state")]
    public class SystemTests
    {
        /// <summary>
        /// The start position comes from LogLength. The later entries are joined so Contains and
        /// IndexOf can search them as one text.
        /// </summary>
        static string LogSince(long start) { return string.Join("\n", AppHarness.LogSince(start)); }

        static long LogLength()
        {
            string path = Environment.GetEnvironmentVariable("WIN32_STUB_LOG");
            // A missing log counts as length 0, so everything written afterwards is still seen.
            return File.Exists(path) ? File.ReadAllText(path).Length : 0;
        }

        static int[] ReadMonitor()
        {
            int[] r = null;
            using (var done = new ManualResetEvent(false))
            {
                // The callback may run on another thread. The event makes the test wait up to
                // three seconds for it; without the wait, r could still be null.
                Ddc.ReadAsync(delegate (int b, int c, int s) { r = new[] { b, c, s }; done.Set(); });
                Assert.True(done.WaitOne(3000));
            }
            return r;
        }

        [Fact]
        public void MonitorValuesAreSetAndReadBack()
        {
            Ddc.Set(Ddc.Brightness, 37);
            Ddc.Set(Ddc.Sharpness, 150);
            int[] v = null;
            // the worker writes in the background
            for (int i = 0; i < 40 && (v == null || v[0] != 37 || v[2] != 100); i++) { Thread.Sleep(50); v = ReadMonitor(); }
            Assert.Equal(37, v[0]);
            Assert.Equal(100, v[2]);
            Assert.InRange(v[1], 0, 100);
        }

        [Fact]
        public void HdrIsSwitchedOnAndOff()
        {
            long start = LogLength();
            bool? before = Hdr.State();
            Assert.NotNull(before);
            // Toggle returns the new state, so two toggles bring back the original state. Whatever
            // the starting state, the log must then hold one call with enable=1 and one with
            // enable=0.
            Assert.Equal(!before, Hdr.Toggle());
            Assert.Equal(!before, Hdr.State());
            Assert.Equal(before, Hdr.Toggle());
            Assert.Equal(before, Hdr.State());
            string log = LogSince(start);
            Assert.Contains("SET_ADVANCED_COLOR_STATE target=0x1100 enable=1", log);
            Assert.Contains("SET_ADVANCED_COLOR_STATE target=0x1100 enable=0", log);
        }

        [Fact]
        public void StandbyPurgeEnablesThePrivilegeAndPurges()
        {
            long start = LogLength();
            StandbyCleaner.DoPurge();
            string log = LogSince(start);
            int priv = log.IndexOf("AdjustTokenPrivileges SeProfileSingleProcessPrivilege attr=0x2");
            // The log is passed as the message so a failure shows what was called. The purge line
            // must come after the privilege line.
            Assert.True(priv >= 0, log);
            Assert.True(log.IndexOf("NtSetSystemInformation class=80 command=4") > priv, log);
            Assert.Equal(8192, StandbyCleaner.FreeMb());
        }

        [Fact]
        public void DebloatSwitchBacksUpAndRestores()
        {
            var ad = Debloat.Tweaks[0];
            var tips = Debloat.Tweaks[1];
            // Values[0] holds a subkey and a value name under CurrentUser. They also form the
            // backup key "debloat:" + key + "|" + name.
            string key = ad.Values[0][0], name = ad.Values[0][1];
            var s = new Settings();
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, 1, RegistryValueKind.DWord);
                Assert.False(Debloat.IsOn(ad));
                Debloat.Set(ad, true, s);
                Debloat.Set(tips, true, s);
                Assert.True(Debloat.IsOn(ad));
                Assert.True(Debloat.IsOn(tips));
                Assert.Equal("1", s.Backups["debloat:" + key + "|" + name]);
                // Reading through Settings.Load shows that Set writes the backup to config.dat at
                // once.
                Assert.Equal("<none>", Settings.Load().Backups["debloat:" + tips.Values[0][0] + "|" + tips.Values[0][1]]);

                Debloat.Set(ad, false, s);
                Debloat.Set(tips, false, s);
                Assert.False(Debloat.IsOn(ad));
                // Switching off restores the saved 1, removes the value that had no backup, and
                // drops both backup entries in memory and in the file.
                using (var k = Registry.CurrentUser.OpenSubKey(key)) Assert.Equal(1, k.GetValue(name));
                using (var k = Registry.CurrentUser.OpenSubKey(tips.Values[0][0])) Assert.Empty(k.GetValueNames());
                Assert.Empty(s.Backups);
                Assert.Empty(Settings.Load().Backups);
            }
            finally
            {
                // Passing false means a key that is already gone raises no error.
                foreach (var t in new[] { ad, tips }) Registry.CurrentUser.DeleteSubKeyTree(t.Values[0][0], false);
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto", "config.dat"));
            }
        }
    }
}
