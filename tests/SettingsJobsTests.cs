/*
 * Exercises the settings page of a fresh main window per test: autostart, sounds, account and role
 * preview, export and import, reset, language, the startup list, the gaming hotkeys and warnings,
 * and the extras. JobKit.With deletes the config file, opens the window for a role, runs the job
 * and closes the window, then stops any timers it left, so each job sees default settings. Modal
 * dialogs are answered from a timer that Answer starts before the click that opens them. Pump
 * spins the message loop until a condition holds. The collection attribute keeps these tests from
 * running in parallel with others in the same collection.
 */
using System;
using System.Diagnostics;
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
        /// <summary>
        /// The per-user Run key, in the full-path form Registry.GetValue takes.
        /// </summary>
        const string Run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Opens settings and selects the named section on the segmented control that offers it. It
        /// then reads a private field from the Gaming panel, or from the Extras panel for any other
        /// section.
        /// </summary>
        static T Sec<T>(MainForm f, string section, string field)
        {
            Nav(f, "Einstellungen");
            Segmented s = Seg(f, section);
            Pick(s, Array.IndexOf(Get<string[]>(s, "options"), section), 5);
            var page = Get<SettingsPage>(f, "settingsPage");
            return Get<T>(section == "Gaming" ? (object)page.Gaming : page.Extras, field);
        }

        [Fact]
        public void StartWithWindowsSetsTheRunKey() => With("light", f =>
        {
            Nav(f, "Einstellungen");
            var box = Text<CheckBox>(f, "Mit Windows starten");
            Click(box);
            // The value quotes the executable path and adds --tray; unchecking deletes it.
            Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", Registry.GetValue(Run, "Norneto", null));
            Click(box);
            Assert.Null(Registry.GetValue(Run, "Norneto", null));
        });

        [Fact]
        public void SoundsPackAndVolume() => With("light", f =>
        {
            Nav(f, "Einstellungen");
            var sounds = Text<CheckBox>(f, "Sounds");
            var pack = Find<Segmented>(sounds.Parent);
            var vol = Find<Slider>(sounds.Parent);
            Click(sounds);
            // Sound off disables the pack and volume controls and clears Sfx's private on flag.
            Assert.False(f.Settings.SoundOn || pack.Enabled || vol.Enabled || Get<bool>(typeof(Sfx), "on"));
            // A click at the slider's right end, x = Width - 1, gives volume 100; the pack is
            // option 2 of 3.
            Click(sounds); Pick(pack, 2, 3); Click(vol, new Point(vol.Width - 1, 9));
            Assert.True(Get<bool>(typeof(Sfx), "on") && Get<int>(typeof(Sfx), "pack") == 2 && Get<int>(typeof(Sfx), "volume") == 100);
            // The config is written after a delay, so the file is polled.
            Assert.True(Pump(() => Saved().Contains("SoundPack=2") && Saved().Contains("SoundVol=100")));
        });

        [Fact]
        public void AccountAndCancelledSignOut() => With("light", f =>
        {
            Nav(f, "Einstellungen");
            Assert.NotNull(Text<Label>(f, "Lizenz: Norneto Light · Lifetime  ✓"));
            License before = LicenseStore.Current;
            bool asked = false;
            // Two answers are queued. The confirmation box gets Yes; the onboarding wizard that
            // follows is closed, after recording whether the main window was hidden by then.
            Answer(d => d.GetType().Name == "MessageBoxForm" && Press(d, "Yes"));
            Answer(d => { if (!(d is OnboardingForm)) return false; asked = !f.Visible; d.Close(); return true; });
            Press(f, "Abmelden");
            // Closing the wizard acts as a cancel: the window is shown again with the same licence
            // object.
            Assert.True(asked && f.Visible && LicenseStore.Current == before);
        });

        [Fact]
        public void OwnersRolePreviewChangesTheAccountCardAndTheLightGate() => With("owner", f =>
        {
            Nav(f, "Einstellungen");
            Assert.NotNull(Text<Label>(f, "Lizenz: Owner · Lifetime  ✓"));
            // The owner role shows a role switcher. Option 2 previews a plain Lifetime licence
            // that locks LightPage, option 1 a Light one that unlocks it; each updates the card
            // text and the badge.
            Segmented roles = Get<Segmented>(Find<SettingsPage>(f), "testRoles");
            Pick(roles, 2, 5);
            Assert.True(Text<Label>(f, "Lizenz: Lifetime  ✓") != null && !LightPage.Unlocked && Get<Label>(f, "badge").Text == "LIFETIME");
            Pick(roles, 1, 5);
            Assert.True(Text<Label>(f, "Lizenz: Norneto Light · Lifetime  ✓") != null && LightPage.Unlocked && Get<Label>(f, "badge").Text == "LIGHT");
        });

        [Fact]
        public void ExportAndImport()
        {
            string file = Path.Combine(Path.GetTempPath(), "j3-" + Guid.NewGuid().ToString("N") + ".norneto");
            With("light", f =>
            {
                Nav(f, "Einstellungen");
                // The backup entry checks that backups are left out of the export yet survive the
                // import.
                f.Settings.Hue = 33;
                f.Settings.Backups["x|y"] = "1";
                Answer(d => FileDialog(d, file, "Save"));
                Press(f, "Exportieren …");
                string text = File.ReadAllText(file);
                Assert.True(text.Contains("Hue=33") && !text.Contains("Backup.") && Text<Label>(f, "Exportiert!") != null);

                // The exported file is edited on disk to hue -45 with the crosshair on, then
                // imported. The import reapplies colours, seen as a MagSetFullscreenColorEffect
                // log line, and saves.
                File.WriteAllText(file, text.Replace("Hue=33", "Hue=-45").Replace("CrosshairOn=0", "CrosshairOn=1"));
                long mark = LogMark();
                Answer(d => FileDialog(d, file, "Open"));
                Press(f, "Importieren …");
                Assert.True(f.Settings.Hue == -45 && f.Settings.CrosshairOn && f.Settings.Backups["x|y"] == "1");
                Assert.Contains(LogSince(mark), l => l.StartsWith("MagSetFullscreenColorEffect"));
                Assert.True(Saved().Contains("Hue=-45") && Text<Label>(f, "Importiert!") != null);
            });
            File.Delete(file);
        }

        [Fact]
        public void ResetColoursAndCrosshair() => With("light", f =>
        {
            Nav(f, "Einstellungen");
            Settings s = f.Settings;
            s.Hue = 40; s.ColorsOn = false; s.CrosshairOn = true; s.Crosshair.Size = 12;
            long mark = LogMark();
            Press(f, "Farben und Crosshair zurücksetzen");
            // Reset gives hue 0, colours on, crosshair off and a default crosshair, compared by
            // its code text, and reapplies the colour effect.
            Assert.True(s.Hue == 0 && s.ColorsOn && !s.CrosshairOn && s.Crosshair.ToCode() == new CrosshairSpec().ToCode());
            Assert.Contains(LogSince(mark), l => l.StartsWith("MagSetFullscreenColorEffect"));
        });

        [Fact]
        public void LanguageSwitchRedrawsThePage()
        {
            try
            {
                With("light", f =>
                {
                    Nav(f, "Einstellungen");
                    var box = Text<CheckBox>(f, "Mit Windows starten");
                    // Option 1 of 2 switches labels in place, including the selected nav button.
                    // The finally block resets L.En in case an assertion fails first.
                    Pick(Seg(f, "English"), 1, 2);
                    Assert.True(L.En && f.Settings.Language == "en" && box.Text == "Start with Windows");
                    Assert.Equal("Settings", Find<NavButton>(f, n => n.Selected).Text);
                    Pick(Seg(f, "English"), 0, 2);
                    Assert.True(f.Settings.Language == "de" && box.Text == "Mit Windows starten");
                });
            }
            finally { L.En = false; }
        }

        [Fact]
        public void AutostartListAndSwitch()
        {
            // Adds a Run entry for the startup list. state reads the first byte of its
            // StartupApproved value: 3 after switching it off, 2 after switching it back on.
            Registry.SetValue(Run, "J3Tool", @"C:\j3\tool.exe");
            Func<byte> state = () => ((byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "J3Tool", null))[0];
            try
            {
                With("light", f =>
                {
                    // Only opens the Autostart section; the field read is discarded.
                    Sec<object>(f, "Autostart", "Showing");
                    var sw = Find<Toggle>(Text<Label>(f, "J3Tool").Parent);
                    Assert.True(sw.On && sw.Enabled && Text<Label>(f, "1 von 1 starten mit Windows") != null);
                    Click(sw);
                    Assert.True(state() == 3 && Text<Label>(f, "J3Tool startet nicht mehr mit Windows") != null);
                    Click(sw);
                    Assert.Equal(2, state());
                });
            }
            finally { using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) k.DeleteValue("J3Tool", false); }
        }

        [Fact]
        public void GamingMicButtonAndCtrlAltMPingAndHeatWarnings() => With("light", f =>
        {
            var sw = Sec<Toggle>(f, "Gaming", "micToggle");
            // The mute state is read first so the checks hold whichever way the microphone starts.
            bool? muted = Mic.IsMuted();
            long mark = LogMark();
            Click(sw);
            // Switched off, the toggle saves 0 and registers no hotkey. Switched on again, it logs
            // RegisterHotKey for id 17953.
            Assert.True(Saved().Contains("MicHotkeyOn=0") && !LogSince(mark).Contains("RegisterHotKey 17953 mods=0x4003 vk=0x4d"));
            Click(sw);
            Assert.Contains("RegisterHotKey 17953 mods=0x4003 vk=0x4d", LogSince(mark));
            // The hotkey flips the mute state; the button flips it back, and the label shows the
            // result.
            Hotkey(f, 17953);
            Assert.Equal(!muted, Mic.IsMuted());
            Press(f, "Jetzt umschalten");
            Assert.True(Mic.IsMuted() == muted && Sec<Label>(f, "Gaming", "micState").Text == "Mikro: " + (muted.Value ? "stumm" : "an"));

            Label ping = Sec<Label>(f, "Gaming", "pingState");
            // Ping starts off. Enabling it and clicking the slider's right end gives limit 250,
            // and the stats begin reporting a ping.
            Assert.Equal("Aus", ping.Text);
            Click(Sec<Toggle>(f, "Gaming", "pingToggle"));
            Slider limit = Find<Slider>(Sec<SliderRow>(f, "Gaming", "pingLimit"));
            Click(limit, new Point(limit.Width - 1, 9));
            Assert.True(f.Settings.PingWarnOn && Saved().Contains("PingLimit=250"));
            Assert.True(Pump(() => Get<SystemStats>(f, "stats").PingEnabled && ping.Text.StartsWith("Jetzt: ") && ping.Text.EndsWith(" ms")));

            try
            {
                // A click at a slider's left end, x = 0, sets its lowest limit, 60 for the GPU.
                // The heat label must then show GPU 55 °C and CPU 62 °C.
                Click(Sec<Toggle>(f, "Gaming", "heatToggle"));
                Slider gpu = Find<Slider>(Sec<SliderRow>(f, "Gaming", "gpuLimit"));
                Click(gpu, new Point(0, 9));
                Assert.True(f.Settings.HeatWarnOn && CpuTemp.Wanted && Saved().Contains("GpuLimit=60"));
                Assert.True(Pump(() => Sec<Label>(f, "Gaming", "heatState").Text == "GPU 55 °C  ·  CPU 62 °C"));
                Press(f, "Test-Hinweis");
                Assert.Equal("So sieht eine Warnung aus", Osd());
                // LastHeat is cleared before the CPU limit drops to its lowest, after which the 62
                // °C reading must bring up the CPU notice; finally clears it again.
                Alerts.LastHeat = DateTime.MinValue;
                Slider cpu = Find<Slider>(Sec<SliderRow>(f, "Gaming", "cpuLimit"));
                Click(cpu, new Point(0, 9));
                Assert.True(Pump(() => Osd() == "Prozessor heiß: 62 °C"), Osd());
            }
            finally { CpuTemp.Wanted = false; Alerts.LastHeat = DateTime.MinValue; }
        });

        [Fact]
        public void ExtrasDiscordStatusAndQuickMenuHotkey() => With("light", f =>
        {
            // Without an app ID the status says the feature is not set up. The toggle starts on,
            // and the click turns it off, saved as 0.
            Assert.Equal("Status: Noch nicht eingerichtet (Discord-App-ID fehlt)", Sec<Label>(f, "Extras", "discordState").Text);
            Click(Sec<Toggle>(f, "Extras", "discordToggle"));
            Assert.True(!f.Settings.DiscordOn && Saved().Contains("DiscordOn=0"));

            var quick = Sec<Toggle>(f, "Extras", "quickToggle");
            // The quick menu is a static ContextMenuStrip field on QuickMenu; null counts as
            // closed.
            Func<bool> open = () => Get<ContextMenuStrip>(typeof(QuickMenu), "menu")?.Visible == true;
            long mark = LogMark();
            // While off, hotkey 17952 is not registered and the hotkey does nothing. Once on, it
            // is registered and each hotkey opens or closes the menu.
            Click(quick);
            Assert.True(Saved().Contains("QuickMenuOn=0") && !LogSince(mark).Contains("RegisterHotKey 17952 mods=0x4001 vk=0x58"));
            Hotkey(f, 17952);
            Assert.False(open());
            Click(quick);
            Assert.Contains("RegisterHotKey 17952 mods=0x4001 vk=0x58", LogSince(mark));
            Hotkey(f, 17952);
            Assert.True(open());
            Hotkey(f, 17952);
            Assert.False(open());
        });
    }

    /// <summary>For the job tests: a fresh main window per job, hotkeys as Windows sends them, dialogs answered on a timer.</summary>
    internal static class JobKit
    {
        /// <summary>
        /// Covers every member kind, so private and static fields are read alike.
        /// </summary>
        public const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static string Config { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto", "config.dat"); } }

        /// <summary>
        /// Empty when no config file exists.
        /// </summary>
        public static string Saved() { return File.Exists(Config) ? File.ReadAllText(Config) : ""; }

        // Opens the main window on fresh settings and quits it afterwards as the tray's "Beenden" does.
        public static void With(string role, Action<MainForm> job)
        {
            // Deleting the config before opening gives defaults. Timers are listed first so only
            // the ones added by this window are stopped afterwards.
            File.Delete(Config);
            Timer[] before = Timers();
            MainForm f = Open(role);
            try { job(f); }
            finally
            {
                // Close runs with the private exiting flag set, then the window is disposed.
                typeof(MainForm).GetField("exiting", Any).SetValue(f, true);
                f.Close(); f.Dispose();
                // Timers the closed window leaves running (its pages', the one-shot name check) would
                // tick into the next test; in the program the process ends here.
                foreach (Timer t in Timers().Except(before)) t.Stop();
                LicenseStore.Current = null;
                File.Delete(Config);
            }
        }

        // The running WinForms timers, from Mono's X11 message queues.
        static Timer[] Timers()
        {
            // A missing type or table yields no timers; otherwise each queue's private timer_list
            // is flattened into one array.
            Type x = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            var queues = x == null ? null : (System.Collections.Hashtable)x.GetField("MessageQueues", Any).GetValue(null);
            return queues == null ? new Timer[0] : queues.Values.Cast<object>().SelectMany(q => Get<System.Collections.ArrayList>(q, "timer_list").Cast<Timer>()).ToArray();
        }

        // A stand-in of stubs/server, started with python3; ready when up says so.
        public static Process Python(string script, string args, Func<Process, bool> up)
        {
            // Walks up parent folders until stubs/server holds the script. Standard output is
            // redirected so up can read it.
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "stubs/server", script))) d = d.Parent;
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(d.FullName, "stubs/server", script) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.True(up(p));
            return p;
        }

        /// <summary>
        /// A Type argument reads a static field; any other object reads an instance field.
        /// </summary>
        public static T Get<T>(object o, string field) { return (T)(o as Type ?? o.GetType()).GetField(field, Any).GetValue(o is Type ? null : o); }

        /// <summary>
        /// Returns the first segmented control whose options include the text.
        /// </summary>
        public static Segmented Seg(Control root, string option) { return Find<Segmented>(root, s => Get<string[]>(s, "options").Contains(option)); }

        // The WM_HOTKEY Windows posts to the main window for this id.
        public static void Hotkey(MainForm f, int id)
        {
            // The id goes in wParam. WndProc is protected, so it is invoked by reflection;
            // DoEvents then runs whatever the handler queued.
            typeof(MainForm).GetMethod("WndProc", Any).Invoke(f, new object[] { Message.Create(f.Handle, 0x0312, (IntPtr)id, IntPtr.Zero) });
            Application.DoEvents();
        }

        // The text of the on-screen notice showing now, if any.
        public static string Osd()
        {
            // The window is matched by type name; the result is null when none is visible.
            Form o = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "OsdWindow" && x.Visible);
            return o == null ? null : Get<string>(o, "text");
        }

        public static bool Pump(Func<bool> ok, int ms = 15000)
        {
            var w = Stopwatch.StartNew();
            // Polls every 20 ms while pumping messages and gives up after ms; the last call
            // reports the state at that moment.
            while (!ok() && w.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return ok();
        }

        // Answers the next modal dialog that answer takes (returns true for).
        public static void Answer(Func<Form, bool> answer)
        {
            // Ticks every 50 ms until answer accepts a visible modal form, so it must start before
            // the click that opens the dialog. A rejected form is checked again next tick; if none
            // is ever accepted, the timer keeps running.
            var t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible);
                if (d != null && answer(d)) t.Stop();
            };
            t.Start();
        }

        public static bool Press(Control root, string button)
        {
            // Always returns true so it can end an answer callback.
            Click(Find<Button>(root, x => x.Text == button));
            return true;
        }

        // Types the path into Mono's file dialog and presses its Save/Open button.
        public static bool FileDialog(Form d, string path, string button)
        {
            // Any other form is declined. The editable drop-down combo box is the file-name box.
            if (!d.GetType().FullName.Contains("CommonDialog")) return false;
            Find<ComboBox>(d, c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            return Press(d, button);
        }
    }
}
