using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Norneto.Tests
{
    /// <summary>
    /// One test's main window behind the licence, from a clean settings file; disposing quits it
    /// as the tray's "Beenden" does and puts the shared state back.
    /// </summary>
    internal sealed class PageRun : IDisposable
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"); } }
        public readonly MainForm F;
        /// <summary>TEMP of this run: the temp clean-up measures here, not in the machine's /tmp.</summary>
        public readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norneto-jobs-" + Guid.NewGuid().ToString("N"))).FullName;

        public PageRun(string page, string role = "light", Settings start = null)
        {
            Clean();
            Environment.SetEnvironmentVariable("TEMP", Temp);
            if (start != null) start.Save();
            F = AppHarness.Open(role);
            if (page != null) AppHarness.Nav(F, page);
        }

        public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }

        public static string Config() { return File.ReadAllText(Path.Combine(Dir, "config.dat")); }

        /// <summary>Lets the message loop run until done() holds (or the time is up).</summary>
        public static bool Pump(Func<bool> done, int ms = 5000)
        {
            var w = Stopwatch.StartNew();
            while (!done() && w.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        /// <summary>
        /// Works a modal window on a timer: each step runs once per tick until it returns true, then
        /// the next. A modal window still open after 20 s is closed, so a test fails instead of hanging.
        /// </summary>
        public static void Steps(params Func<bool>[] steps)
        {
            int i = 0;
            var w = Stopwatch.StartNew();
            var t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                if (i < steps.Length && steps[i]()) i++;
                var open = Application.OpenForms.Cast<Form>().Where(d => d.Modal).ToList();
                if (w.ElapsedMilliseconds >= 20000) foreach (Form d in open) d.Close();
                else if (i < steps.Length || open.Count > 0) return;
                t.Stop(); t.Dispose();
            };
            t.Start();
        }

        /// <summary>Answers the next message box (or other modal window) with the button of this text, after fill (if given) has made its choice in it.</summary>
        public static void Answer(string button, Action<Form> fill = null)
        {
            Steps(() =>
            {
                Form d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                Button b = d == null ? null : AppHarness.All(d).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == button);
                if (b == null) return false;
                if (fill != null) fill(d);
                // Posted, so the click's own work runs after this tick.
                d.BeginInvoke((Action)b.PerformClick);
                return true;
            });
        }

        public void Dispose()
        {
            // The window's own timers that the teardown leaves running (the one-shot name claim
            // 4 s after start, the game watch) would tick on the disposed window in a later test.
            var queues = (Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                .GetField("MessageQueues", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var own = Get<ArrayList>(queues[Thread.CurrentThread], "timer_list").Cast<Timer>().Where(t =>
            {
                var tick = Get<EventHandler>(t, "Tick");
                return tick != null && tick.GetInvocationList().Any(d => d.Target == F || d.Target != null
                    && d.Target.GetType().GetFields(Any).Any(x => x.GetValue(d.Target) == F));
            }).ToList();
            Get<NotifyIcon>(F, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Last().PerformClick();
            foreach (Timer t in own) t.Stop();
            F.Dispose();
            Application.DoEvents();
            Clean();
            Environment.SetEnvironmentVariable("TEMP", null);
            Directory.Delete(Temp, true);
        }

        static void Clean()
        {
            File.Delete(Path.Combine(Dir, "config.dat"));
            LicenseStore.Current = null;
            Theme.LoadFrom(new Settings());
        }
    }

    public class BoostJobsTests
    {
        static object Hklm(string key, string name)
        {
            using (var k = Registry.LocalMachine.OpenSubKey(key)) return k == null ? null : k.GetValue(name);
        }

        static void SetHklm(string key, string name, object v)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
                if (v == null) k.DeleteValue(name, false); else k.SetValue(name, v, RegistryValueKind.DWord);
        }

        [Fact]
        public void TweaksSwitchOneByOneAllAtOnceAndUndoAll()
        {
            long mark = AppHarness.LogMark();
            using (var r = new PageRun("FPS Boost"))
            {
                var page = AppHarness.Find<BoostPage>(r.F);
                Toggle[] sw = PageRun.Get<Toggle[]>(page, "toggles");
                Label status = PageRun.Get<Label>(r.F, "boostStatus"), feedback = PageRun.Get<Label>(page, "feedback");
                Func<object> toast = () => { using (var k = Registry.CurrentUser.OpenSubKey(GameMode.ToastKey)) return k == null ? null : k.GetValue("ToastEnabled"); };
                Assert.Equal("●  Boost: 0/12 aktiv", status.Text);

                AppHarness.Click(sw[6]);   // "Benachrichtigungen aus"
                Assert.True(sw[6].On);
                Assert.Equal(0, toast());
                Assert.Contains("Backup.boost:" + GameMode.ToastKey + "|ToastEnabled=<none>", PageRun.Config());
                Assert.Equal("●  Boost: 1/12 aktiv", status.Text);
                Assert.Equal("Aktiviert", feedback.Text);

                AppHarness.Click(AppHarness.Text<Button>(page, "Alle anwenden"));
                Assert.All(sw, t => Assert.True(t.On));
                Assert.Equal("●  Boost: 12/12 aktiv", status.Text);
                Assert.Equal("Alles aktiv!", feedback.Text);
                Assert.Contains("powercfg /setactive " + PowerPlanTweak.High, AppHarness.LogSince(mark));

                AppHarness.Click(AppHarness.Text<Button>(page, "Alles rückgängig"));
                Assert.All(sw, t => Assert.False(t.On));
                Assert.Equal("●  Boost: 0/12 aktiv", status.Text);
                Assert.Equal("Original wiederhergestellt", feedback.Text);
                Assert.Null(toast());
                Assert.DoesNotContain("Backup.boost:", PageRun.Config());
                Assert.Equal("381b4222-f694-41f0-9685-ff5bb260df2e", PowerPlanTweak.ActiveScheme());
            }
        }

        [Fact]
        public void ProBoostHelperModeAppliesAndRevertsAndTheSwitchFollows()
        {
            const string prio = @"SYSTEM\CurrentControlSet\Control\PriorityControl", sys = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", games = sys + @"\Tasks\Games";
            string[][] values = { new[] { prio, "Win32PrioritySeparation" }, new[] { sys, "SystemResponsiveness" }, new[] { sys, "NetworkThrottlingIndex" }, new[] { games, "GPU Priority" }, new[] { games, "Priority" } };
            object[] was = values.Select(v => Hklm(v[0], v[1])).ToArray();
            // ProBoost starts Application.ExecutablePath elevated, which is the test host here: the
            // same start with Norneto.exe (Mono runs a managed exe it is asked to shell-execute).
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Norneto.exe");
            Action<string> elevated = arg =>
            {
                using (var p = Process.Start(new ProcessStartInfo(exe, arg) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                    Assert.True(p.WaitForExit(20000));
            };
            try
            {
                foreach (var v in values) SetHklm(v[0], v[1], null);
                SetHklm(prio, "Win32PrioritySeparation", 2);
                using (var r = new PageRun("FPS Boost"))
                {
                    Toggle pro = PageRun.Get<Toggle>(AppHarness.Find<BoostPage>(r.F), "proToggle");
                    Func<bool> shown = () => { AppHarness.Nav(r.F, "Design"); AppHarness.Nav(r.F, "FPS Boost"); return pro.On; };
                    Assert.False(pro.On);

                    elevated("--proboost-apply");
                    Assert.True(shown());
                    Assert.Equal(new object[] { 38, 0, -1, 8, 6 }, values.Select(v => Hklm(v[0], v[1])));
                    Assert.True(File.Exists(Path.Combine(PageRun.Dir, "proboost.dat")));

                    // Windows put one value back: the switch shows off and is switched on again.
                    SetHklm(sys, "SystemResponsiveness", 20);
                    Assert.False(shown());
                    elevated("--proboost-apply");
                    Assert.True(shown());

                    elevated("--proboost-revert");
                    Assert.False(shown());
                    Assert.Equal(new object[] { 2, null, null, null, null }, values.Select(v => Hklm(v[0], v[1])));
                    Assert.False(File.Exists(Path.Combine(PageRun.Dir, "proboost.dat")));
                }
            }
            finally
            {
                for (int i = 0; i < values.Length; i++) SetHklm(values[i][0], values[i][1], was[i]);
                File.Delete(Path.Combine(PageRun.Dir, "proboost.dat"));
            }
        }

        [Fact]
        public void RefreshRateButtonSetsTheMaximum()
        {
            try
            {
                using (var r = new PageRun("FPS Boost"))
                {
                    var page = AppHarness.Find<BoostPage>(r.F);
                    Label hz = PageRun.Get<Label>(page, "hzLabel");
                    Button set = PageRun.Get<Button>(page, "hzButton");
                    Assert.Equal("Bildwiederholrate: nur 60 Hz – möglich sind 144 Hz!", hz.Text);
                    Assert.Equal("Auf 144 Hz stellen", set.Text);
                    Assert.True(set.Visible);

                    long mark = AppHarness.LogMark();
                    AppHarness.Click(set);
                    Assert.Contains(AppHarness.LogSince(mark), l => l.StartsWith("ChangeDisplaySettingsExW 1920x1080@144"));
                    Assert.Equal("Jetzt 144 Hz!", PageRun.Get<Label>(page, "feedback").Text);
                    Assert.Equal("Bildwiederholrate: 144 Hz  ✓  (Maximum)", hz.Text);
                    Assert.False(set.Visible);
                }
            }
            finally { RefreshRate.SetMode(1920, 1080, 60, -1); }
        }

        [Fact]
        public void SystemInfoShowsTheCardAndPowerAndConvertsNvidiaVersions()
        {
            using (var r = new PageRun("FPS Boost"))
            {
                // Mono has neither WMI nor a power status: both lines say so.
                Assert.Equal("Grafikkarte: unbekannt\nStrom: unbekannt", PageRun.Get<Label>(AppHarness.Find<BoostPage>(r.F), "system").Text);
            }
            Func<string, string, string> nv = (name, drv) => (string)typeof(BoostPage).GetMethod("NvidiaVersion", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { name, drv });
            Assert.Equal("591.44", nv("NVIDIA GeForce RTX 4070", "32.0.15.9144"));
            Assert.Equal("552.22", nv("NVIDIA GeForce GTX 1060", "31.0.15.5222"));
            Assert.Equal("31.0.15.5222", nv("AMD Radeon RX 7800", "31.0.15.5222"));
            Assert.Equal("31.0.1", nv("NVIDIA GeForce GTX 1060", "31.0.1"));
        }

        [Fact]
        public void TempCleanUpAsksAndDeletesOnlyOldFiles()
        {
            using (var r = new PageRun(null))
            {
                string old = Path.Combine(r.Temp, "old.tmp"), fresh = Path.Combine(r.Temp, "fresh.tmp");
                File.WriteAllBytes(old, new byte[3 << 20]);
                File.WriteAllBytes(fresh, new byte[1 << 20]);
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
                AppHarness.Nav(r.F, "FPS Boost");
                var page = AppHarness.Find<BoostPage>(r.F);
                Label temp = PageRun.Get<Label>(page, "tempLabel");
                Button clean = AppHarness.Text<Button>(page, "Jetzt aufräumen");
                Assert.True(PageRun.Pump(() => clean.Enabled));
                Assert.Equal("Alte Temp-Dateien: 3 MB können gelöscht werden", temp.Text);

                PageRun.Answer("No");
                AppHarness.Click(clean);
                Assert.True(File.Exists(old));

                PageRun.Answer("Yes");
                AppHarness.Click(clean);
                Assert.True(PageRun.Pump(() => temp.Text == "Alte Temp-Dateien: fast nichts – alles sauber ✓"));
                Assert.Equal("3 MB frei!", PageRun.Get<Label>(page, "feedback").Text);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(fresh));
                Assert.False(clean.Enabled);
            }
        }

        [Fact]
        public void FreeRamTrimsTheOtherProcessesAndTheCleanUpLineComesBack()
        {
            using (var r = new PageRun("FPS Boost"))
            {
                var page = AppHarness.Find<BoostPage>(r.F);
                Label temp = PageRun.Get<Label>(page, "tempLabel"), feedback = PageRun.Get<Label>(page, "feedback");
                PageRun.Pump(() => temp.Text.StartsWith("Alte Temp-Dateien:"));
                long mark = AppHarness.LogMark();
                AppHarness.Click(AppHarness.Text<Button>(page, "RAM freigeben"));
                Assert.True(PageRun.Pump(() => feedback.Text.StartsWith("RAM freigegeben")));
                int trimmed = AppHarness.LogSince(mark).Count(l => l.StartsWith("EmptyWorkingSet "));
                Assert.True(trimmed > 0);
                Assert.Equal("RAM freigegeben (" + trimmed + " Prozesse)", feedback.Text);
                Assert.True(PageRun.Pump(() => temp.Text.StartsWith("Alte Temp-Dateien:")), temp.Text);
            }
        }

        [Fact]
        public void GameModeSwitchOptionsAndAppListAreSavedAndItRunsWhileAGameIsInFront()
        {
            try
            {
                using (var r = new PageRun("FPS Boost", start: new Settings { GmCloseApps = "Spotify" }))
                {
                    var page = AppHarness.Find<BoostPage>(r.F);
                    AppHarness.Pick(AppHarness.Find<Segmented>(page), 1, 4);
                    Toggle on = PageRun.Get<Toggle>(page, "gmToggle");
                    Label status = PageRun.Get<Label>(page, "gmStatus");
                    CheckedListBox apps = PageRun.Get<CheckedListBox>(page, "gmApps");
                    Assert.True(on.Visible);
                    Assert.Equal("Aus – schalte ihn oben ein.", status.Text);
                    Assert.Equal(new object[] { "Spotify" }, apps.CheckedItems.Cast<object>());

                    AppHarness.Click(on);
                    Assert.Contains("GameModeOn=1", PageRun.Config());
                    Assert.Equal("Bereit – wartet auf ein Spiel im Vollbild …", status.Text);

                    // The five options, each saved at once.
                    Toggle[] opts = AppHarness.All(page).OfType<Toggle>().Where(t => t.Visible && t != on).ToArray();
                    Assert.Equal(5, opts.Length);
                    foreach (Toggle t in opts) AppHarness.Click(t);
                    Settings s = Settings.Load();
                    Assert.Equal(new[] { false, false, false, false, true }, new[] { s.GmPriority, s.GmPower, s.GmRam, s.GmMute, s.GmClose });

                    apps.SetItemChecked(0, false);
                    Application.DoEvents();
                    Assert.Equal("", Settings.Load().GmCloseApps);

                    // A game comes to the front: the 5-s check starts the game mode, the status shows it.
                    Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Testspiel");
                    GameMode.Tick(r.F.Settings, 5);
                    Assert.True(PageRun.Pump(() => status.Text == "● Aktiv: Testspiel"));
                    AppHarness.Click(on);
                    Assert.False(GameMode.Active);
                    Assert.Equal("Aus – schalte ihn oben ein.", status.Text);
                    Assert.Contains("GameModeOn=0", PageRun.Config());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
                GameMode.Deactivate();
            }
        }
    }
}
