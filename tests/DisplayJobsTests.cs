/*
 * Tests the display page (colour filter, NVIDIA vibrance, gamma ramp, presets, colour slots,
 * compare button, stats overlay and play time) mostly by reading the app's log of Windows calls.
 * It also holds Kit, the reflection toolkit shared with the crosshair tests. Kit reaches private
 * fields, methods and timers by name, fires timers and mouse handlers directly, delivers hotkeys
 * as WM_HOTKEY messages and counts pixels of rendered controls. Each check takes a log mark, acts,
 * then reads only the lines written since that mark.
 */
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
        /// <summary>Shared by the Display and Crosshair job tests.</summary>
        internal static class Kit
        {
            /// <summary>
            /// Instance members, public and non-public, so private fields and protected handlers
            /// such as OnTick can be reached.
            /// </summary>
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            static string Dat { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norneto", "config.dat"); } }
            public static string Config() { return File.ReadAllText(Dat); }

            /// <summary>
            /// The window opened last, so Clean can quit it when a test failed before its own Quit;
            /// Quit sets it back to null.
            /// </summary>
            static MainForm last;

            public static MainForm Open(string nav) { last = AppHarness.Open(); AppHarness.Nav(last, nav); return last; }

            /// <summary>Before and after each test: a failed test's window quit; no settings, play time, image, game, licence.</summary>
            public static void Clean()
            {
                if (last != null) Quit(last);
                File.Delete(Dat);
                File.Delete(Path.Combine(Path.GetDirectoryName(Dat), "playtime.dat"));
                // Deleting the file and then loading leaves the play-time data empty in memory
                // too.
                PlayTime.Load();
                File.Delete(CrosshairRenderer.ImagePath);
                // Reloaded after the delete so no custom image from an earlier test is still held.
                CrosshairRenderer.LoadImage();
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", null);
                PlayTime.Tick(0);
                LicenseStore.Current = null;
            }

            /// <summary>
            /// GetField returns null for an unknown name, so a misspelt field ends in a
            /// NullReferenceException.
            /// </summary>
            public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, Any).GetValue(o); }

            public static void Call(object o, string method, params object[] args)
            { o.GetType().GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(o, args); Application.DoEvents(); }

            /// <summary>
            /// Raises the timer's tick at once instead of waiting for its interval.
            /// </summary>
            public static void Tick(object o, string timer) { Call(Get<Timer>(o, timer), "OnTick", EventArgs.Empty); }

            /// <summary>
            /// A single click at the control's centre, with the given button.
            /// </summary>
            public static void Mouse(Control c, string handler, MouseButtons b = MouseButtons.Left) { Call(c, handler, new MouseEventArgs(b, 1, c.Width / 2, c.Height / 2, 0)); }

            /// <summary>The key as Windows delivers it: WM_HOTKEY with the id the window registered for it.</summary>
            public static void Hotkey(MainForm f, long mark, uint mods, Keys key)
            {
                // Matches the registration line for this key: Ctrl|Alt|NoRepeat with F10 looks for
                // "mods=0x4003 vk=0x79".
                string pat = string.Format("^RegisterHotKey (\\d+) mods=0x{0:x} vk=0x{1:x}$", mods, (int)key);
                // The newest successful match counts, so a key registered again uses its latest
                // id; with no match, Last throws.
                int id = int.Parse(AppHarness.LogSince(mark).Select(l => Regex.Match(l, pat)).Last(m => m.Success).Groups[1].Value);
                // 0x0312 is WM_HOTKEY; lParam has the key in its high word and the modifiers in
                // its low word, with the no-repeat bit masked off: 0x4003 becomes 3.
                Call(f, "WndProc", Message.Create(f.Handle, 0x0312, (IntPtr)id, (IntPtr)(((int)key << 16) | (int)(mods & 0xF))));
            }

            /// <summary>
            /// Rows are matched by their private title field.
            /// </summary>
            public static SliderRow Row(Control root, string title) { return AppHarness.Find<SliderRow>(root, r => Get<string>(r, "title") == title); }

            /// <summary>
            /// A click at x = Width-1 sets the slider's maximum, at x = 0 its minimum.
            /// </summary>
            public static void Slide(SliderRow row, bool right = true) { Control s = row.Controls[0]; AppHarness.Click(s, new Point(right ? s.Width - 1 : 0, s.Height / 2)); }

            /// <summary>
            /// Tray "Beenden". The window's timers the teardown leaves running (the claim check 4 s after
            /// start, the game watch) would tick into the next test on a disposed window, which a real run's
            /// ending process never meets: they are stopped too.
            /// </summary>
            public static void Quit(MainForm f)
            {
                last = null;
                // Mono's X11 backend keeps a message queue per thread; its timer list is the only
                // place where the window's running timers can be found.
                var queues = (Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                    .GetField("MessageQueues", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                // Timers whose Tick handler targets the form itself, or an object holding the form
                // in one of its fields; they are collected before the quit so they can still be
                // found.
                var own = Get<ArrayList>(queues[Thread.CurrentThread], "timer_list").Cast<Timer>().Where(t =>
                    Get<EventHandler>(t, "Tick").GetInvocationList().Any(d => d.Target == f || d.Target != null
                        && d.Target.GetType().GetFields(Any).Any(x => x.GetValue(d.Target) == f))).ToList();
                // The last tray menu item quits; a window already disposed is skipped.
                if (!f.IsDisposed) Get<NotifyIcon>(f, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Last().PerformClick();
                foreach (Timer t in own) t.Stop();
                Application.DoEvents();
            }

            public static int Count(Control c, Rectangle r, Func<Color, bool> match)
            {
                // The whole control is rendered, and only pixels inside r are counted; r must lie
                // within the control, or GetPixel throws.
                using (var b = new Bitmap(c.Width, c.Height))
                {
                    c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
                    int n = 0;
                    for (int x = r.Left; x < r.Right; x++)
                        for (int y = r.Top; y < r.Bottom; y++)
                            if (match(b.GetPixel(x, y))) n++;
                    return n;
                }
            }

            /// <summary>
            /// Compared by ARGB, so a named and an unnamed colour of the same value match.
            /// </summary>
            public static bool Accent(Color c) { return c.ToArgb() == Theme.Accent.ToArgb(); }
            public static Toggle Switch(Control root) { return AppHarness.Find<Toggle>(root, t => t.Visible); }
        }

        const uint Ctrl = 2, Alt = 1, Shift = 4, NoRepeat = 0x4000;
        /// <summary>
        /// The log line for an identity colour matrix; tests check that the last filter line starts
        /// with it to see the screen is unfiltered.
        /// </summary>
        internal const string Identity = "MagSetFullscreenColorEffect 1.0000 0.0000 0.0000 0.0000 0.0000 0.0000 1.0000";

        public DisplayJobsTests() { Kit.Clean(); }
        public void Dispose() { Kit.Clean(); }

        static MainForm Open() { return Kit.Open("Display"); }
        static string Status(MainForm f) { return AppHarness.Find<Label>(f, l => l.Text.StartsWith("Preset: ")).Text; }
        static void Press(MainForm f, string button) { AppHarness.Click(AppHarness.Text<Button>(f, button)); }
        /// <summary>
        /// The segment row outside any Card switches the page's sections; the rows inside Cards are
        /// tabs within a section.
        /// </summary>
        static Segmented Section(MainForm f) { return AppHarness.Find<Segmented>(f, g => g.Visible && !(g.Parent is Card)); }
        /// <summary>
        /// The name must be followed by a space, so a call whose name only begins with it doesn't
        /// match.
        /// </summary>
        internal static string Last(long mark, string name) { return AppHarness.LogSince(mark).Last(l => l.StartsWith(name + " ")); }
        static int Count(long mark, string name) { return AppHarness.LogSince(mark).Count(l => l.StartsWith(name + " ")); }

        [Fact]
        public void ColoursSwitchByToggleAndHotkeyAndTheStatusLineShowsTheHardware()
        {
            long mark = AppHarness.LogMark();
            using (var f = Open())
            {
                Assert.Equal("Preset: Eigene  ·  Filter: bereit  ·  Vibrance: bereit  ·  Strg+Alt+F10", Status(f));
                Assert.True(Kit.Row(f, "Vibrance (NVIDIA)").Enabled);
                // Saturation 150 makes the colour settings non-neutral, so turning them back on
                // below must log a non-identity matrix.
                f.Settings.Saturation = 150;
                long m = AppHarness.LogMark();
                AppHarness.Click(Kit.Switch(f));
                Assert.False(f.Settings.ColorsOn);
                // Switching off writes the identity matrix and vibrance level 0.
                Assert.StartsWith(Identity, Last(m, "MagSetFullscreenColorEffect"));
                Assert.Equal("NvAPI_SetDVCLevel 0 0", Last(m, "NvAPI_SetDVCLevel"));
                AppHarness.Text<Label>(f, "●  Farben: AUS");

                m = AppHarness.LogMark();
                // Ctrl+Alt+F10 turns the colours back on and moves the switch with them.
                Kit.Hotkey(f, mark, Ctrl | Alt | NoRepeat, Keys.F10);
                Assert.True(f.Settings.ColorsOn && Kit.Switch(f).On);
                Assert.DoesNotContain(Identity, Last(m, "MagSetFullscreenColorEffect"));
                AppHarness.Text<Label>(f, "●  Farben: AN");
                Kit.Quit(f);
            }
        }

        [Fact]
        public void TheTwelveSlidersSetTheirValuesAndReachTheScreen()
        {
            using (var f = Open())
            {
                var s = f.Settings;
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
                // Every slider clicked at its right end; Vibrance 100 is logged below as DVC level
                // 63.
                Assert.Equal(new double[] { 180, 300, 100, 200, 200, 200, 50, 150, 50, 200, 100, 100 },
                    new[] { s.Hue, s.Saturation, s.Vibrance, s.Red, s.Green, s.Blue, s.Brightness, s.Contrast, s.Temperature, s.Gamma, s.ShadowLift, s.HighlightCut });
                Assert.StartsWith("Preset: Eigene  ·", Status(f));
                Assert.Equal("NvAPI_SetDVCLevel 0 63", Last(m, "NvAPI_SetDVCLevel"));
                // Each of the twelve changes reapplies both the colour matrix and the gamma ramp.
                Assert.True(Count(m, "MagSetFullscreenColorEffect") >= 12 && Count(m, "SetDeviceGammaRamp") >= 12);
                // A double-click on the slider resets gamma to its default of 100.
                Kit.Mouse(Kit.Row(f, "Gamma (Mitteltöne)").Controls[0], "OnMouseDoubleClick");   // Doppelklick: Standard
                Assert.Equal(100, s.Gamma);
                Kit.Quit(f);
                Assert.Contains("Saturation=300\r\n", Kit.Config());
            }
        }

        [Fact]
        public void PresetsComeByButtonAndByCtrlAltF()
        {
            long mark = AppHarness.LogMark();
            using (var f = Open())
            {
                var s = f.Settings;
                AppHarness.Click(Kit.Switch(f));    // Farben aus
                s.Red = 50;
                // Red is set outside the preset, and the last ramp is marked as refused; the
                // preset then overwrites every value, Red back to 100, and switches the colours
                // on.
                GammaRamp.LastOk = false;           // the last ramp was refused; the preset's is taken
                Press(f, "Warm");
                Assert.True(s.ColorsOn && Kit.Switch(f).On);
                Assert.Equal(new double[] { 120, 65, 25, 100 }, new[] { s.Saturation, s.Vibrance, s.Temperature, s.Red });
                Assert.Equal("Preset: Warm  ·  Filter: bereit  ·  Vibrance: bereit  ·  Strg+Alt+F10", Status(f));

                long m = AppHarness.LogMark();
                // Ctrl+Alt+F3 loads the Pop preset, which also moves the vibrance slider and logs
                // DVC level 38.
                Kit.Hotkey(f, mark, Ctrl | Alt | NoRepeat, Keys.F3);
                Assert.Equal(new double[] { 160, 80, 106, 0 }, new[] { s.Saturation, s.Vibrance, s.Contrast, s.Temperature });
                Assert.StartsWith("Preset: Pop  ·", Status(f));
                Assert.Equal(80, Kit.Row(f, "Vibrance (NVIDIA)").Value);
                Assert.Equal("NvAPI_SetDVCLevel 0 38", Last(m, "NvAPI_SetDVCLevel"));
                Kit.Quit(f);
            }
        }

        [Fact]
        public void ColourSlotsSaveToTheFileAndLoadBack()
        {
            using (var f = Open())
            {
                var s = f.Settings;
                Press(f, "Pop");
                // An empty slot button does nothing, so the status still names Pop.
                Press(f, "leer");                // leerer Platz: nichts passiert
                Assert.StartsWith("Preset: Pop  ·", Status(f));
                Press(f, "Aktuelles speichern …");
                Press(f, "→ Platz 2");
                // Place 2 is stored under the 0-based key ColorSlot1; the twelve values follow the
                // slider order above, with Pop's Saturation 160, Vibrance 80 and Contrast 106 in
                // second, third and eighth place.
                Assert.Contains("ColorSlot1=0;160;80;100;100;100;0;106;0;100;0;0\r\n", Kit.Config());

                Press(f, "Neutral");
                AppHarness.Click(Kit.Switch(f));    // Farben aus
                GammaRamp.LastOk = false;
                // Loading the slot switches the colours on, moves the sliders and names "Eigene 2"
                // in the status.
                Press(f, "Eigene 2");
                Assert.True(s.ColorsOn);
                Assert.Equal(new double[] { 160, 80, 106 }, new[] { s.Saturation, s.Vibrance, s.Contrast });
                Assert.Equal(160, Kit.Row(f, "Sättigung").Value);
                Assert.Equal("Preset: Eigene 2  ·  Filter: bereit  ·  Vibrance: bereit  ·  Strg+Alt+F10", Status(f));
                Kit.Quit(f);
            }
        }

        [Fact]
        public void HoldingTheCompareButtonShowsTheOriginalOnlyWhileColoursAreOn()
        {
            using (var f = Open())
            {
                Press(f, "Pop");
                var hold = AppHarness.Text<Button>(f, "Gedrückt halten = Original");
                long m = AppHarness.LogMark();
                // While the button is held, the screen gets the identity matrix, vibrance level 0
                // and a linear gamma ramp, each step 257 higher.
                Kit.Mouse(hold, "OnMouseDown");
                Assert.StartsWith(Identity, Last(m, "MagSetFullscreenColorEffect"));
                Assert.Equal("NvAPI_SetDVCLevel 0 0", Last(m, "NvAPI_SetDVCLevel"));
                Assert.StartsWith("SetDeviceGammaRamp 0 257 514 ", Last(m, "SetDeviceGammaRamp"));
                m = AppHarness.LogMark();
                // Letting go restores Pop's filter and its vibrance level 38.
                Kit.Mouse(hold, "OnMouseUp");
                Assert.DoesNotContain(Identity, Last(m, "MagSetFullscreenColorEffect"));
                Assert.Equal("NvAPI_SetDVCLevel 0 38", Last(m, "NvAPI_SetDVCLevel"));

                AppHarness.Click(Kit.Switch(f));    // Farben aus: nichts zu vergleichen
                m = AppHarness.LogMark();
                Kit.Mouse(hold, "OnMouseDown");
                Kit.Mouse(hold, "OnMouseUp");
                // With the colours off, holding and releasing the button writes no filter at all.
                Assert.Equal(0, Count(m, "MagSetFullscreenColorEffect"));
                Kit.Quit(f);
            }
        }

        [Fact]
        public void StatsOverlayShowsTheChosenReadoutsInTheChosenCornerAndSize()
        {
            long mark = AppHarness.LogMark();
            using (var f = Open())
            {
                var s = f.Settings;
                var overlay = Kit.Get<StatsOverlay>(f, "statsOverlay");
                // Second of the four sections: the stats overlay.
                AppHarness.Pick(Section(f), 1, 4);
                AppHarness.Click(Kit.Switch(f));
                Assert.True(s.MonitorOn && overlay.Visible);
                // Unticking these four leaves RAM and the clock; the clock's readout has an empty
                // first column.
                foreach (string box in new[] { "GPU-Temperatur", "GPU-Auslastung", "CPU-Auslastung", "Ping (Internet)" })
                    AppHarness.Click(AppHarness.Text<CheckBox>(f, box));
                Assert.False(s.MonShowGpuTemp || s.MonShowGpuLoad || s.MonShowCpu || s.MonShowPing);
                Assert.True(s.MonShowRam && s.MonShowClock);
                Assert.Equal(new[] { "RAM", "" }, StatsView.Items(s, Kit.Get<SystemStats>(f, "stats")).Select(i => i[0]));

                int small = overlay.Height;
                // The wide row sets the corner (3 of 4), the narrow one the size (2 of 3).
                AppHarness.Pick(AppHarness.Find<Segmented>(f, g => g.Visible && g.Parent is Card && g.Width > 400), 3, 4);
                AppHarness.Pick(AppHarness.Find<Segmented>(f, g => g.Visible && g.Parent is Card && g.Width < 400), 2, 3);
                Assert.Equal(3, s.MonitorCorner);
                Assert.Equal(2, s.MonitorSize);
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // Corner 3 puts the overlay's bottom-right edge 12 px inside the working area.
                Assert.Equal(new Point(wa.Right - 12, wa.Bottom - 12), new Point(overlay.Right, overlay.Bottom));
                Assert.True(overlay.Height > small);

                // Die Vorschau zeichnet die Leiste in dieselbe Ecke: unten rechts, oben links nichts.
                var pv = AppHarness.Find<StatsPreview>(f);
                // The preview background is an even mix of Card and Back; any other pixel counts
                // as drawn bar. The bottom-right quarter must hold more than 100 such pixels and
                // the top-left none, each area kept 10 px from the edges.
                int w = pv.Width / 2, h = pv.Height / 2, bg = Theme.Mix(Theme.Card, Theme.Back, 0.5).ToArgb();
                Assert.True(Kit.Count(pv, new Rectangle(w, h, w - 10, h - 10), c => c.ToArgb() != bg) > 100);
                Assert.Equal(0, Kit.Count(pv, new Rectangle(10, 10, w - 10, h - 10), c => c.ToArgb() != bg));

                // Ctrl+Alt+Shift+F12 turns the overlay off in the settings, the window and the
                // switch.
                Kit.Hotkey(f, mark, Ctrl | Alt | Shift | NoRepeat, Keys.F12);
                Assert.False(s.MonitorOn || overlay.Visible || Kit.Switch(f).On);
                Kit.Quit(f);
            }
        }

        [Fact]
        public void PlayTimeCardChartAndTopListShowTheGameInFront()
        {
            Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Zeitspiel");
            // Two hours are booked for the game in front before the window opens, so its bar is
            // the tallest.
            PlayTime.Tick(2 * 3600);    // schon gespielt: höchster Balken
            using (var f = Open())
            {
                // One tick of the tracker records the game in front.
                Kit.Tick(f, "trackTimer");
                AppHarness.Pick(Section(f), 2, 4);
                // The large label (font above 17) shows today's total.
                Assert.Equal(PlayTime.Format(PlayTime.DaySeconds(DateTime.Today)), AppHarness.Find<Label>(f, l => l.Font.Size > 17 && l.Visible).Text);
                AppHarness.Text<Label>(f, "Diese Woche: " + PlayTime.Format(PlayTime.RangeSeconds(7)));
                AppHarness.Text<Label>(f, "Gerade: Zeitspiel");
                // Heute rechts in Akzentfarbe, die Tage davor nicht; Platz 1 mit vollem Balken.
                var chart = AppHarness.Find<WeekChart>(f);
                // The week chart has seven equal slots; the last one is today.
                int slot = chart.Width / 7;
                Assert.True(Kit.Count(chart, new Rectangle(6 * slot, 0, slot, chart.Height), Kit.Accent) > chart.Height);
                Assert.Equal(0, Kit.Count(chart, new Rectangle(0, 0, 6 * slot, chart.Height), Kit.Accent));
                var top = AppHarness.Find<TopList>(f);
                // The first row of the top list has accent pixels in its bar area.
                Assert.True(Kit.Count(top, new Rectangle(top.Width / 2, 0, top.Width / 4, top.Height / 5), Kit.Accent) > 0);

                AppHarness.Click(AppHarness.Find<CheckBox>(f, c => c.Text.StartsWith("Zeit-Tracker an")));
                // Unticking the tracker is written to the config at once, before the window quits.
                Assert.Contains("TrackerOn=0", Kit.Config());
                int before = PlayTime.DaySeconds(DateTime.Today);
                // With the tracker off, a tick adds nothing to today's time.
                Kit.Tick(f, "trackTimer");
                Assert.Equal(before, PlayTime.DaySeconds(DateTime.Today));
                Kit.Quit(f);
            }
        }
    }
}
