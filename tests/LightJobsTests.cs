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
    // The Light tabs in the running window: locked without Light, their jobs with it.
    [Collection("System state")]
    public class LightJobsTests
    {
        // Host page and segment of each LightPage tab (4 is the desktop page's).
        static readonly string[] Hosts = { "Display|✦ Light", "Crosshair|✦ Light", "FPS Boost|✦ System", "FPS Boost|✦ Netz", null, "Design|✦ Light", "Einstellungen|✦ Audio" };

        static LightPage Tab(MainForm f, int id)
        {
            string[] h = Hosts[id].Split('|');
            Nav(f, h[0]);
            Segmented s = Seg(Get<Control[]>(f, "pages").First(p => p.Visible), h[1]);
            string[] o = Get<string[]>(s, "options");
            Pick(s, Array.IndexOf(o, h[1]), o.Length);
            return LightPage.Instance;
        }

        static List<Control> Set(LightPage lp, string set, int id) { return Get<Dictionary<int, List<Control>>>(lp, set)[id]; }

        static string Osd() { Form o = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "OsdWindow" && x.Visible); return o == null ? null : Get<string>(o, "text"); }

        [Fact]
        public void WithoutLightEveryTabShowsTheUpgradeCardAndNoLightHotkeyWorks()
        {
            With("lifetime", f =>
            {
                foreach (int id in new[] { 0, 1, 2, 3, 5, 6 })
                {
                    LightPage lp = Tab(f, id);
                    Assert.True(Set(lp, "locks", id).All(c => c.Visible) && Set(lp, "feat", id).All(c => !c.Visible));
                    Assert.True(Find<FancyButton>(f, b => b.Visible && b.Text == "Upgrade auf Light – 19,99 €").Parent.Visible);
                }
                Settings s = f.Settings;
                s.AudioHotkeyOn = s.HdrHotkeyOn = s.VolHotkeyOn = s.FocusHotkeyOn = true;
                long mark = LogMark();
                QuickMenu.NotifyHotkeyChanged();
                foreach (int id in new[] { 17954, 17955, 17956, 17957 }) Hotkey(f, id);
                Assert.DoesNotContain(LogSince(mark), l => l.StartsWith("RegisterHotKey 1795") && !l.Contains(" 17952 ") && !l.Contains(" 17953 ") || l.Contains("SetDefaultEndpoint") || l.Contains("ADVANCED_COLOR") || l.Contains("SetMasterVolume"));
                Assert.False(FocusMode.Active);
            });
        }

        [Fact]
        public void MonitorSlidersWriteDdcAndHdrSwitchesByButtonAndCtrlAltH()
        {
            With("light", f =>
            {
                LightPage lp = Tab(f, 0);
                Assert.True(Pump(() => Get<Label>(lp, "monState").Text.StartsWith("Ändert die Werte direkt im Monitor")));
                long mark = LogMark();
                Slider b = Find<Slider>(Get<SliderRow>(lp, "monB"));
                Click(b, new Point(b.Width - 1, b.Height / 2));
                Assert.True(Pump(() => LogSince(mark).Contains("SetVCPFeature 0x10 100")));

                bool? hdr = Hdr.State();
                Click(Text<Button>(f, "HDR umschalten"));
                Assert.Equal(!hdr, Hdr.State());
                Assert.Equal("HDR " + (hdr.Value ? "aus" : "an"), Get<Label>(lp, "hdrState").Text);
                Click(Get<Toggle>(lp, "hdrToggle"));
                Assert.True(f.Settings.HdrHotkeyOn);
                Assert.Contains("RegisterHotKey 17955 mods=0x4003 vk=0x48", LogSince(mark));
                Hotkey(f, 17955);
                Assert.Equal(hdr, Hdr.State());
                Assert.Equal("HDR " + (hdr.Value ? "an" : "aus"), Osd());
            });
        }

        [Fact]
        public void GameProfileIsSavedSwitchedInWhileTheGameRunsAndDeleted()
        {
            string name = "j3game" + Guid.NewGuid().ToString("N").Substring(0, 6), exe = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", exe);
            Process game = Process.Start(new ProcessStartInfo(exe, "30") { UseShellExecute = false });
            try
            {
                With("light", f =>
                {
                    LightPage lp = Tab(f, 0);
                    Timer track = Get<Timer>(f, "trackTimer");
                    Action tick = () => typeof(Timer).GetMethod("OnTick", Any).Invoke(track, new object[] { EventArgs.Empty });
                    f.Settings.Hue = 40;
                    // Mono reports no process with a main window, so the game is listed as Windows would list it.
                    ComboBox apps = Get<ComboBox>(lp, "profApp");
                    apps.SelectedIndex = apps.Items.Add(name);
                    Click(Text<Button>(f, "Speichern"));
                    Assert.Contains(name, Get<ListBox>(lp, "profList").Items.Cast<string>());
                    f.Settings.Hue = 0;
                    Toggle on = Get<Toggle>(lp, "profToggle");
                    Click(on);
                    Assert.Contains("ProfilesOn=0", Saved());
                    tick();
                    Assert.Equal(0, f.Settings.Hue);
                    Click(on);
                    tick();
                    Assert.Equal(40, f.Settings.Hue);
                    Assert.Equal(name, GameProfiles.ActiveExe);
                    game.Kill(); game.WaitForExit();
                    tick();
                    Assert.Equal(0, f.Settings.Hue);
                    Get<ListBox>(lp, "profList").SelectedItem = name;
                    Click(Text<Button>(f, "Profil löschen"));
                    Assert.DoesNotContain(name, GameProfiles.All.Keys);
                });
            }
            finally { if (!game.HasExited) game.Kill(); GameProfiles.Remove(name); File.Delete(exe); }
        }

        [Fact]
        public void PixelEditorRefusesAnEmptyGridAndUsesAPaintedOne()
        {
            try
            {
                With("light", f =>
                {
                    LightPage lp = Tab(f, 1);
                    Label state = Get<Label>(lp, "xState");
                    Click(Text<Button>(f, "Leeren"));
                    Click(Text<Button>(f, "Als Crosshair nutzen"));
                    Assert.Equal("Erst ein paar Pixel malen.", state.Text);
                    Control grid = Get<Control>(lp, "pixels");
                    Click(grid, new Point(grid.Width / 2, grid.Height / 2));
                    Click(Text<Button>(f, "Als Crosshair nutzen"));
                    Assert.Equal("Fertig – dein Crosshair ist aktiv.", state.Text);
                    using (var img = new Bitmap(CrosshairRenderer.ImagePath))
                        Assert.True(img.Width == 120 && img.GetPixel(60, 60).A > 0 && img.GetPixel(10, 10).A == 0);
                    Assert.True(f.Settings.CrosshairOn && f.Settings.Crosshair.Style == 16 && f.Settings.Crosshair.Size == 7.5);
                    Assert.NotNull(CrosshairRenderer.CustomImage);
                });
            }
            finally { File.Delete(CrosshairRenderer.ImagePath); CrosshairRenderer.LoadImage(); }
        }

        [Fact]
        public void ValorantCodeIsTakenOverAndABadOneRefused()
        {
            With("light", f =>
            {
                LightPage lp = Tab(f, 1);
                TextBox box = Get<TextBox>(lp, "valoBox");
                box.Text = "0;P;c;5;h;0;0l;4;0o;2;0a;1;1b;0";
                Click(Text<Button>(f, "Übernehmen"));
                CrosshairSpec c = f.Settings.Crosshair;
                Assert.True(f.Settings.CrosshairOn && c.Size == 4 && c.Gap == 2 && !c.Outline && c.Argb == Color.FromArgb(0, 255, 255).ToArgb());
                Assert.StartsWith("Übernommen", Get<Label>(lp, "valoState").Text);
                box.Text = "1;P;c;5";
                Click(Text<Button>(f, "Übernehmen"));
                Assert.Same(c, f.Settings.Crosshair);
                Assert.Equal("Das ist kein gültiger Valorant-Code.", Get<Label>(lp, "valoState").Text);
            });
        }

        [Fact]
        public void StandbyPurgeAndDriverCheckShowTheirResults()
        {
            With("light", f =>
            {
                LightPage lp = Tab(f, 2);
                Label ram = Get<Label>(lp, "ramState");
                Assert.Matches(@"^Frei: \d+[.,]\d GB$", ram.Text);
                Click(Text<Button>(f, "Standby-Speicher leeren"));
                Assert.Matches(@"^Fertig: \+\d+ MB frei$", ram.Text);
                // WMI has no stand-in under Mono: the check finds no graphics card.
                Assert.True(Pump(() => Get<Label>(lp, "drvText").Text == "Keine Grafikkarte gefunden."));
            });
        }

        [Fact]
        public void DebloatSwitchWritesTheValueKeepsTheOldOneAndPutsItBack()
        {
            const string key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";
            Registry.SetValue(key, "Enabled", 1, RegistryValueKind.DWord);
            With("light", f =>
            {
                LightPage lp = Tab(f, 2);
                Toggle ads = Get<Toggle[]>(lp, "tweakToggles")[0];
                Assert.False(ads.On);
                Click(ads);
                Assert.Equal(0, Registry.GetValue(key, "Enabled", null));
                Assert.Contains("Backup.debloat:Software\\Microsoft\\Windows\\CurrentVersion\\AdvertisingInfo|Enabled=1", Saved());
                Click(ads);
                Assert.Equal(1, Registry.GetValue(key, "Enabled", null));
                Assert.DoesNotContain("Backup.debloat", Saved());
            });
        }

        [Fact]
        public void AppRemoverListsKnownAppsAndRemovesTheTickedOne()
        {
            With("light", f =>
            {
                LightPage lp = Tab(f, 2);
                string[] listed = null;
                int step = 0;
                Answer(d =>
                {
                    var list = Find<CheckedListBox>(d);
                    Button go = Text<Button>(d, "Ausgewählte entfernen");
                    if (step == 0 && go.Enabled) { listed = list.Items.Cast<string>().ToArray(); list.SetItemChecked(Array.IndexOf(listed, "Candy Crush"), true); go.PerformClick(); step = 1; }
                    if (step == 1 && Find<Label>(d).Text == "Fertig ✓") { d.Close(); return true; }
                    return false;
                });
                Click(Text<Button>(f, "Vorinstallierte Apps entfernen …"));
                Assert.Equal(new[] { "Wetter", "Hilfe anfordern", "Candy Crush" }, listed);
                Assert.Contains("powershell Get-AppxPackage -Name 'king.com.CandyCrushSaga' | Remove-AppxPackage -ErrorAction SilentlyContinue", LogSince(0));
                Assert.DoesNotContain("king.com.CandyCrushSaga", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".stub-appx")));
            });
        }

        [Fact]
        public void PingTestShowsEveryRegionAndTheFastest()
        {
            var l = new TcpListener(IPAddress.Loopback, 443);
            try { l.Start(); } catch (SocketException) { l = null; }   // a parallel run listens there already
            try
            {
                With("light", f =>
                {
                    LightPage lp = Tab(f, 3);
                    Button go = Text<Button>(f, "Test starten");
                    Click(go);
                    Assert.True(Pump(() => go.Text == "Nochmal testen", 15000));
                    Assert.All(Get<Label[]>(lp, "pingMs"), m => Assert.Matches(@"^\d+ ms$", m.Text));
                    Assert.Matches(@"^Am schnellsten: \w.* \(\d+ ms\)$", Get<Label>(lp, "pingHint").Text);
                });
            }
            finally { if (l != null) l.Stop(); }
        }

        [Fact]
        public void DnsBenchmarkMeasuresAndTheFastestIsSetAndAutomaticComesBack()
        {
            Process dns = Python("dns.py", "53", p => p.StandardOutput.ReadLine() != null);
            try
            {
                With("light", f =>
                {
                    LightPage lp = Tab(f, 3);
                    Button go = Text<Button>(f, "DNS testen");
                    Click(go);
                    Assert.True(Pump(() => go.Text == "Nochmal testen", 15000));
                    Label state = Get<Label>(lp, "dnsState");
                    Assert.Matches(@"^Am schnellsten: .+ \(\d+ ms\)$", state.Text);
                    Click(Get<Button[]>(lp, "dnsUse")[0]);
                    Assert.Equal("Fertig. Aktuell: 127.0.0.1", state.Text);
                    Click(Text<Button>(f, "Zurück auf automatisch"));
                    Assert.Equal("Fertig. Aktuell: 192.168.178.1", state.Text);
                });
            }
            finally { dns.Kill(); dns.WaitForExit(); }
        }

        [Fact]
        public void AudioSwitchFlipsBetweenTheTwoDevicesByButtonAndCtrlAltA()
        {
            With("light", f =>
            {
                LightPage lp = Tab(f, 6);
                ComboBox a = Get<ComboBox>(lp, "devA"), b = Get<ComboBox>(lp, "devB");
                Assert.True(a.Items.Count == 2 && a.SelectedIndex == 0 && b.SelectedIndex == 1);
                long mark = LogMark();
                Click(Text<Button>(f, "Jetzt wechseln"));
                string first = Get<Label>(lp, "audioState").Text;
                Assert.Contains(first, new[] { "Jetzt aktiv: " + a.Items[0], "Jetzt aktiv: " + a.Items[1] });
                Click(Get<Toggle>(lp, "audioToggle"));
                Assert.Contains("AudioHotkeyOn=1", Saved());
                Assert.Contains("RegisterHotKey 17954 mods=0x4003 vk=0x41", LogSince(mark));
                Hotkey(f, 17954);
                Assert.Equal(a.Items.Cast<object>().Select(x => x.ToString()).Single(n => "Jetzt aktiv: " + n != first), Osd());
                Assert.Equal(2, LogSince(mark).Count(l => l.StartsWith("IPolicyConfig.SetDefaultEndpoint")) / 3);
            });
        }

        [Fact]
        public void AppVolumeStepsTheChosenAppByButtonAndCtrlAltArrows()
        {
            string me = Process.GetCurrentProcess().ProcessName;
            With("light", f =>
            {
                LightPage lp = Tab(f, 6);
                ComboBox apps = Get<ComboBox>(lp, "volApp");
                apps.SelectedItem = me;
                Assert.Contains("VolApp=" + me, Saved());
                int v = AppVolume.Change(me, 0f);
                Click(Text<Button>(f, "+ 10 %"));
                Assert.Equal(me + "  " + Math.Min(100, v + 10) + " %", Get<Label>(lp, "volState").Text);
                long mark = LogMark();
                Click(Get<Toggle>(lp, "volToggle"));
                Assert.Contains("RegisterHotKey 17958 mods=0x3 vk=0x28", LogSince(mark));
                Hotkey(f, 17958);
                Assert.Equal(me + "  " + (Math.Min(100, v + 10) - 10) + " %", Osd());
            });
        }

        [Fact]
        public void SetupCodeIsCopiedAndLoadedBackAndABadCodeRefused()
        {
            With("light", f =>
            {
                LightPage lp = Tab(f, 5);
                f.Settings.Hue = 25;
                Click(Text<Button>(f, "Code erstellen + kopieren"));
                string code = Get<TextBox>(lp, "shareOut").Text;
                Assert.Equal(LookData.ToCode(f.Settings), code);
                Assert.Equal(code, Clipboard.GetText());
                f.Settings.Hue = 0;
                TextBox input = Get<TextBox>(lp, "shareIn");
                Label state = Get<Label>(lp, "shareState");
                input.Text = "kaputt";
                Click(Text<Button>(f, "Laden"));
                Assert.Equal("Das ist kein gültiger Setup-Code.", state.Text);
                input.Text = code;
                Click(Text<Button>(f, "Laden"));
                Assert.Equal("Setup übernommen ✓", state.Text);
                Assert.Equal(25, f.Settings.Hue);
                Assert.Contains("Hue=25", Saved());
            });
        }

        [Fact]
        public void CloudSyncUploadsAndDownloadsTheSettingsOfTheCode()
        {
            string data = Path.Combine(Path.GetTempPath(), "j3-srv-" + Guid.NewGuid().ToString("N"));
            int port = FreePort();
            Process srv = Python("norneto_server.py", port + " \"" + data + "\"", p => Pump(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 20000));
            Environment.SetEnvironmentVariable("NORNETO_SERVER", "http://127.0.0.1:" + port);
            LicenseStore.Save("CODE-J3", "Max", "unsigned");
            try
            {
                With("light", f =>
                {
                    LightPage lp = Tab(f, 5);
                    Label state = Get<Label>(lp, "cloudState");
                    Click(Text<Button>(f, "Runterladen"));
                    Assert.Equal("In der Cloud ist noch nichts gespeichert.", state.Text);
                    f.Settings.Hue = 12;
                    Click(Text<Button>(f, "Hochladen"));
                    Assert.StartsWith("Gespeichert ✓", state.Text);
                    f.Settings.Hue = 0;
                    Click(Text<Button>(f, "Runterladen"));
                    Assert.Equal("Einstellungen geladen ✓", state.Text);
                    Assert.Equal(12, f.Settings.Hue);
                });
            }
            finally
            {
                srv.Kill(); srv.WaitForExit();
                Environment.SetEnvironmentVariable("NORNETO_SERVER", null);
                LicenseStore.Remove();
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void ExclusiveThemeIsAppliedLiveAndSaved()
        {
            try
            {
                With("light", f =>
                {
                    Tab(f, 5);
                    Color back = f.BackColor;
                    Click(Find<FancyButton>(f, b => b.Text == "Aurora"));
                    Assert.Equal("Aurora", Theme.PresetName);
                    Assert.NotEqual(back, f.BackColor);
                    Assert.True(Pump(() => Saved().Contains("Theme=Aurora")));
                });
            }
            finally { Theme.LoadFrom(new Settings()); }
        }

        [Fact]
        public void FocusModeGoesOnAndOffByCtrlAltF()
        {
            With("light", f =>
            {
                f.Settings.FocusHotkeyOn = true;
                long mark = LogMark();
                QuickMenu.NotifyHotkeyChanged();
                Assert.Contains("RegisterHotKey 17956 mods=0x4003 vk=0x46", LogSince(mark));
                Hotkey(f, 17956);
                Assert.True(FocusMode.Active);
                Assert.Equal("Fokus-Modus an", Osd());
                Hotkey(f, 17956);
                Assert.False(FocusMode.Active);
            });
        }
    }
}
