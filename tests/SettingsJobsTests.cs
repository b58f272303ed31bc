using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Norneto.Tests.AppHarness;
using static Norneto.Tests.JobKit;

namespace Norneto.Tests
{
    // The jobs of the settings page, as a user reaches them in the main window.
    [Collection("System state")]
    public class SettingsJobsTests
    {
        const string Run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunKey()
        {
            With("light", f =>
            {
                Nav(f, "Einstellungen");
                var box = Text<CheckBox>(f, "Mit Windows starten");
                Click(box);
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", Registry.GetValue(Run, "Norneto", null));
                Click(box);
                Assert.Null(Registry.GetValue(Run, "Norneto", null));
            });
        }

        [Fact]
        public void SoundsSwitchPackAndVolumeReachSfxAndTheFile()
        {
            With("light", f =>
            {
                Nav(f, "Einstellungen");
                var sounds = Text<CheckBox>(f, "Sounds");
                var pack = Find<Segmented>(sounds.Parent);
                var vol = Find<Slider>(sounds.Parent);
                Click(sounds);
                Assert.False(f.Settings.SoundOn || pack.Enabled || vol.Enabled || Get<bool>(typeof(Sfx), "on"));
                Click(sounds);
                Pick(pack, 2, 3);
                Click(vol, new Point(vol.Width - 1, vol.Height / 2));
                Assert.True(Get<bool>(typeof(Sfx), "on"));
                Assert.Equal(2, Get<int>(typeof(Sfx), "pack"));
                Assert.Equal(100, Get<int>(typeof(Sfx), "volume"));
                Assert.True(Pump(() => Saved().Contains("SoundPack=2") && Saved().Contains("SoundVol=100")));
            });
        }

        [Fact]
        public void AccountShowsTheLicenceAndSignOutCancelledKeepsIt()
        {
            With("light", f =>
            {
                Nav(f, "Einstellungen");
                Assert.Equal("Lizenz: Norneto Light · Lifetime  ✓", Find<Label>(f, l => l.Text.StartsWith("Lizenz: ")).Text);
                License before = LicenseStore.Current;
                bool asked = false, hidden = false;
                Answer(d => d.GetType().Name == "MessageBoxForm" && Click(d, "Yes"));
                Answer(d => { if (!(d is OnboardingForm)) return false; asked = true; hidden = !f.Visible; d.Close(); return true; });
                Click(Text<Button>(f, "Abmelden"));
                Assert.True(asked && hidden);
                Assert.Same(before, LicenseStore.Current);
                Assert.True(f.Visible);
            });
        }

        [Fact]
        public void ExportWritesTheFileWithoutBackupsAndImportTakesItOver()
        {
            string file = Path.Combine(Path.GetTempPath(), "j3-" + Guid.NewGuid().ToString("N") + ".norneto");
            With("light", f =>
            {
                Nav(f, "Einstellungen");
                f.Settings.Hue = 33;
                f.Settings.Backups["x|y"] = "1";
                Answer(d => FileDialog(d, file, "Save"));
                Click(Text<Button>(f, "Exportieren …"));
                string text = File.ReadAllText(file);
                Assert.Contains("Hue=33", text);
                Assert.DoesNotContain("Backup.", text);
                Assert.NotNull(Text<Label>(f, "Exportiert!"));

                File.WriteAllText(file, text.Replace("Hue=33", "Hue=-45").Replace("CrosshairOn=0", "CrosshairOn=1"));
                long mark = LogMark();
                Answer(d => FileDialog(d, file, "Open"));
                Click(Text<Button>(f, "Importieren …"));
                Assert.Equal(-45, f.Settings.Hue);
                Assert.True(f.Settings.CrosshairOn);
                Assert.Equal("1", f.Settings.Backups["x|y"]);
                Assert.Contains(LogSince(mark), l => l.StartsWith("MagSetFullscreenColorEffect"));
                Assert.Contains("Hue=-45", Saved());
                Assert.NotNull(Text<Label>(f, "Importiert!"));
            });
            File.Delete(file);
        }

        [Fact]
        public void ResetPutsNeutralColoursAndTheDefaultCrosshairBack()
        {
            With("light", f =>
            {
                Nav(f, "Einstellungen");
                Settings s = f.Settings;
                s.Hue = 40; s.ColorsOn = false; s.CrosshairOn = true; s.Crosshair.Size = 12;
                long mark = LogMark();
                Click(Text<Button>(f, "Farben und Crosshair zurücksetzen"));
                Assert.True(s.Hue == 0 && s.ColorsOn && !s.CrosshairOn);
                Assert.Equal(new CrosshairSpec().ToCode(), s.Crosshair.ToCode());
                Assert.Contains(LogSince(mark), l => l.StartsWith("MagSetFullscreenColorEffect"));
            });
        }

        [Fact]
        public void LanguageSwitchRedrawsTheOpenPageInEnglishAndBack()
        {
            try
            {
                With("light", f =>
                {
                    Nav(f, "Einstellungen");
                    var box = Text<CheckBox>(f, "Mit Windows starten");
                    var lang = Seg(f, "English");
                    Pick(lang, 1, 2);
                    Assert.True(L.En);
                    Assert.Equal("en", f.Settings.Language);
                    Assert.Equal("Start with Windows", box.Text);
                    Assert.Equal("Settings", Find<NavButton>(f, n => n.Selected).Text);
                    Pick(lang, 0, 2);
                    Assert.Equal("de", f.Settings.Language);
                    Assert.Equal("Mit Windows starten", box.Text);
                });
            }
            finally { L.En = false; }
        }

        [Fact]
        public void AutostartListsARunEntryAndItsSwitchWritesStartupApproved()
        {
            const string approved = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
            Registry.SetValue(Run, "J3Tool", @"C:\j3\tool.exe");
            try
            {
                With("light", f =>
                {
                    Section(f, "Autostart");
                    var row = Text<Label>(f, "J3Tool").Parent;
                    var sw = Find<Toggle>(row);
                    Assert.True(sw.On && sw.Enabled);
                    Assert.NotNull(Text<Label>(f, "1 von 1 starten mit Windows"));
                    Click(sw);
                    Assert.Equal(3, ((byte[])Registry.GetValue(approved, "J3Tool", null))[0]);
                    Assert.NotNull(Text<Label>(f, "J3Tool startet nicht mehr mit Windows"));
                    Click(sw);
                    Assert.Equal(2, ((byte[])Registry.GetValue(approved, "J3Tool", null))[0]);
                });
            }
            finally
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) k.DeleteValue("J3Tool", false);
            }
        }

        [Fact]
        public void MicrophoneHotkeyFollowsItsSwitchAndCtrlAltMAndTheButtonToggleTheMic()
        {
            With("light", f =>
            {
                Section(f, "Gaming");
                var gaming = Get<SettingsPage>(f, "settingsPage").Gaming;
                bool? muted = Mic.IsMuted();
                long mark = LogMark();
                Click(Get<Toggle>(gaming, "micToggle"));
                Assert.Contains("MicHotkeyOn=0", Saved());
                Assert.DoesNotContain("RegisterHotKey 17953 mods=0x4003 vk=0x4d", LogSince(mark));
                Hotkey(f, 17953);
                Assert.Equal(muted, Mic.IsMuted());

                Click(Get<Toggle>(gaming, "micToggle"));
                Assert.Contains("RegisterHotKey 17953 mods=0x4003 vk=0x4d", LogSince(mark));
                Hotkey(f, 17953);
                Assert.Equal(!muted, Mic.IsMuted());
                Click(Text<Button>(f, "Jetzt umschalten"));
                Assert.Equal(muted, Mic.IsMuted());
                Assert.Equal("Mikro: " + (muted.Value ? "stumm" : "an"), Get<Label>(gaming, "micState").Text);
            });
        }

        [Fact]
        public void PingWarningSwitchLimitAndStatusLine()
        {
            With("light", f =>
            {
                Section(f, "Gaming");
                var gaming = Get<SettingsPage>(f, "settingsPage").Gaming;
                Label state = Get<Label>(gaming, "pingState");
                Assert.Equal("Aus", state.Text);
                Click(Get<Toggle>(gaming, "pingToggle"));
                Slider limit = Find<Slider>(Get<SliderRow>(gaming, "pingLimit"));
                Click(limit, new Point(limit.Width - 1, limit.Height / 2));
                Assert.True(f.Settings.PingWarnOn);
                Assert.Equal(250, f.Settings.PingLimit);
                Assert.Contains("PingLimit=250", Saved());
                Assert.True(Pump(() => Get<SystemStats>(f, "stats").PingEnabled && state.Text.StartsWith("Jetzt: ") && state.Text.EndsWith(" ms")));
            });
        }

        [Fact]
        public void HeatWarningSwitchLimitsStatusAndTestNotice()
        {
            With("light", f =>
            {
                Section(f, "Gaming");
                var gaming = Get<SettingsPage>(f, "settingsPage").Gaming;
                try
                {
                    Click(Get<Toggle>(gaming, "heatToggle"));
                    Slider gpu = Find<Slider>(Get<SliderRow>(gaming, "gpuLimit"));
                    Click(gpu, new Point(0, gpu.Height / 2));
                    Assert.True(f.Settings.HeatWarnOn && CpuTemp.Wanted);
                    Assert.Contains("GpuLimit=60", Saved());
                    Assert.Equal("GPU 55 °C  ·  CPU kein Sensor", Get<Label>(gaming, "heatState").Text);
                    Click(Text<Button>(f, "Test-Hinweis"));
                    Form osd = Application.OpenForms.Cast<Form>().Single(x => x.GetType().Name == "OsdWindow");
                    Assert.True(osd.Visible);
                    Assert.Equal("So sieht eine Warnung aus", Get<string>(osd, "text"));
                }
                finally { CpuTemp.Wanted = false; }
            });
        }

        [Fact]
        public void DiscordStatusLineAndSwitch()
        {
            With("light", f =>
            {
                Section(f, "Extras");
                var extras = Get<SettingsPage>(f, "settingsPage").Extras;
                Assert.Equal("Status: Noch nicht eingerichtet (Discord-App-ID fehlt)", Get<Label>(extras, "discordState").Text);
                Click(Get<Toggle>(extras, "discordToggle"));
                Assert.False(f.Settings.DiscordOn);
                Assert.Contains("DiscordOn=0", Saved());
            });
        }

        [Fact]
        public void QuickMenuHotkeyFollowsItsSwitchAndAltXOpensTheMenu()
        {
            With("light", f =>
            {
                Section(f, "Extras");
                var quick = Get<Toggle>(Get<SettingsPage>(f, "settingsPage").Extras, "quickToggle");
                Func<ContextMenuStrip> menu = () => Get<ContextMenuStrip>(typeof(QuickMenu), "menu");
                long mark = LogMark();
                Click(quick);
                Assert.Contains("QuickMenuOn=0", Saved());
                Assert.Equal(new[] { "UnregisterHotKey 17952" }, LogSince(mark).Where(l => l.Contains(" 17952")));
                Hotkey(f, 17952);
                Assert.False(menu() != null && menu().Visible);
                Click(quick);
                Assert.Contains("RegisterHotKey 17952 mods=0x4001 vk=0x58", LogSince(mark));
                Hotkey(f, 17952);
                Assert.True(menu().Visible);
                Hotkey(f, 17952);
                Assert.False(menu().Visible);
            });
        }
    }

    /// <summary>Shared by the job tests: a fresh main window per job, its hotkeys, dialogs answered on a timer.</summary>
    internal static class JobKit
    {
        public const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public static string Config { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto", "config.dat"); } }

        public static string Saved() { return File.Exists(Config) ? File.ReadAllText(Config) : ""; }

        /// <summary>Opens the main window on fresh settings and quits it afterwards as the tray's "Beenden" does.</summary>
        public static void With(string role, Action<MainForm> job)
        {
            File.Delete(Config);
            Timer[] before = Timers();
            MainForm f = Open(role);
            try { job(f); }
            finally
            {
                typeof(MainForm).GetField("exiting", Any).SetValue(f, true);
                f.Close();
                f.Dispose();
                // Timers the closed window leaves running (its pages', the one-shot name check)
                // would tick into the next test; in the program the process ends here.
                foreach (Timer t in Timers().Except(before)) t.Stop();
                LicenseStore.Current = null;
                File.Delete(Config);
            }
        }

        /// <summary>The running WinForms timers, from Mono's X11 message queues.</summary>
        static Timer[] Timers()
        {
            Type x = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            var queues = x == null ? null : (System.Collections.Hashtable)x.GetField("MessageQueues", Any).GetValue(null);
            if (queues == null) return new Timer[0];
            return queues.Values.Cast<object>().SelectMany(q => Get<System.Collections.ArrayList>(q, "timer_list").Cast<Timer>()).ToArray();
        }

        /// <summary>A stand-in of stubs/server, started with python3 and ready when <paramref name="up"/> says so.</summary>
        public static System.Diagnostics.Process Python(string script, string args, Func<System.Diagnostics.Process, bool> up)
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "stubs", "server", script))) d = d.Parent;
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "\"" + Path.Combine(d.FullName, "stubs", "server", script) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.True(up(p));
            return p;
        }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static T Get<T>(object o, string field)
        {
            Type t = o as Type ?? o.GetType();
            return (T)t.GetField(field, Any).GetValue(o is Type ? null : o);
        }

        public static Segmented Seg(Control root, string option)
        {
            return Find<Segmented>(root, s => Get<string[]>(s, "options").Contains(option));
        }

        public static void Section(MainForm f, string name)
        {
            Nav(f, "Einstellungen");
            Segmented s = Seg(f, name);
            string[] o = Get<string[]>(s, "options");
            Pick(s, Array.IndexOf(o, name), o.Length);
        }

        /// <summary>A WM_HOTKEY for this id, as Windows posts it to the main window.</summary>
        public static void Hotkey(MainForm f, int id)
        {
            typeof(MainForm).GetMethod("WndProc", Any).Invoke(f, new object[] { Message.Create(f.Handle, 0x0312, (IntPtr)id, IntPtr.Zero) });
            Application.DoEvents();
        }

        public static bool Pump(Func<bool> ok, int ms = 5000)
        {
            var w = System.Diagnostics.Stopwatch.StartNew();
            while (!ok() && w.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return ok();
        }

        /// <summary>Answers the next modal dialog that <paramref name="answer"/> takes (returns true for).</summary>
        public static void Answer(Func<Form, bool> answer)
        {
            var t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible);
                if (d != null && answer(d)) { t.Stop(); t.Dispose(); }
            };
            t.Start();
        }

        public static bool Click(Form d, string button)
        {
            Button b = Find<Button>(d, x => x.Text == button);
            b.PerformClick();
            return true;
        }

        /// <summary>Types the path into the file dialog's name box and presses its Save/Open button.</summary>
        public static bool FileDialog(Form d, string path, string button)
        {
            if (!d.GetType().FullName.Contains("CommonDialog")) return false;
            Find<ComboBox>(d, c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            return Click(d, button);
        }
    }
}
