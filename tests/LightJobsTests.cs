/*
 * Drives the running main window through each Light tab with helpers such as With, Nav, Press,
 * Get, Hotkey, LogMark, LogSince, Saved and Osd. With runs its body against a MainForm f for the
 * licence kind it is given. Tab moves to a tab's host page and segment. The assertions read
 * private fields by name through Get and check the stub log lines written after a LogMark. Putting
 * the class in the "System state" xUnit collection makes these tests run one after another,
 * because they change the registry, hotkeys, theme, environment variables and static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Norneto.Tests.AppHarness;
using static Norneto.Tests.JobKit;

namespace Norneto.Tests
{
    // The Light tabs in the running window: locked without Light, their jobs with it (one test per tab).
    [Collection("System state")]
    public class LightJobsTests
    {
        // Host page and segment of each LightPage tab (4 sits on the desktop page).
        static readonly string[] Hosts = { "Display|✦ Light", "Crosshair|✦ Light", "FPS Boost|✦ System", "FPS Boost|✦ Netz", null, "Design|✦ Light", "Einstellungen|✦ Audio" };

        /// <summary>
        /// Splits a "page|segment" entry, moves to that page, finds the Segmented control for the
        /// segment on the visible page, and selects the segment's index among its options. It
        /// returns the static LightPage.Instance rather than an object per tab; the locks and feat
        /// fields of that instance are keyed by tab id. Tab is never called with 4, whose entry is
        /// null.
        /// </summary>
        static LightPage Tab(MainForm f, int id)
        {
            string[] h = Hosts[id].Split('|');
            Nav(f, h[0]);
            Segmented s = Seg(Get<Control[]>(f, "pages").First(p => p.Visible), h[1]);
            string[] o = Get<string[]>(s, "options");
            Pick(s, Array.IndexOf(o, h[1]), o.Length);
            return LightPage.Instance;
        }

        /// <summary>
        /// Returns the Text of a private control field of the page, looked up by name.
        /// </summary>
        static string Txt(LightPage lp, string control) { return Get<Control>(lp, control).Text; }

        [Fact]
        public void LockedTabsShowTheUpgradeCard() => With("lifetime", f =>
        {
            foreach (int id in new[] { 0, 1, 2, 3, 5, 6 })
            {
                LightPage lp = Tab(f, id);
                // Without Light, every lock control of the tab is shown and every feature control
                // is hidden.
                Assert.True(Get<Dictionary<int, List<Control>>>(lp, "locks")[id].All(c => c.Visible) && Get<Dictionary<int, List<Control>>>(lp, "feat")[id].All(c => !c.Visible));
                Assert.True(Find<FancyButton>(f, b => b.Visible && b.Text == "Upgrade auf Light – 19,99 €").Parent.Visible);
            }
            Settings s = f.Settings;
            // All four hotkey settings are switched on and all four hotkeys are fired. Without
            // Light, none of the 17954–17958 registrations and none of the audio-device, HDR or
            // volume calls may appear in the log.
            s.AudioHotkeyOn = s.HdrHotkeyOn = s.VolHotkeyOn = s.FocusHotkeyOn = true;
            long mark = LogMark();
            QuickMenu.NotifyHotkeyChanged();
            foreach (int id in new[] { 17954, 17955, 17956, 17957 }) Hotkey(f, id);
            Assert.DoesNotMatch("RegisterHotKey 1795[4-8]|Endpoint|ADVANCED_COLOR|SetMasterVolume", string.Join("\n", LogSince(mark)));
            Assert.False(FocusMode.Active);
        });

        [Fact]
        public void DisplayTabDdcHdrAndGameProfiles()
        {
            // Copies /bin/sleep under a random name and runs it for 30 s, giving the game profile
            // a process with a unique name to detect.
            string name = "j3game" + Guid.NewGuid().ToString("N").Substring(0, 6), exe = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", exe);
            Process game = Process.Start(new ProcessStartInfo(exe, "30") { UseShellExecute = false });
            try
            {
                With("light", f =>
                {
                    LightPage lp = Tab(f, 0);
                    // The monitor status text is filled in asynchronously, so Pump waits for it.
                    Assert.True(Pump(() => Txt(lp, "monState").StartsWith("Ändert die Werte direkt im Monitor")));
                    long mark = LogMark();
                    Slider b = Find<Slider>(Get<SliderRow>(lp, "monB"));
                    // A click at the slider's right edge sets the maximum, logged as value 100.
                    Click(b, new Point(b.Width - 1, 9));
                    Assert.True(Pump(() => LogSince(mark).Contains("SetVCPFeature 0x10 100")));

                    // The HDR state is read before toggling so that both later checks can compare
                    // against it. hdr.Value assumes the state is known.
                    bool? hdr = Hdr.State();
                    Press(f, "HDR umschalten");
                    Assert.True(Hdr.State() == !hdr && Txt(lp, "hdrState") == "HDR " + (hdr.Value ? "aus" : "an"));
                    Click(Get<Toggle>(lp, "hdrToggle"));
                    // Turning the toggle on stores HdrHotkeyOn and registers hotkey 17955.
                    Assert.True(f.Settings.HdrHotkeyOn && LogSince(mark).Contains("RegisterHotKey 17955 mods=0x4003 vk=0x48"));
                    Hotkey(f, 17955);
                    // Firing 17955 toggles HDR back to its starting state and shows that state on
                    // the OSD.
                    Assert.True(Hdr.State() == hdr && Osd() == "HDR " + (hdr.Value ? "an" : "aus"));

                    // Game profiles. Mono reports no process with a main window, so the game is listed as Windows would list it.
                    Action tick = () => typeof(Timer).GetMethod("OnTick", Any).Invoke(Get<Timer>(f, "trackTimer"), new object[] { EventArgs.Empty });
                    ComboBox apps = Get<ComboBox>(lp, "profApp");
                    // Items.Add returns the new index, which is then selected.
                    apps.SelectedIndex = apps.Items.Add(name);
                    f.Settings.Hue = 40;
                    // Saving stores the current Hue of 40 as this game's profile. Hue is then set
                    // to 0 so the test can see whether the profile gets applied.
                    Press(f, "Speichern");
                    ListBox list = Get<ListBox>(lp, "profList");
                    Assert.Contains(name, list.Items.Cast<string>());
                    f.Settings.Hue = 0;
                    Toggle on = Get<Toggle>(lp, "profToggle");
                    Click(on);
                    tick();
                    // With profiles switched off, a tick leaves Hue at 0 and the saved settings
                    // record ProfilesOn=0.
                    Assert.True(f.Settings.Hue == 0 && Saved().Contains("ProfilesOn=0"));
                    Click(on);
                    tick();
                    // With profiles on and the game running, a tick applies Hue 40 and records the
                    // game as ActiveExe.
                    Assert.True(f.Settings.Hue == 40 && GameProfiles.ActiveExe == name);
                    game.Kill(); game.WaitForExit();
                    tick();
                    // After the game exits, the next tick puts Hue back to 0.
                    Assert.Equal(0, f.Settings.Hue);
                    list.SelectedItem = name;
                    Press(f, "Profil löschen");
                    Assert.DoesNotContain(name, GameProfiles.All.Keys);
                });
            }
            finally { if (!game.HasExited) game.Kill(); GameProfiles.Remove(name); File.Delete(exe); }
        }

        [Fact]
        public void CrosshairTabPixelEditorAndValorantImport()
        {
            try
            {
                With("light", f =>
                {
                    LightPage lp = Tab(f, 1);
                    // Clearing the grid and then using it gives the "paint first" message instead
                    // of a crosshair.
                    Press(f, "Leeren");
                    Press(f, "Als Crosshair nutzen");
                    Assert.Equal("Erst ein paar Pixel malen.", Txt(lp, "xState"));
                    Control grid = Get<Control>(lp, "pixels");
                    Click(grid, new Point(grid.Width / 2, grid.Height / 2));
                    Press(f, "Als Crosshair nutzen");
                    Assert.Equal("Fertig – dein Crosshair ist aktiv.", Txt(lp, "xState"));
                    using (var img = new Bitmap(CrosshairRenderer.ImagePath))
                        Assert.True(img.Width == 120 && img.GetPixel(60, 60).A > 0 && img.GetPixel(10, 10).A == 0);
                    CrosshairSpec c = f.Settings.Crosshair;
                    Assert.True(f.Settings.CrosshairOn && c.Style == 16 && c.Size == 7.5 && CrosshairRenderer.CustomImage != null);

                    TextBox box = Get<TextBox>(lp, "valoBox");
                    // Importing this share code gives style 0, size 4, gap 2, no outline and the
                    // colour (0, 255, 255).
                    box.Text = "0;P;c;5;h;0;0l;4;0o;2;0a;1;1b;0";
                    Press(f, "Übernehmen");
                    c = f.Settings.Crosshair;
                    Assert.True(c.Style == 0 && c.Size == 4 && c.Gap == 2 && !c.Outline && c.Argb == Color.FromArgb(0, 255, 255).ToArgb());
                    Assert.StartsWith("Übernommen", Txt(lp, "valoState"));
                    box.Text = "1;P;c;5";
                    Press(f, "Übernehmen");
                    // An invalid code leaves the crosshair equal to the one before and shows the
                    // error text.
                    Assert.True(c == f.Settings.Crosshair && Txt(lp, "valoState") == "Das ist kein gültiger Valorant-Code.");
                });
            }
            finally { File.Delete(CrosshairRenderer.ImagePath); CrosshairRenderer.LoadImage(); }
        }

        [Fact]
        public void SystemTabPurgeDebloatAppRemoverAndDriverCheck()
        {
            const string key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
            // The value is set to 1 before the window opens, so the first toggle starts off.
            Registry.SetValue(key, "Enabled", 1, RegistryValueKind.DWord);
            With("light", f =>
            {
                LightPage lp = Tab(f, 2);
                // Free memory is shown with one decimal and either a point or a comma as
                // separator.
                Assert.Matches(@"^Frei: \d+[.,]\d GB$", Txt(lp, "ramState"));
                Press(f, "Standby-Speicher leeren");
                Assert.Matches(@"^Fertig: \+\d+ MB frei$", Txt(lp, "ramState"));
                // The WMI stand-in's card, its driver (dated 2025-12-04) and the NVIDIA driver page.
                int days = (int)(DateTime.Now - new DateTime(2025, 12, 4, 0, 0, 0, DateTimeKind.Utc).ToLocalTime()).TotalDays;
                Assert.True(Pump(() => Txt(lp, "drvText") == "NVIDIA GeForce RTX 4070\nTreiber 591.44  ·  " + days + " Tage alt  ·  Update empfohlen"), Txt(lp, "drvText"));
                Assert.Equal("https://www.nvidia.com/de-de/drivers/", DriverCheck.Url(Get<string>(lp, "drvVendor")));
                // UseMnemonic is off so an ampersand in a label shows as written.
                Assert.False(Text<Label>(f, "Treiber & Temperaturen").UseMnemonic);
                Assert.False(Text<Label>(f, "Keine Vorschläge & Tipps").UseMnemonic);
                // With the heat warning on, the thermal zone's CPU reaches the temperature history.
                CpuTemp.Wanted = true; CpuTemp.Start();
                try { Assert.True(Pump(() => Txt(lp, "tempText").Contains("CPU: 62 °C")), Txt(lp, "tempText")); }
                finally { CpuTemp.Wanted = false; }

                Toggle ads = Get<Toggle[]>(lp, "tweakToggles")[0];
                Assert.False(ads.On);
                Click(ads);
                // Switching the tweak on writes 0 and saves a backup line holding the old value 1.
                // Switching it off writes 1 back and removes the backup line.
                Assert.True(0.Equals(Registry.GetValue(key, "Enabled", null)) && Saved().Contains("Backup.debloat:Software\\Microsoft\\Windows\\CurrentVersion\\AdvertisingInfo|Enabled=1"));
                Click(ads);
                Assert.True(1.Equals(Registry.GetValue(key, "Enabled", null)) && !Saved().Contains("Backup.debloat"));

                string[] listed = null;
                // Handles the dialog that the next Press opens. The handler returns false until
                // the dialog is finished. The listed == null check ensures the selection and click
                // happen only once, on the first call after the remove button becomes enabled.
                Answer(d =>
                {
                    var apps = Find<CheckedListBox>(d);
                    Button go = Text<Button>(d, "Ausgewählte entfernen");
                    if (listed == null && go.Enabled)
                    {
                        listed = apps.Items.Cast<string>().ToArray();
                        apps.SetItemChecked(Array.IndexOf(listed, "Candy Crush"), true);
                        go.PerformClick();
                    }
                    if (listed == null || Find<Label>(d).Text != "Fertig ✓") return false;
                    d.Close();
                    return true;
                });
                Press(f, "Vorinstallierte Apps entfernen …");
                Assert.Equal(new[] { "Wetter", "Hilfe anfordern", "Candy Crush" }, listed);
                // The removal is logged as one PowerShell command, and the stub's app list file no
                // longer contains the package.
                Assert.Contains("powershell Get-AppxPackage -Name 'king.com.CandyCrushSaga' | Remove-AppxPackage -ErrorAction SilentlyContinue", LogSince(0));
                Assert.DoesNotContain("CandyCrush", File.ReadAllText(Environment.GetEnvironmentVariable("HOME") + "/.stub-appx"));
            });
        }

        [Fact]
        public void NetTabPingTestDnsBenchmarkAndSwitch()
        {
            // If port 443 is free, a listener is opened on it; if not, the run continues without
            // one. Only a listener started here is stopped at the end.
            var l = new TcpListener(IPAddress.Loopback, 443);
            try { l.Start(); } catch (SocketException) { l = null; }   // a parallel run listens there already
            // Starts the DNS script on port 53 and treats its first line of output as ready.
            Process dns = Python("dns.py", "53", p => p.StandardOutput.ReadLine() != null);
            try
            {
                With("light", f =>
                {
                    LightPage lp = Tab(f, 3);
                    Press(f, "Test starten");
                    Press(f, "DNS testen");
                    // Both tests run in the background. Each button changes its text to "Nochmal
                    // testen" once its test is done, so Pump waits for both.
                    Assert.True(Pump(() => Txt(lp, "pingBtn") == "Nochmal testen" && Txt(lp, "dnsBtn") == "Nochmal testen"));
                    Assert.All(Get<Label[]>(lp, "pingMs"), m => Assert.Matches(@"^\d+ ms$", m.Text));
                    Assert.Matches(@"^Am schnellsten: \w.* \(\d+ ms\)$", Txt(lp, "pingHint"));
                    Assert.Matches(@"^Am schnellsten: .+ \(\d+ ms\)$", Txt(lp, "dnsState"));
                    // Using the first server sets DNS to 127.0.0.1. The reset button then shows
                    // the address the system reports for automatic DNS.
                    Click(Get<Button[]>(lp, "dnsUse")[0]);
                    Assert.Equal("Fertig. Aktuell: 127.0.0.1", Txt(lp, "dnsState"));
                    Press(f, "Zurück auf automatisch");
                    Assert.Equal("Fertig. Aktuell: 192.168.178.1", Txt(lp, "dnsState"));
                });
            }
            finally { dns.Kill(); dns.WaitForExit(); if (l != null) l.Stop(); }
        }

        [Fact]
        public void AudioTabDeviceSwitchAndAppVolumeWithTheirHotkeys() => With("light", f =>
        {
            LightPage lp = Tab(f, 6);
            ComboBox a = Get<ComboBox>(lp, "devA"), b = Get<ComboBox>(lp, "devB");
            // Two devices are listed, with the first one preselected as A and the second as B.
            Assert.True(a.Items.Count == 2 && a.SelectedIndex == 0 && b.SelectedIndex == 1);
            long mark = LogMark();
            Press(f, "Jetzt wechseln");
            string first = Txt(lp, "audioState").Replace("Jetzt aktiv: ", "");
            Click(Get<Toggle>(lp, "audioToggle"));
            Assert.True(Saved().Contains("AudioHotkeyOn=1") && LogSince(mark).Contains("RegisterHotKey 17954 mods=0x4003 vk=0x41"));
            Hotkey(f, 17954);
            // After one switch by button and one by hotkey, the name in the status text and the
            // OSD name are the two devices in some order.
            Assert.Equal(new[] { a.Items[0].ToString(), a.Items[1].ToString() }.OrderBy(n => n), new[] { first, Osd() }.OrderBy(n => n));
            // Together the two switches log six SetDefaultEndpoint calls.
            Assert.Equal(6, LogSince(mark).Count(l => l.StartsWith("IPolicyConfig.SetDefaultEndpoint")));

            string me = Process.GetCurrentProcess().ProcessName;
            Get<ComboBox>(lp, "volApp").SelectedItem = me;
            Assert.Contains("VolApp=" + me, Saved());
            // Changing by 0 returns the current percentage. Adding 10 and capping at 100 gives the
            // expected value: from 95, v is 100, and the hotkey then shows 90.
            int v = Math.Min(100, AppVolume.Change(me, 0f) + 10);
            Press(f, "+ 10 %");
            Assert.Equal(me + "  " + v + " %", Txt(lp, "volState"));
            Click(Get<Toggle>(lp, "volToggle"));
            // The volume hotkey is registered as 17958, with different modifier flags from the
            // others.
            Assert.Contains("RegisterHotKey 17958 mods=0x3 vk=0x28", LogSince(mark));
            Hotkey(f, 17958);
            Assert.Equal(me + "  " + (v - 10) + " %", Osd());
        });

        [Fact]
        public void DesignTabShareCodeCloudSyncAndThemes()
        {
            // Starts its own server on a free port with a fresh data folder, the way StandIn does,
            // but waits up to 60 s for it to accept connections.
            string data = Path.Combine(Path.GetTempPath(), "j3-srv-" + Guid.NewGuid().ToString("N"));
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Process srv = Python("norneto_server.py", port + " \"" + data + "\"", p => Pump(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 60000));
            Environment.SetEnvironmentVariable("NORNETO_SERVER", "http://127.0.0.1:" + port);
            // A stored licence code is needed before the cloud buttons can reach the server.
            LicenseStore.Save("CODE-J3", "Max", "unsigned");
            try
            {
                With("light", f =>
                {
                    LightPage lp = Tab(f, 5);
                    f.Settings.Hue = 25;
                    Press(f, "Code erstellen + kopieren");
                    string code = Txt(lp, "shareOut");
                    // The share code shown matches LookData.ToCode of the current settings and is
                    // also on the clipboard.
                    Assert.True(code == LookData.ToCode(f.Settings) && code == Clipboard.GetText());
                    f.Settings.Hue = 0;
                    Get<TextBox>(lp, "shareIn").Text = "kaputt";
                    Press(f, "Laden");
                    Assert.Equal("Das ist kein gültiger Setup-Code.", Txt(lp, "shareState"));
                    Get<TextBox>(lp, "shareIn").Text = code;
                    Press(f, "Laden");
                    // Loading a valid code applies Hue 25 and saves it to the settings file.
                    Assert.True(Txt(lp, "shareState") == "Setup übernommen ✓" && f.Settings.Hue == 25 && Saved().Contains("Hue=25"));

                    Press(f, "Runterladen");
                    // The data folder is new, so the first download finds nothing stored.
                    Assert.Equal("In der Cloud ist noch nichts gespeichert.", Txt(lp, "cloudState"));
                    Press(f, "Hochladen");
                    Assert.StartsWith("Gespeichert ✓", Txt(lp, "cloudState"));
                    f.Settings.Hue = 0;
                    Press(f, "Runterladen");
                    Assert.True(Txt(lp, "cloudState") == "Einstellungen geladen ✓" && f.Settings.Hue == 25);

                    Color back = f.BackColor;
                    Click(Find<FancyButton>(f, b => b.Text == "Aurora"));
                    Assert.True(Theme.PresetName == "Aurora" && f.BackColor != back);
                    // The theme is saved asynchronously, so Pump waits until Theme=Aurora shows up
                    // in the saved settings.
                    Assert.True(Pump(() => Saved().Contains("Theme=Aurora")));
                });
            }
            finally
            {
                // Resets the theme to its defaults, stops the server, clears NORNETO_SERVER,
                // removes the licence and deletes the data folder.
                Theme.LoadFrom(new Settings());
                srv.Kill(); srv.WaitForExit();
                Environment.SetEnvironmentVariable("NORNETO_SERVER", null);
                LicenseStore.Remove();
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void FocusModeByCtrlAltF() => With("light", f =>
        {
            // Its switch sits on the desktop page's Light tab; the hotkey works without it.
            f.Settings.FocusHotkeyOn = true;
            long mark = LogMark();
            // NotifyHotkeyChanged registers the hotkeys from the current settings, so 17956 shows
            // up in the log.
            QuickMenu.NotifyHotkeyChanged();
            Assert.Contains("RegisterHotKey 17956 mods=0x4003 vk=0x46", LogSince(mark));
            Hotkey(f, 17956);
            Assert.True(FocusMode.Active && Osd() == "Fokus-Modus an");
            // A second press of the same hotkey switches focus mode off again.
            Hotkey(f, 17956);
            Assert.False(FocusMode.Active);
        });
    }
}
