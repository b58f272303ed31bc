/*
 * Drives the boost page of the main window end to end: each test opens the window through PageRun
 * with clean settings and a private TEMP folder, clicks switches and buttons, and checks labels,
 * registry values, saved settings and the harness log. PageRun also holds the helpers the tests
 * share: reflection reads of private fields, pumping messages until a condition holds, and
 * timer-driven answers to modal dialogs. A dialog answer must be set up before the click that
 * opens the dialog, because that click does not return until the dialog closes. Disposing PageRun
 * quits the window from its tray menu, stops the window's leftover timers and resets shared state,
 * so tests that run one after another start from the same point.
 */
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
using static Norneto.Tests.AppHarness;
using static Norneto.Tests.PageRun;
using Timer = System.Windows.Forms.Timer;

namespace Norneto.Tests
{
    /// <summary>A test's main window from clean settings and its own TEMP; disposing quits it (tray "Beenden") and resets the shared state.</summary>
    internal sealed class PageRun : IDisposable
    {
        /// <summary>
        /// Covers private and public instance fields, so Get can read a page's private controls and
        /// a Timer's handler field.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// The settings folder under the user's application data. Clean deletes config.dat there,
        /// and the ProBoost test expects proboost.dat in the same folder.
        /// </summary>
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"); } }
        public readonly MainForm F;
        /// <summary>
        /// The GUID in the name gives each run its own folder. The constructor points TEMP at it,
        /// and Dispose deletes it.
        /// </summary>
        public readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norneto-jobs-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The order matters. Clean runs first so an earlier run's config is gone, then TEMP is
        /// set, then start.Save() writes the settings that Open reads, and only then does the
        /// window open. A null page leaves navigation to the test, so the temp clean-up test can
        /// create its files before the page measures TEMP.
        /// </summary>
        public PageRun(string page, string role = "light", Settings start = null)
        {
            Clean();
            Environment.SetEnvironmentVariable("TEMP", Temp);
            if (start != null) start.Save();
            F = Open(role);
            if (page != null) Nav(F, page);
        }

        /// <summary>
        /// An unknown field name gives a NullReferenceException, and a wrong T gives an
        /// InvalidCastException. Dispose uses this to read the handler field named "Tick" on a
        /// Timer.
        /// </summary>
        public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }

        /// <summary>
        /// Runs the message loop every 10 ms until done holds or ms milliseconds pass. It then
        /// checks done once more, so a condition met on the last pass still counts, and returns
        /// that result for Assert.True.
        /// </summary>
        public static bool Pump(Func<bool> done, int ms = 5000)
        {
            var w = Stopwatch.StartNew();
            while (!done() && w.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        /// <summary>Works modal windows on a timer: a step per tick until it returns true; what is still open after 20 s is closed.</summary>
        public static void Steps(params Func<bool>[] steps)
        {
            // i is the step still waiting to succeed. A step that returns false is tried again on
            // the next tick.
            int i = 0;
            var w = Stopwatch.StartNew();
            // A Windows Forms timer ticks on the UI thread, including inside the modal loop that a
            // clicked button starts. That is how a step reaches a dialog that blocks the test's
            // own code.
            var t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                if (i < steps.Length && steps[i]()) i++;
                var open = Application.OpenForms.Cast<Form>().Where(d => d.Modal).ToList();
                // The timer stops once every step has succeeded and no modal window is left. After
                // 20 s it first closes every open modal window, so a step that never succeeds
                // cannot hang the test.
                if (w.ElapsedMilliseconds >= 20000) foreach (Form d in open) d.Close();
                else if (i < steps.Length || open.Count > 0) return;
                t.Stop(); t.Dispose();
            };
            t.Start();
        }

        /// <summary>Answers the next modal window with the button of this text, after fill (if given) has chosen in it.</summary>
        public static void Answer(string button, Action<Form> fill = null)
        {
            Steps(() =>
            {
                // LastOrDefault takes the modal form opened last, which is the one on top when
                // dialogs nest.
                Form d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                // The '&' is removed before comparing, so "Yes" also matches a button labelled
                // "&Yes".
                Button b = d == null ? null : All(d).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == button);
                // When there is no dialog yet or no such button, returning false keeps this step
                // pending for the next tick.
                if (b == null) return false;
                if (fill != null) fill(d);
                d.BeginInvoke((Action)b.PerformClick);   // posted: the click's work runs after this tick
                return true;
            });
        }

        /// <summary>
        /// Quits through the tray menu, stops the window's own leftover timers, disposes the window
        /// and pumps once. It then resets the shared settings and deletes this run's TEMP folder.
        /// </summary>
        public void Dispose()
        {
            // Timers the teardown leaves running (name claim, game watch) would tick on the disposed window later.
            var queues = (Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                .GetField("MessageQueues", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // Mono's XplatUIX11 keeps a message queue per thread in its static MessageQueues
            // table, and timer_list in that queue holds the timers started on this thread. A timer
            // counts as the window's when a Tick handler targets the window itself or an object
            // with a field holding the window, as a lambda that captures it does.
            var own = Get<ArrayList>(queues[Thread.CurrentThread], "timer_list").Cast<Timer>().Where(t =>
            {
                var tick = Get<EventHandler>(t, "Tick");
                return tick != null && tick.GetInvocationList().Any(d => d.Target == F || d.Target != null
                    && d.Target.GetType().GetFields(Any).Any(x => x.GetValue(d.Target) == F));
            }).ToList();
            // The last item of the tray icon's context menu is the quit entry, so clicking it runs
            // the app's own quit path rather than only disposing the form.
            Get<NotifyIcon>(F, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Last().PerformClick();
            foreach (Timer t in own) t.Stop();
            F.Dispose();
            // Lets messages posted during the teardown run now, before the settings are reset.
            Application.DoEvents();
            Clean();
            // TEMP stays on the removed folder: a measure still queued finds nothing (unset, it would walk /tmp).
            Directory.Delete(Temp, true);
        }

        /// <summary>
        /// Resets what outlives a window within one test process: the saved config file, the static
        /// license and the theme. File.Delete does nothing when config.dat is absent, but it throws
        /// if the Norneto folder itself does not exist.
        /// </summary>
        static void Clean()
        {
            File.Delete(Path.Combine(Dir, "config.dat"));
            LicenseStore.Current = null;
            Theme.LoadFrom(new Settings());
        }
    }

    public class BoostJobsTests
    {
        /// <summary>
        /// Returns null both for a missing key and for a missing value.
        /// </summary>
        static object Reg(RegistryKey root, string key, string name)
        {
            using (var k = root.OpenSubKey(key)) return k == null ? null : k.GetValue(name);
        }

        /// <summary>
        /// Null deletes the value, and false means no error if it is already absent. Any other
        /// value is written as a DWORD, so callers pass ints. CreateSubKey makes the key if needed,
        /// which requires write access to HKLM.
        /// </summary>
        static void SetHklm(string key, string name, object v)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
                if (v == null) k.DeleteValue(name, false); else k.SetValue(name, v, RegistryValueKind.DWord);
        }

        [Fact]
        public void TweaksSwitchOneByOneAllAtOnceAndUndoAll()
        {
            // The log position before the actions, so LogSince sees only the lines this test
            // caused.
            long mark = LogMark();
            using (var r = new PageRun("FPS Boost"))
            {
                var page = Find<BoostPage>(r.F);
                Toggle[] sw = Get<Toggle[]>(page, "toggles");
                Label status = Get<Label>(r.F, "boostStatus"), feedback = Get<Label>(page, "feedback");
                // All twelve tweaks start inactive on clean settings, and the status label counts
                // the active ones.
                Assert.Equal("●  Boost: 0/12 aktiv", status.Text);

                Click(sw[6]);   // "Benachrichtigungen aus"
                Assert.True(sw[6].On);
                Assert.Equal(0, Reg(Registry.CurrentUser, GameMode.ToastKey, "ToastEnabled"));
                Assert.Equal("<none>", Settings.Load().Backups["boost:" + GameMode.ToastKey + "|ToastEnabled"]);
                Assert.Equal(new[] { "●  Boost: 1/12 aktiv", "Aktiviert" }, new[] { status.Text, feedback.Text });

                Click(Text<Button>(page, "Alle anwenden"));
                Assert.All(sw, t => Assert.True(t.On));
                Assert.Equal(new[] { "●  Boost: 12/12 aktiv", "Alles aktiv!" }, new[] { status.Text, feedback.Text });
                // Applying all switches the power plan, which shows up as a powercfg line in the
                // harness log.
                Assert.Contains("powercfg /setactive " + PowerPlanTweak.High, LogSince(mark));

                Click(Text<Button>(page, "Alles rückgängig"));
                Assert.All(sw, t => Assert.False(t.On));
                Assert.Equal(new[] { "●  Boost: 0/12 aktiv", "Original wiederhergestellt" }, new[] { status.Text, feedback.Text });
                Assert.Null(Reg(Registry.CurrentUser, GameMode.ToastKey, "ToastEnabled"));
                Assert.DoesNotContain(Settings.Load().Backups.Keys, k => k.StartsWith("boost:"));
                Assert.Equal("381b4222-f694-41f0-9685-ff5bb260df2e", PowerPlanTweak.ActiveScheme());
            }
        }

        [Fact]
        public void ProBoostHelperModeAppliesAndRevertsAndTheSwitchFollows()
        {
            // Five machine-wide values. names[i] belongs to keys[i], so a path repeats for values
            // under the same key.
            const string prio = @"SYSTEM\CurrentControlSet\Control\PriorityControl", sys = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", games = sys + @"\Tasks\Games";
            string[] keys = { prio, sys, sys, games, games }, names = { "Win32PrioritySeparation", "SystemResponsiveness", "NetworkThrottlingIndex", "GPU Priority", "Priority" };
            Func<object[]> now = () => keys.Select((k, i) => Reg(Registry.LocalMachine, k, names[i])).ToArray();
            // Holds the machine's values so that finally can put them back whatever the test
            // changed.
            object[] was = now();
            string backup = Path.Combine(Dir, "proboost.dat");
            // ProBoost starts Application.ExecutablePath elevated (here the test host): the same start with Norneto.exe.
            Action<string> elevated = arg =>
            {
                // The "runas" verb asks for elevation, as writes under HKLM need, and it only
                // takes effect with UseShellExecute set to true. The child must exit within 20 s
                // or the test fails.
                var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Norneto.exe"), arg) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(20000));
            };
            try
            {
                // The starting state is Win32PrioritySeparation 2 with the other four values
                // absent, and revert must return exactly to this.
                for (int i = 0; i < 5; i++) SetHklm(keys[i], names[i], i == 0 ? (object)2 : null);
                using (var r = new PageRun("FPS Boost"))
                {
                    Toggle pro = Get<Toggle>(Find<BoostPage>(r.F), "proToggle");
                    // Goes to another page and back before reading the switch, so the result
                    // reflects the registry as it is now rather than the last click.
                    Func<bool> shown = () => { Nav(r.F, "Design"); Nav(r.F, "FPS Boost"); return pro.On; };
                    Assert.False(pro.On);

                    elevated("--proboost-apply");
                    Assert.True(shown());
                    // The values after applying. NetworkThrottlingIndex reads back as the int -1
                    // because GetValue returns a DWORD as a signed int.
                    Assert.Equal(new object[] { 38, 0, -1, 8, 6 }, now());
                    Assert.True(File.Exists(backup));

                    // Windows put one value back: the switch shows off and is switched on again.
                    SetHklm(sys, "SystemResponsiveness", 20);
                    Assert.False(shown());
                    elevated("--proboost-apply");
                    Assert.True(shown());

                    elevated("--proboost-revert");
                    Assert.False(shown());
                    // The second apply did not replace the first backup: revert gives null for
                    // SystemResponsiveness, not the 20 set in between, and then removes
                    // proboost.dat.
                    Assert.Equal(new object[] { 2, null, null, null, null }, now());
                    Assert.False(File.Exists(backup));
                }
            }
            finally
            {
                // Runs even when an assert fails. Null entries in was delete the value instead of
                // writing it.
                for (int i = 0; i < 5; i++) SetHklm(keys[i], names[i], was[i]);
                File.Delete(backup);
            }
        }

        [Fact]
        public void RefreshRateButtonSetsTheMaximum()
        {
            // Whatever happens, finally sets 1920x1080 at 60 Hz again, so later tests find the
            // rate this page expects at the start.
            try
            {
                using (var r = new PageRun("FPS Boost"))
                {
                    var page = Find<BoostPage>(r.F);
                    Label hz = Get<Label>(page, "hzLabel");
                    Button set = Get<Button>(page, "hzButton");
                    // The display reports 60 Hz while 144 Hz is possible, so the page offers to
                    // change the rate.
                    Assert.Equal("Bildwiederholrate: nur 60 Hz – möglich sind 144 Hz!", hz.Text);
                    Assert.True(set.Visible && set.Text == "Auf 144 Hz stellen");

                    long mark = LogMark();
                    Click(set);
                    // The mode change is confirmed by the ChangeDisplaySettingsExW line in the
                    // harness log, which records the size and rate.
                    Assert.Contains(LogSince(mark), l => l.StartsWith("ChangeDisplaySettingsExW 1920x1080@144"));
                    Assert.Equal("Jetzt 144 Hz!", Get<Label>(page, "feedback").Text);
                    Assert.Equal("Bildwiederholrate: 144 Hz  ✓  (Maximum)", hz.Text);
                    // Once the rate is at its maximum, the button is hidden.
                    Assert.False(set.Visible);
                }
            }
            finally { RefreshRate.SetMode(1920, 1080, 60, -1); }
        }

        [Fact]
        public void SystemInfoShowsCardAndPowerAndConvertsNvidiaVersions()
        {
            using (var r = new PageRun("FPS Boost"))   // the WMI stand-in's card; Mono has no power status
            {
                // The card and driver come from the WMI query. The driver version 32.0.15.9144 is
                // expected to show as 591.44.
                Assert.Equal("Grafikkarte: NVIDIA GeForce RTX 4070   ·   Treiber: 591.44\nStrom: unbekannt", Get<Label>(Find<BoostPage>(r.F), "system").Text);
                // Labels with "&" show it as written instead of taking it as a mnemonic.
                foreach (string t in new[] { "GPU-, Netzwerk- & Prioritäts-Tweaks. Fragt einmal nach.", "Zeigt nur offene Programme. Anti-Cheat & Windows sind gesperrt." })
                    Assert.False(Text<Label>(r.F, t).UseMnemonic);
            }
            // NvidiaVersion is private and static, so it is called through reflection, and
            // Invoke's object result is compared with strings.
            Func<string, string, object> nv = (name, drv) => typeof(BoostPage).GetMethod("NvidiaVersion", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { name, drv });
            // In these three cases, the first card's version 32.0.15.9144 becomes 591.44 (the last
            // five digits 59144 with a point before the last two). The second card's version stays
            // as it is, and so does the short 31.0.1.
            Assert.Equal("591.44", nv("NVIDIA GeForce RTX 4070", "32.0.15.9144"));
            Assert.Equal("31.0.15.5222", nv("AMD Radeon RX 7800", "31.0.15.5222"));
            Assert.Equal("31.0.1", nv("NVIDIA GeForce GTX 1060", "31.0.1"));
        }

        [Fact]
        public void TempCleanUpAsksAndDeletesOnlyOldFiles()
        {
            using (var r = new PageRun(null))
            {
                string old = Path.Combine(r.Temp, "old.tmp"), fresh = Path.Combine(r.Temp, "fresh.tmp");
                // 3 << 20 bytes is 3 MB and 1 << 20 bytes is 1 MB. Only the 3 MB file is dated two
                // days back, so the label offers exactly 3 MB.
                File.WriteAllBytes(old, new byte[3 << 20]);
                File.WriteAllBytes(fresh, new byte[1 << 20]);
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
                Nav(r.F, "FPS Boost");
                var page = Find<BoostPage>(r.F);
                Label temp = Get<Label>(page, "tempLabel");
                Button clean = Text<Button>(page, "Jetzt aufräumen");
                // The test waits until the button is enabled, which happens once the measurement
                // has finished.
                Assert.True(Pump(() => clean.Enabled));
                Assert.Equal("Alte Temp-Dateien: 3 MB können gelöscht werden", temp.Text);

                // The answer is set up before the click, because the click opens a modal question
                // and does not return until it is answered. "No" leaves the old file in place.
                Answer("No");
                Click(clean);
                Assert.True(File.Exists(old));

                Answer("Yes");
                Click(clean);
                // Deleting finishes later, so the test pumps until the label shows the clean
                // state. The 1 MB file, under a day old, stays.
                Assert.True(Pump(() => temp.Text == "Alte Temp-Dateien: fast nichts – alles sauber ✓"));
                Assert.Equal("3 MB frei!", Get<Label>(page, "feedback").Text);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(fresh));
            }
        }

        [Fact]
        public void FreeRamTrimsTheOtherProcessesAndTheCleanUpLineComesBack()
        {
            using (var r = new PageRun("FPS Boost"))
            {
                var page = Find<BoostPage>(r.F);
                Label temp = Get<Label>(page, "tempLabel"), feedback = Get<Label>(page, "feedback");
                // Waits for the first measurement, so it cannot be mistaken for the measurement
                // that follows freeing RAM.
                Pump(() => temp.Text.StartsWith("Alte Temp-Dateien:"));
                long mark = LogMark();
                Click(Text<Button>(page, "RAM freigeben"));
                Assert.True(Pump(() => feedback.Text.StartsWith("RAM freigegeben")));
                // Each trimmed process leaves one EmptyWorkingSet line in the log, and that count
                // must match the number the feedback shows.
                int trimmed = LogSince(mark).Count(l => l.StartsWith("EmptyWorkingSet "));
                Assert.True(trimmed > 0);
                Assert.Equal("RAM freigegeben (" + trimmed + " Prozesse)", feedback.Text);
                // The temp line must appear again after freeing RAM. The label's text is the
                // failure message if it does not.
                Assert.True(Pump(() => temp.Text.StartsWith("Alte Temp-Dateien:")), temp.Text);
            }
        }

        [Fact]
        public void GameModeSwitchOptionsAndAppListAreSavedAndItRunsWhileAGameIsInFront()
        {
            try
            {
                // The settings start with one app name in the close list, so the list shows that
                // app checked.
                using (var r = new PageRun("FPS Boost", start: new Settings { GmCloseApps = "Spotify" }))
                {
                    var page = Find<BoostPage>(r.F);
                    Pick(Find<Segmented>(page), 1, 4);
                    Toggle on = Get<Toggle>(page, "gmToggle");
                    Label status = Get<Label>(page, "gmStatus");
                    CheckedListBox apps = Get<CheckedListBox>(page, "gmApps");
                    Assert.True(on.Visible);
                    Assert.Equal("Aus – schalte ihn oben ein.", status.Text);
                    Assert.Equal(new object[] { "Spotify" }, apps.CheckedItems.Cast<object>());

                    Click(on);
                    Assert.True(Settings.Load().GameModeOn);
                    Assert.Equal("Bereit – wartet auf ein Spiel im Vollbild …", status.Text);

                    // The option switches are the visible toggles other than the main one. The
                    // expected result after one click each shows that the first four start on and
                    // the last starts off.
                    Toggle[] opts = All(page).OfType<Toggle>().Where(t => t.Visible && t != on).ToArray();
                    Assert.Equal(5, opts.Length);
                    foreach (Toggle t in opts) Click(t);
                    Settings s = Settings.Load();
                    Assert.Equal(new[] { false, false, false, false, true }, new[] { s.GmPriority, s.GmPower, s.GmRam, s.GmMute, s.GmClose });

                    // Unchecking the only app saves an empty list once the check event has been
                    // pumped.
                    apps.SetItemChecked(0, false);
                    Application.DoEvents();
                    Assert.Equal("", Settings.Load().GmCloseApps);

                    // A game in front: the window's 5-s check starts the game mode, the status shows it.
                    Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Testspiel");
                    // Tick is called directly instead of waiting for the window's timer, and the
                    // status label follows once messages are pumped.
                    GameMode.Tick(r.F.Settings, 5);
                    Assert.True(Pump(() => status.Text == "● Aktiv: Testspiel"));
                    // Switching the main toggle off ends the active game mode at once and saves
                    // the setting.
                    Click(on);
                    Assert.False(GameMode.Active);
                    Assert.Equal("Aus – schalte ihn oben ein.", status.Text);
                    Assert.False(Settings.Load().GameModeOn);
                }
            }
            finally
            {
                // Clearing the foreground variable and deactivating game mode keep a failed assert
                // from leaving game mode on for later tests.
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
                GameMode.Deactivate();
            }
        }
    }
}
