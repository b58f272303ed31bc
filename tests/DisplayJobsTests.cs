using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;

namespace Norneto.Tests
{
    public class DisplayJobsTests : IDisposable
    {
        /// <summary>What the page tests of the Display and Crosshair pages share: a clean start, quitting, keys, timers.</summary>
        internal static class Kit
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto"); } }

            /// <summary>Before and after each test: no settings file, no crosshair image, no window in front, no licence.</summary>
            public static void Clean()
            {
                File.Delete(Path.Combine(Dir, "config.dat"));
                File.Delete(CrosshairRenderer.ImagePath);
                CrosshairRenderer.LoadImage();
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
                LicenseStore.Current = null;
            }

            public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }

            public static void Call(object o, string method, params object[] args)
            {
                o.GetType().GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(o, args);
                Application.DoEvents();
            }

            /// <summary>One tick of a timer of the object, as the message loop delivers it.</summary>
            public static void Tick(object o, string timer) { Call(Get<Timer>(o, timer), "OnTick", EventArgs.Empty); }

            public static void Mouse(Control c, string handler, MouseButtons b = MouseButtons.Left)
            {
                Call(c, handler, new MouseEventArgs(b, 1, c.Width / 2, c.Height / 2, 0));
            }

            /// <summary>The key as Windows delivers it: WM_HOTKEY with the id the window registered for it.</summary>
            public static void Hotkey(MainForm f, long mark, uint mods, Keys key)
            {
                string pat = string.Format("^RegisterHotKey (\\d+) mods=0x{0:x} vk=0x{1:x}$", mods, (int)key);
                int id = int.Parse(AppHarness.LogSince(mark).Select(l => Regex.Match(l, pat)).Last(m => m.Success).Groups[1].Value);
                var msg = Message.Create(f.Handle, 0x0312, (IntPtr)id, (IntPtr)(((int)key << 16) | (int)(mods & 0xF)));
                typeof(MainForm).GetMethod("WndProc", Any).Invoke(f, new object[] { msg });
                Application.DoEvents();
            }

            /// <summary>The slider row with this (German) title.</summary>
            public static SliderRow Row(Control root, string title)
            {
                return AppHarness.Find<SliderRow>(root, r => Get<string>(r, "title") == title);
            }

            /// <summary>Drags the row's slider to its right end (or its left end).</summary>
            public static void Slide(SliderRow row, bool right = true)
            {
                Control s = row.Controls[0];
                AppHarness.Click(s, new Point(right ? s.Width - 1 : 0, s.Height / 2));
            }

            /// <summary>
            /// Tray "Beenden": the full teardown. The window's own timers that the teardown leaves running
            /// (the one-shot claim check 4 s after start, the game watch) would tick into the next test on
            /// a disposed window, as a real run never does since its process ends: they are stopped too.
            /// </summary>
            public static void Quit(MainForm f)
            {
                var queues = (Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                    .GetField("MessageQueues", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                var own = Get<ArrayList>(queues[Thread.CurrentThread], "timer_list").Cast<Timer>().Where(t =>
                    Get<EventHandler>(t, "Tick").GetInvocationList().Any(d => d.Target == f || d.Target != null
                        && d.Target.GetType().GetFields(Any).Any(x => x.GetValue(d.Target) == f))).ToList();
                Get<NotifyIcon>(f, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Last().PerformClick();
                foreach (Timer t in own) t.Stop();
                Application.DoEvents();
            }

            public static string Config() { return File.ReadAllText(Path.Combine(Dir, "config.dat")); }

            public static int Count(Bitmap b, Rectangle r, Func<Color, bool> match)
            {
                int n = 0;
                for (int x = r.Left; x < r.Right; x++)
                    for (int y = r.Top; y < r.Bottom; y++)
                        if (match(b.GetPixel(x, y))) n++;
                return n;
            }

            public static bool Accent(Color c) { return c.ToArgb() == Theme.Accent.ToArgb(); }

            public static Bitmap Shot(Control c)
            {
                var b = new Bitmap(c.Width, c.Height);
                c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
                return b;
            }
        }

        const uint Ctrl = 2, Alt = 1, Shift = 4, NoRepeat = 0x4000;

        public DisplayJobsTests() { Kit.Clean(); }
        public void Dispose() { Kit.Clean(); }

        static Label Status(MainForm f) { return AppHarness.Find<Label>(f, l => l.Text.StartsWith("Preset: ")); }
        static string[] Since(long mark, string name) { return AppHarness.LogSince(mark).Where(l => l.StartsWith(name + " ")).ToArray(); }
        static readonly string Identity = "MagSetFullscreenColorEffect 1.0000 0.0000 0.0000 0.0000 0.0000 0.0000 1.0000";

        [Fact]
        public void ColoursSwitchByToggleAndHotkeyAndTheStatusLineShowsTheHardware()
        {
            long mark = AppHarness.LogMark();
            using (var f = AppHarness.Open())
            {
                AppHarness.Nav(f, "Display");
                Assert.Equal("Preset: Eigene  ·  Filter: bereit  ·  Vibrance: bereit  ·  Strg+Alt+F10", Status(f).Text);
                Assert.True(Kit.Row(f, "Vibrance (NVIDIA)").Enabled);
                var s = f.Settings;
                s.Saturation = 150;
                long m = AppHarness.LogMark();
                AppHarness.Click(AppHarness.Find<Toggle>(f, t => t.Visible));
                Assert.False(s.ColorsOn);
                Assert.StartsWith(Identity, Since(m, "MagSetFullscreenColorEffect").Last());
                Assert.Equal("NvAPI_SetDVCLevel 0 0", Since(m, "NvAPI_SetDVCLevel").Last());
                Assert.NotNull(AppHarness.Text<Label>(f, "●  Farben: AUS"));

                m = AppHarness.LogMark();
                Kit.Hotkey(f, mark, Ctrl | Alt | NoRepeat, Keys.F10);
                Assert.True(s.ColorsOn);
                Assert.True(AppHarness.Find<Toggle>(f, t => t.Visible).On);
                Assert.False(Since(m, "MagSetFullscreenColorEffect").Last().StartsWith(Identity));
                Assert.NotNull(AppHarness.Text<Label>(f, "●  Farben: AN"));
                Kit.Quit(f);
            }
        }

        [Fact]
        public void TheTwelveSlidersSetTheirValuesAndReachTheScreen()
        {
            using (var f = AppHarness.Open())
            {
                AppHarness.Nav(f, "Display");
                var s = f.Settings;
                Presets.ApplyTo("Neutral", s);
                var tabs = AppHarness.Find<Segmented>(f, g => g.Visible && g.Parent is Card);
                string[][] rows = {
                    new[] { "Farbton (Hue)", "Sättigung", "Vibrance (NVIDIA)", "Rot", "Grün", "Blau" },
                    new[] { "Helligkeit", "Kontrast", "Temperatur (kalt ↔ warm)" },
                    new[] { "Gamma (Mitteltöne)", "Schatten aufhellen", "Lichter dämpfen (weniger blenden)" } };
                long m = AppHarness.LogMark();
                for (int t = 0; t < 3; t++)
                {
                    AppHarness.Pick(tabs, t, 3);
                    foreach (string title in rows[t]) { Assert.True(Kit.Row(f, title).Visible, title); Kit.Slide(Kit.Row(f, title)); }
                }
                Assert.Equal(new double[] { 180, 300, 100, 200, 200, 200, 50, 150, 50, 200, 100, 100 },
                    new[] { s.Hue, s.Saturation, s.Vibrance, s.Red, s.Green, s.Blue, s.Brightness, s.Contrast, s.Temperature, s.Gamma, s.ShadowLift, s.HighlightCut });
                Assert.StartsWith("Preset: Eigene", Status(f).Text);
                Assert.Equal("NvAPI_SetDVCLevel 0 63", Since(m, "NvAPI_SetDVCLevel").Last());
                Assert.True(Since(m, "MagSetFullscreenColorEffect").Length >= 9 && Since(m, "SetDeviceGammaRamp").Length >= 12);
                // A double-click puts a slider back to its default.
                Kit.Mouse(Kit.Row(f, "Gamma (Mitteltöne)").Controls[0], "OnMouseDoubleClick");
                Assert.Equal(100, s.Gamma);
                Kit.Quit(f);
                Assert.Contains("Saturation=300", Kit.Config());
            }
        }

        [Fact]
        public void PresetsComeByButtonAndByCtrlAltF()
        {
            long mark = AppHarness.LogMark();
            using (var f = AppHarness.Open())
            {
                AppHarness.Nav(f, "Display");
                var s = f.Settings;
                AppHarness.Click(AppHarness.Find<Toggle>(f, t => t.Visible));   // Farben aus
                s.Red = 50;
                AppHarness.Click(AppHarness.Text<Button>(f, "Warm"));
                Assert.True(s.ColorsOn && AppHarness.Find<Toggle>(f, t => t.Visible).On);
                Assert.Equal(new double[] { 120, 65, 25, 100 }, new[] { s.Saturation, s.Vibrance, s.Temperature, s.Red });
                Assert.StartsWith("Preset: Warm  ·", Status(f).Text);

                long m = AppHarness.LogMark();
                Kit.Hotkey(f, mark, Ctrl | Alt | NoRepeat, Keys.F3);
                Assert.Equal(new double[] { 160, 80, 106, 0 }, new[] { s.Saturation, s.Vibrance, s.Contrast, s.Temperature });
                Assert.StartsWith("Preset: Pop  ·", Status(f).Text);
                Assert.Equal(80, Kit.Row(f, "Vibrance (NVIDIA)").Value);
                Assert.NotEmpty(Since(m, "MagSetFullscreenColorEffect"));
                Kit.Quit(f);
            }
        }

        [Fact]
        public void ColourSlotsSaveToTheFileAndLoadBack()
        {
            using (var f = AppHarness.Open())
            {
                AppHarness.Nav(f, "Display");
                var s = f.Settings;
                AppHarness.Click(AppHarness.Text<Button>(f, "Pop"));
                Button empty = AppHarness.Find<Button>(f, b => b.Text == "leer");
                AppHarness.Click(empty);                            // leerer Platz: nichts passiert
                Assert.StartsWith("Preset: Pop", Status(f).Text);

                AppHarness.Click(AppHarness.Text<Button>(f, "Aktuelles speichern …"));
                AppHarness.Click(AppHarness.Text<Button>(f, "→ Platz 2"));
                Assert.Contains("ColorSlot1=0;160;80;100;100;100;0;106;0;100;0;0", Kit.Config());
                Assert.Equal("Eigene 2", AppHarness.Find<Button>(f, b => b.Text.StartsWith("Eigene 2")).Text);

                AppHarness.Click(AppHarness.Text<Button>(f, "Neutral"));
                AppHarness.Click(AppHarness.Find<Toggle>(f, t => t.Visible));   // Farben aus
                AppHarness.Click(AppHarness.Text<Button>(f, "Eigene 2"));
                Assert.True(s.ColorsOn);
                Assert.Equal(new double[] { 160, 80, 106 }, new[] { s.Saturation, s.Vibrance, s.Contrast });
                Assert.Equal(160, Kit.Row(f, "Sättigung").Value);
                Assert.StartsWith("Preset: Eigene 2  ·", Status(f).Text);
                Kit.Quit(f);
            }
        }

        [Fact]
        public void HoldingTheCompareButtonShowsTheOriginalOnlyWhileColoursAreOn()
        {
            using (var f = AppHarness.Open())
            {
                AppHarness.Nav(f, "Display");
                AppHarness.Click(AppHarness.Text<Button>(f, "Pop"));
                Button hold = AppHarness.Text<Button>(f, "Gedrückt halten = Original");
                long m = AppHarness.LogMark();
                Kit.Mouse(hold, "OnMouseDown");
                Assert.StartsWith(Identity, Since(m, "MagSetFullscreenColorEffect").Last());
                Assert.Equal("NvAPI_SetDVCLevel 0 0", Since(m, "NvAPI_SetDVCLevel").Last());
                Assert.StartsWith("SetDeviceGammaRamp 0 257 514", Since(m, "SetDeviceGammaRamp").Last());
                m = AppHarness.LogMark();
                Kit.Mouse(hold, "OnMouseUp");
                Assert.False(Since(m, "MagSetFullscreenColorEffect").Last().StartsWith(Identity));
                Assert.NotEqual("NvAPI_SetDVCLevel 0 0", Since(m, "NvAPI_SetDVCLevel").Last());

                AppHarness.Click(AppHarness.Find<Toggle>(f, t => t.Visible));   // Farben aus
                m = AppHarness.LogMark();
                Kit.Mouse(hold, "OnMouseDown");
                Kit.Mouse(hold, "OnMouseUp");
                Assert.Empty(Since(m, "MagSetFullscreenColorEffect"));
                Kit.Quit(f);
            }
        }

        [Fact]
        public void StatsOverlayShowsTheChosenReadoutsInTheChosenCornerAndSize()
        {
            long mark = AppHarness.LogMark();
            using (var f = AppHarness.Open())
            {
                AppHarness.Nav(f, "Display");
                AppHarness.Pick(AppHarness.Find<Segmented>(f, g => g.Visible && !(g.Parent is Card)), 1, 4);
                var s = f.Settings;
                var overlay = Kit.Get<StatsOverlay>(f, "statsOverlay");
                Assert.StartsWith("Kleine Anzeige in der Bildschirmecke", AppHarness.Find<Label>(f, l => l.Text.StartsWith("Kleine Anzeige")).Text);
                AppHarness.Click(AppHarness.Find<Toggle>(f, t => t.Visible));
                Assert.True(s.MonitorOn && overlay.Visible);
                foreach (string box in new[] { "GPU-Temperatur", "GPU-Auslastung", "CPU-Auslastung", "Ping (Internet)" })
                    AppHarness.Click(AppHarness.Find<CheckBox>(f, c => c.Text == box));
                Assert.False(s.MonShowGpuTemp || s.MonShowGpuLoad || s.MonShowCpu || s.MonShowPing);
                Assert.True(s.MonShowRam && s.MonShowClock);
                Assert.Equal(new[] { "RAM", "" }, StatsView.Items(s, Kit.Get<SystemStats>(f, "stats")).Select(i => i[0]));

                var corner = AppHarness.Find<Segmented>(f, g => g.Visible && g.Parent is Card && g.Width > 400);
                var size = AppHarness.Find<Segmented>(f, g => g.Visible && g.Parent is Card && g.Width < 400);
                int small = overlay.Height;
                AppHarness.Pick(corner, 3, 4);
                AppHarness.Pick(size, 2, 3);
                Assert.Equal(3, s.MonitorCorner);
                Assert.Equal(2, s.MonitorSize);
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                Assert.Equal(wa.Right - 12, overlay.Right);
                Assert.Equal(wa.Bottom - 12, overlay.Bottom);
                Assert.True(overlay.Height > small);

                // Die Vorschau zeichnet die Leiste in dieselbe Ecke: unten rechts, oben links nichts.
                var preview = AppHarness.Find<StatsPreview>(f);
                using (Bitmap b = Kit.Shot(preview))
                {
                    int w = b.Width / 2, h = b.Height / 2, bg = Theme.Mix(Theme.Card, Theme.Back, 0.5).ToArgb();
                    Assert.True(Kit.Count(b, new Rectangle(w, h, w - 10, h - 10), c => c.ToArgb() != bg) > 100);
                    Assert.Equal(0, Kit.Count(b, new Rectangle(10, 10, w - 10, h - 10), c => c.ToArgb() != bg));
                }

                Kit.Hotkey(f, mark, Ctrl | Alt | Shift | NoRepeat, Keys.F12);
                Assert.False(s.MonitorOn || overlay.Visible);
                Assert.False(AppHarness.Find<Toggle>(f, t => t.Visible).On);
                Kit.Quit(f);
            }
        }

        [Fact]
        public void PlayTimeCardChartAndTopListShowTheGameInFront()
        {
            try
            {
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Zeitspiel");
                PlayTime.Tick(7 * 3600);    // schon gespielt, damit es die Liste anführt
                using (var f = AppHarness.Open())
                {
                    AppHarness.Nav(f, "Display");
                    Kit.Tick(f, "trackTimer");
                    AppHarness.Pick(AppHarness.Find<Segmented>(f, g => g.Visible && !(g.Parent is Card)), 2, 4);
                    Assert.Equal(PlayTime.Format(PlayTime.DaySeconds(DateTime.Today)), AppHarness.Find<Label>(f, l => l.Font.Size > 17 && l.Visible).Text);
                    Assert.NotNull(AppHarness.Text<Label>(f, "Diese Woche: " + PlayTime.Format(PlayTime.RangeSeconds(7))));
                    Assert.NotNull(AppHarness.Text<Label>(f, "Gerade: Zeitspiel"));
                    Assert.Equal("Zeitspiel", PlayTime.Top(7, 1)[0].Key);

                    // Heute ist der höchste Balken, in der Akzentfarbe ganz rechts; die Liste führt das Spiel mit vollem Balken.
                    using (Bitmap b = Kit.Shot(AppHarness.Find<WeekChart>(f)))
                    {
                        int slot = b.Width / 7;
                        Assert.True(Kit.Count(b, new Rectangle(6 * slot, 0, slot, b.Height), Kit.Accent) > b.Height);
                        Assert.Equal(0, Kit.Count(b, new Rectangle(0, 0, 6 * slot, b.Height), Kit.Accent));
                    }
                    using (Bitmap b = Kit.Shot(AppHarness.Find<TopList>(f)))
                        Assert.True(Kit.Count(b, new Rectangle(b.Width / 2, 0, b.Width / 4, b.Height / 5), Kit.Accent) > 0);

                    AppHarness.Click(AppHarness.Find<CheckBox>(f, c => c.Text.StartsWith("Zeit-Tracker an")));
                    Assert.Contains("TrackerOn=0", Kit.Config());
                    int before = PlayTime.DaySeconds(DateTime.Today);
                    Kit.Tick(f, "trackTimer");
                    Assert.Equal(before, PlayTime.DaySeconds(DateTime.Today));
                    Kit.Quit(f);
                }
            }
            finally { Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null); }
        }
    }
}
