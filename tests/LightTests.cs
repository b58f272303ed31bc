/*
 * Each test drives one feature through its public calls and checks the effect from outside: in the
 * text log named by WIN32_STUB_LOG, in the registry, on disk or in the feature's own state.
 * Asynchronous work is awaited by polling with Until, by pumping messages, or through RunAll,
 * which counts progress callbacks until a done callback fires. Tests that touch shared state, such
 * as the taskbar, the toast value or the desktop folder, set it up first and put it back at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Norneto.Tests
{
    // The Light features as LightPage calls them, against the stand-ins of stubs/.
    public class LightTests
    {
        /// <summary>
        /// Returns the whole log at the path in WIN32_STUB_LOG, or an empty text when the variable
        /// is unset or the file is missing, so the Contains checks fail instead of throwing.
        /// </summary>
        static string Log()
        {
            string p = Environment.GetEnvironmentVariable("WIN32_STUB_LOG");
            return p != null && File.Exists(p) ? File.ReadAllText(p) : "";
        }

        /// <summary>
        /// Polls ok every 50 ms and returns false once more than ms milliseconds have passed, so
        /// the default 5000 gives about a hundred tries.
        /// </summary>
        static bool Until(Func<bool> ok, int ms = 5000)
        {
            var w = Stopwatch.StartNew();
            while (!ok()) { if (w.ElapsedMilliseconds > ms) return false; Thread.Sleep(50); }
            return true;
        }

        /// <summary>
        /// Runs the action on a new single-threaded-apartment thread and waits for it, since
        /// Windows Forms calls such as Application.DoEvents expect an STA. An exception is caught
        /// there and rethrown on the test thread so xUnit sees the failure.
        /// </summary>
        static void Sta(Action a)
        {
            Exception error = null;
            var t = new Thread(() => { try { a(); } catch (Exception e) { error = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start(); t.Join();
            if (error != null) throw error;
        }

        /// <summary>
        /// Walks up from the test's base directory and returns the first stubs folder that has a
        /// server subfolder, throwing once the root is passed without a match.
        /// </summary>
        static string StubsDir()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "server"))) return Path.Combine(d.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs");
        }

        [Fact]
        public void AudioSwitchAlternatesBetweenTwoDistinctDevices()
        {
            // The list must hold exactly two outputs. Toggle takes two ids and returns the display
            // text of the one it made default, so three calls must go first, second, first.
            List<AudioSwitch.Device> outs = AudioSwitch.Outputs();
            Assert.Equal(2, outs.Count);
            string a = outs[0].Id, b = outs[1].Id;
            string first = AudioSwitch.Toggle(a, b), second = AudioSwitch.Toggle(a, b);
            Assert.Contains(first, new[] { outs[0].ToString(), outs[1].ToString() });
            Assert.Contains(second, new[] { outs[0].ToString(), outs[1].ToString() });
            Assert.NotEqual(first, second);
            Assert.Equal(first, AudioSwitch.Toggle(a, b));
            // At least one toggle must have reached the default-endpoint call with the second id.
            Assert.Contains("IPolicyConfig.SetDefaultEndpoint " + b, Log());

            // Toggle refuses any pair it can't alternate between: the same id twice, an empty id
            // or an id that no device has each give null.
            Assert.Null(AudioSwitch.Toggle(a, a));
            Assert.Null(AudioSwitch.Toggle(a, ""));
            Assert.Null(AudioSwitch.Toggle(a, "{kein-geraet}"));
        }

        [Fact]
        public void AppVolumeStepsTenPercentWithinBoundsAndNegativeWithoutSession()
        {
            // The test process must own an audio session itself, since its own name has to appear
            // in the app list.
            string me = Process.GetCurrentProcess().ProcessName;
            Assert.Contains(me, AppVolume.Apps());
            // A zero step changes nothing and only reports the current volume as a whole percent.
            int start = AppVolume.Change(me, 0f);
            Assert.InRange(start, 0, 100);
            // A step of 0.1 adds ten points but never passes 100, so 95 becomes 100.
            Assert.Equal(Math.Min(100, start + 10), AppVolume.Change(me, 0.1f));
            int v = 0;
            // Twelve steps reach the cap from any start, because ten steps of ten already cover
            // the whole range.
            for (int i = 0; i < 12; i++) v = AppVolume.Change(me, 0.1f);
            Assert.Equal(100, v);
            // From 100, one step down gives 90, and the following twelve steps stop at 0.
            Assert.Equal(90, AppVolume.Change(me, -0.1f));
            for (int i = 0; i < 12; i++) v = AppVolume.Change(me, -0.1f);
            Assert.Equal(0, v);
            // The name is matched regardless of case, and a step of start/100 from 0 restores the
            // original volume: with start 35 the step is 0.35 and the result is 35.
            Assert.Equal(start, AppVolume.Change(me.ToUpperInvariant(), start / 100f));
            // An app without a session gets a negative result instead of a volume.
            Assert.True(AppVolume.Change("keine-solche-app", 0.1f) < 0);
        }

        [Fact]
        public void MicToggleMutesAndUnmutesTheDevice()
        {
            // IsMuted must report a state, not null, before toggling can be checked.
            bool? before = Mic.IsMuted();
            Assert.NotNull(before);
            Assert.Equal(!before, Mic.Toggle());
            Assert.Equal(!before, Mic.IsMuted());
            // The logged mute value is the new state as 0 or 1, so a mic that started muted logs
            // 0.
            Assert.Contains("IAudioEndpointVolume.SetMute {0.0.1.00000000}.{stub-capture-mic} " + (before.Value ? 0 : 1), Log());
            // A second toggle returns to the starting state and leaves the device as it was.
            Assert.Equal(before, Mic.Toggle());
            Assert.Equal(before, Mic.IsMuted());
        }

        /// <summary>
        /// Full path for Registry.GetValue and SetValue; the CreateSubKey calls open the same key
        /// relative to CurrentUser.
        /// </summary>
        const string ToastKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\PushNotifications";

        /// <summary>
        /// Sequential layout makes the fields reach SHAppBarMessage in declaration order, and
        /// cbSize must carry the marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct APPBARDATA { public int cbSize; public IntPtr hWnd; public int msg, edge, l, t, r, b; public IntPtr lParam; }
        [DllImport("shell32.dll")] static extern IntPtr SHAppBarMessage(int msg, ref APPBARDATA d);

        /// <summary>
        /// With no argument it sends one message and returns its result. With a value it sends
        /// another message carrying that value in lParam, so Taskbar() reads back what Taskbar(n)
        /// wrote.
        /// </summary>
        static int Taskbar(int set = -1)
        {
            var d = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)), lParam = (IntPtr)set };
            return (int)SHAppBarMessage(set < 0 ? 4 : 10, ref d);
        }

        [Fact]
        public void FocusModeRestoresOnlyWhatItChanged()
        {
            // The user had neither: focus mode sets both and takes both back.
            Taskbar(2);
            // Removing ToastEnabled makes "no value" the user's starting point, which focus mode
            // must later restore as absent.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications")) k.DeleteValue("ToastEnabled", false);
            FocusMode.Set(true);
            Assert.True(FocusMode.Active);
            Assert.Equal(3, Taskbar());
            // Focus mode writes ToastEnabled as 0 and puts 3 into the taskbar state.
            Assert.Equal(0, Registry.GetValue(ToastKey, "ToastEnabled", null));
            FocusMode.Set(false);
            Assert.False(FocusMode.Active);
            Assert.Equal(2, Taskbar());
            // Turning focus mode off deletes the value again and puts the taskbar back to 2,
            // because both changes were focus mode's own.
            Assert.Null(Registry.GetValue(ToastKey, "ToastEnabled", null));

            // The user had both already: nothing of theirs is undone.
            Taskbar(3);
            // Here the user already had 3 and 0, so turning focus mode off, even twice, must leave
            // both as they were found.
            Registry.SetValue(ToastKey, "ToastEnabled", 0, RegistryValueKind.DWord);
            FocusMode.Set(true);
            FocusMode.Set(false);
            FocusMode.Set(false);
            Assert.Equal(3, Taskbar());
            Assert.Equal(0, Registry.GetValue(ToastKey, "ToastEnabled", null));
            // Puts the taskbar and toast value back to the first scenario's starting point.
            Taskbar(2);
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications")) k.DeleteValue("ToastEnabled", false);
        }

        /// <summary>
        /// Passes run a progress callback and a done callback, waits up to 20 s for done, then
        /// requires exactly count progress calls. The counter uses Interlocked because the
        /// callbacks may arrive on worker threads.
        /// </summary>
        static void RunAll(Action<Action, Action> run, int count)
        {
            int progress = 0;
            var done = new ManualResetEventSlim();
            run(() => Interlocked.Increment(ref progress), () => done.Set());
            Assert.True(done.Wait(20000));
            Assert.Equal(count, progress);
        }

        [Fact]
        public void PingAndDnsAgainstNetHostGiveMsAndFailuresNegative()
        {
            // Every region resolves to loopback, so the local listener alone decides whether a
            // region answers.
            Assert.Equal("127.0.0.1", Environment.GetEnvironmentVariable("NORNETO_NET_HOST"));
            List<PingTest.Region> regions = PingTest.Regions();
            Assert.Equal(new[] { "Frankfurt", "Paris", "London", "Irland", "Stockholm", "Mailand", "Bahrain", "USA Ost", "USA West" }, regions.ConvertAll(r => r.Name));
            var listener = new TcpListener(IPAddress.Loopback, 443);
            listener.Start();
            // While the listener accepts on port 443, each of the nine regions must get a time
            // from 0 to 1000 ms.
            try { RunAll((p, d) => PingTest.RunAsync(regions, p, d), 9); }
            finally { listener.Stop(); }
            Assert.All(regions, r => Assert.InRange(r.Ms, 0, 1000));
            // With the listener stopped, the same run must mark every region -2.
            RunAll((p, d) => PingTest.RunAsync(regions, p, d), 9);
            Assert.All(regions, r => Assert.Equal(-2, r.Ms));

            List<DnsTool.Server> servers = DnsTool.Servers();
            Assert.InRange(servers.Count, 1, 6);
            // Servers start at -1, unmeasured, until a run fills in their time.
            Assert.All(servers, s => Assert.Equal(-1, s.Ms));
            // Starts the DNS helper script on port 53 and checks its first output line before
            // anything else, so no query is sent before the helper has started.
            var dns = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(StubsDir(), "server", "dns.py") + "\" 53") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                Assert.StartsWith("dns stand-in", dns.StandardOutput.ReadLine());
                RunAll((p, d) => DnsTool.RunAsync(servers, p, d), servers.Count);
            }
            finally { dns.Kill(); dns.WaitForExit(); }
            Assert.All(servers, s => Assert.InRange(s.Ms, 0, 1000));
            // The log shows the query name and record type the tool sends.
            Assert.Contains("dns query www.google.com type 1", Log());
            // A fresh list starts at -1 again, and with the helper killed every server must end at
            // -2.
            servers = DnsTool.Servers();
            RunAll((p, d) => DnsTool.RunAsync(servers, p, d), servers.Count);
            Assert.All(servers, s => Assert.Equal(-2, s.Ms));
        }

        [Fact]
        public void DnsSetAppliesServerAndNullGoesBackToAutomatic()
        {
            DnsTool.Server cloudflare = DnsTool.Servers()[0];
            // The first server in the list must also carry a secondary address.
            Assert.NotNull(cloudflare.Secondary);
            Assert.True(DnsTool.Set(cloudflare));
            Assert.Equal("127.0.0.1", DnsTool.CurrentDns());
            Assert.Contains("source=static address=127.0.0.1", Log());
            Assert.True(DnsTool.Set(null));
            Assert.Equal("192.168.178.1", DnsTool.CurrentDns());
            Assert.Contains("source=dhcp", Log());
        }

        [Fact]
        public void GameProfileIsSwitchedInWhileItsProcessRunsAndTheNormalLookComesBack()
        {
            // A random six-hex-digit suffix keeps the process name unique, so no other running
            // process can match the profile.
            string name = "ngame" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string exe = Path.Combine(Path.GetTempPath(), name);
            // Copying sleep under the new name gives a real process that carries that name.
            File.Copy("/bin/sleep", exe);
            Process game = null;
            // Started once the game runs under its own name (right after the fork it still has the test's).
            Func<Process> start = () =>
            {
                Process p = Process.Start(new ProcessStartInfo(exe, "30") { UseShellExecute = false });
                SpinWait.SpinUntil(() => Process.GetProcessesByName(name).Length > 0, 5000);
                return p;
            };
            // The profile's look is hue 40 with the crosshair on at size 9.
            var s = new Settings { Hue = 40, CrosshairOn = true };
            s.Crosshair.Size = 9;
            try
            {
                GameProfiles.Set(name, s);
                Assert.Contains(name, GameProfiles.All.Keys);
                // From here on, s is the normal look with colours off, and nothing may switch
                // while the game isn't running.
                s = new Settings { ColorsOn = false };
                Assert.False(GameProfiles.Tick(s, true));

                game = start();
                // With false as the second argument no switch is reported even though the game
                // runs. With true, the profile is applied into s and Tick returns true.
                Assert.False(GameProfiles.Tick(s, false));
                Assert.True(GameProfiles.Tick(s, true));
                Assert.Equal(name, GameProfiles.ActiveExe);
                Assert.Equal(40, s.Hue);
                Assert.Equal(9, s.Crosshair.Size);
                // A further tick while the same game runs reports no change.
                Assert.False(GameProfiles.Tick(s, true));
                game.Kill(); game.WaitForExit();

                // Once the game has exited, the next tick switches back: ActiveExe is empty and s
                // again has hue 0, crosshair size 6, and colours and crosshair off.
                Assert.True(GameProfiles.Tick(s, true));
                Assert.Equal("", GameProfiles.ActiveExe);
                Assert.Equal(0, s.Hue);
                Assert.Equal(6, s.Crosshair.Size);
                Assert.False(s.ColorsOn);
                Assert.False(s.CrosshairOn);

                game = start();
                Assert.True(GameProfiles.Tick(s, true));
                // Restore brings the normal look back at once, without waiting for the game to
                // exit.
                GameProfiles.Restore(s);
                Assert.Equal("", GameProfiles.ActiveExe);
                Assert.Equal(0, s.Hue);
                Assert.False(s.ColorsOn);
            }
            finally
            {
                // Cleanup runs even after a failed assertion: it kills the game if it still runs,
                // restores the look, removes the profile and deletes the copied executable.
                if (game != null && !game.HasExited) game.Kill();
                GameProfiles.Restore(s);
                GameProfiles.Remove(name);
                File.Delete(exe);
            }
        }

        [Fact]
        public void SetupCodeRoundTripsColoursAndCrosshairAndRefusesBadCodes()
        {
            // Every value sits off its neutral position, so a round trip that dropped any of them
            // would show in Pack.
            var s = new Settings { Hue = -20.5, Saturation = 140, Vibrance = 70, Gamma = 120, HighlightCut = 12, CrosshairAnim = 1 };
            s.Crosshair = new CrosshairSpec { Style = 3, Size = 7.5, Gap = 1, Dot = true };
            string code = LookData.ToCode(s);
            Assert.DoesNotContain("\n", code);
            var t = new Settings { ColorsOn = false };
            // FromCode must ignore the surrounding space and line break. Apply then copies
            // colours, crosshair and animation and switches colours and crosshair on, although t
            // had colours off.
            Assert.True(LookData.Apply(LookData.FromCode(" " + code + "\r\n"), t));
            Assert.Equal(ColorSlots.Pack(s), ColorSlots.Pack(t));
            Assert.Equal(s.Crosshair.ToCode(), t.Crosshair.ToCode());
            Assert.Equal(1, t.CrosshairAnim);
            Assert.True(t.ColorsOn && t.CrosshairOn);

            // Values beyond the sliders are clamped to their range.
            string json = LookData.FromCode(code);
            Assert.True(LookData.Apply(json.Replace("\"Hue\":-20.5", "\"Hue\":999"), t));
            // Hue 999 is clamped to 180.
            Assert.Equal(180, t.Hue);

            // A bad code or a broken value changes nothing.
            Assert.Null(LookData.FromCode("hallo"));
            // Keeping the prefix up to the colon but replacing the rest with an unreadable payload
            // must also give null.
            Assert.Null(LookData.FromCode(code.Substring(0, code.IndexOf(':') + 1) + "%%%"));
            // The packed colours are compared after the broken inputs, so a failed Apply must
            // leave every value untouched rather than half-applied.
            string before = ColorSlots.Pack(t);
            Assert.False(LookData.Apply(json.Replace("\"Gamma\":120", "\"Gamma\":x"), t));
            // Changing N1; to X1; in the crosshair text makes it unreadable, so Apply must fail.
            Assert.False(LookData.Apply(json.Replace("N1;", "X1;"), t));
            Assert.Equal(before, ColorSlots.Pack(t));
        }

        [Fact]
        public void AutoSortMovesNewDesktopFilesAsTheDeskSettingsSay()
        {
            string desk = DesktopCleaner.DesktopDir;
            Directory.CreateDirectory(desk);
            // Keep links, keep folders and sort into one folder: only the picture may move, and it
            // goes into Aufgeräumt/Bilder.
            var s = new Settings { DeskKeepLinks = true, DeskKeepFolders = true, DeskOneFolder = true };
            AutoSort.Set(s, true);
            try
            {
                File.WriteAllText(Path.Combine(desk, "spiel.lnk"), "x");
                Directory.CreateDirectory(Path.Combine(desk, "Projekt"));
                File.WriteAllText(Path.Combine(desk, "bild.png"), "x");
                Assert.True(Until(() => File.Exists(Path.Combine(desk, "Aufgeräumt", "Bilder", "bild.png"))));
                // The half-second wait gives the watcher time to move the link or folder if it
                // wrongly would.
                Thread.Sleep(500);
                Assert.True(File.Exists(Path.Combine(desk, "spiel.lnk")));
                Assert.True(Directory.Exists(Path.Combine(desk, "Projekt")));

                // The flags change on the same Settings object AutoSort was given, and the next
                // items must follow them: the link goes to Verknüpfungen and the folder to Ordner.
                s.DeskKeepLinks = false; s.DeskKeepFolders = false; s.DeskOneFolder = false;
                File.WriteAllText(Path.Combine(desk, "zwei.lnk"), "x");
                Directory.CreateDirectory(Path.Combine(desk, "Neu"));
                Assert.True(Until(() => File.Exists(Path.Combine(desk, "Verknüpfungen", "zwei.lnk"))));
                Assert.True(Until(() => Directory.Exists(Path.Combine(desk, "Ordner", "Neu"))));
                // Three moves in all: bild.png, zwei.lnk and Neu.
                Assert.Equal(3, AutoSort.Sorted);
            }
            finally
            {
                // Stops the watcher before its folder is deleted.
                AutoSort.Stop();
                Directory.Delete(desk, true);
            }
        }

        [Fact]
        public void LiveWallpaperSitsBehindTheIconsAndStopPutsTheWallpaperBack()
        {
            // A non-null start value means a body that never ran can't pass the null check.
            string err = "-";
            Sta(() =>
            {
                // Start returns null on success and an error text otherwise. The loop then pumps
                // messages for about 200 ms before the mode change and the two Stop calls, the
                // second of which must not fail.
                err = LiveWallpaper.Start(10);
                for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(20); }
                LiveWallpaper.SetMode(7);
                LiveWallpaper.Stop();
                LiveWallpaper.Stop();
            });
            Assert.Null(err);
            string log = Log();
            // The log must show the message call, the SetParent to the expected parent handle and
            // the wallpaper path written back on Stop.
            Assert.Contains("SendMessageTimeoutW 0x10001 0x52c", log);
            Assert.Matches("SetParent 0x[0-9a-f]+ 0x10004", log);
            Assert.Contains("SPI_SETDESKWALLPAPER C:\\Wall.jpg", log);
        }

        [Fact]
        public void ClipHistoryKeepsNewTextsSkipsTheIgnoredOneAndCopiesBack()
        {
            // Read on the UI thread, as LightPage switches it on there (Mono's X11 clipboard serves no other).
            int changed = 0, elsewhere = 0;
            // Changed must fire on this thread only; elsewhere counts any call from another
            // thread.
            Thread ui = Thread.CurrentThread;
            Action count = () => { changed++; if (Thread.CurrentThread != ui) elsewhere++; };
            ClipHistory.Changed += count;
            try
            {
                // Text already on the clipboard before switching on isn't recorded, so after eins
                // the list holds one item.
                Clipboard.SetText("vorher");
                ClipHistory.Set(true);
                Clipboard.SetText("eins");
                Assert.True(JobKit.Pump(() => ClipHistory.Items.Count == 1, 5000));
                // Ignore skips the next clipboard text and then clears itself, which the pump
                // waits for.
                ClipHistory.Ignore = true;
                Clipboard.SetText("geheim");
                Assert.True(JobKit.Pump(() => !ClipHistory.Ignore, 5000));
                Clipboard.SetText("zwei – Grüße");
                Assert.True(JobKit.Pump(() => ClipHistory.Items.Count == 2, 5000));
                // Newest entries come first, and the dash and umlauts must come through unchanged.
                Assert.Equal(new[] { "zwei – Grüße", "eins" }, ClipHistory.Items);

                // CopyBack moves the item to the front and puts it on the clipboard.
                ClipHistory.CopyBack("eins");
                Assert.Equal(new[] { "eins", "zwei – Grüße" }, ClipHistory.Items);
                Assert.Equal("eins", Clipboard.GetText());
                // Pumps for 700 ms so the clipboard change caused by CopyBack would be seen, and
                // it must not add a duplicate.
                JobKit.Pump(() => false, 700);
                Assert.Equal(2, ClipHistory.Items.Count);
                // At least three Changed calls, for the two new texts and the copy back, all on
                // the UI thread.
                Assert.True(changed >= 3 && elsewhere == 0);
            }
            finally
            {
                ClipHistory.Changed -= count;
                // Switching off empties the history.
                ClipHistory.Set(false);
            }
            Assert.Empty(ClipHistory.Items);
        }
    }
}
