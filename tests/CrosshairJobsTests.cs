/*
 * Drives the crosshair page of the main window end to end: each test opens the window on that
 * page, clicks its controls, fires its timers or sends a hotkey, then checks the settings, the
 * overlay window and the config file written on quit. Kit, shared with the display tests, quits
 * any leftover window and clears config, image, licence and foreground title before and after
 * every test, so each one starts from defaults. Feedback messages are caught through a TextChanged
 * hook as they appear, since the label empties itself soon after.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Kit = Norneto.Tests.DisplayJobsTests.Kit;

namespace Norneto.Tests
{
    public class CrosshairJobsTests : IDisposable
    {
        /// <summary>
        /// RegisterHotKey modifier values: MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_NOREPEAT;
        /// Kit.Hotkey uses them both to find the logged registration and to build the WM_HOTKEY
        /// message.
        /// </summary>
        const uint Ctrl = 2, Alt = 1, Shift = 4, NoRepeat = 0x4000;

        /// <summary>
        /// Clean runs before and after each test, so a test that fails before its own Quit still
        /// has its window closed before the next test starts.
        /// </summary>
        public CrosshairJobsTests() { Kit.Clean(); }
        public void Dispose() { Kit.Clean(); }

        /// <summary>
        /// Every non-empty feedback text in the order shown; Feedback reads the newest one and
        /// empties the list.
        /// </summary>
        readonly List<string> said = new List<string>();

        /// <summary>The page; what its feedback says is kept (it clears itself after 2 s).</summary>
        CrosshairPage Page(MainForm f)
        {
            var p = Kit.Get<CrosshairPage>(f, "crosshairPage");
            Label l = Kit.Get<Label>(p, "feedback");
            // Empty texts are skipped because the label clears itself, which would otherwise hide
            // the message just shown.
            l.TextChanged += delegate { if (l.Text != "") said.Add(l.Text); };
            return p;
        }

        /// <summary>
        /// Returns null when nothing was shown since the last call; clearing the list means each
        /// assert sees only messages from its own step.
        /// </summary>
        string Feedback() { string s = said.LastOrDefault(); said.Clear(); return s; }
        static CrosshairOverlay Overlay(MainForm f) { return Kit.Get<CrosshairOverlay>(f, "overlay"); }
        /// <summary>
        /// Screen centre from position plus half size, with integer division: Left 100 and Width 61
        /// give X 130.
        /// </summary>
        static Point Centre(Form o) { return new Point(o.Left + o.Width / 2, o.Top + o.Height / 2); }

        [Fact]
        public void CrosshairSwitchesAndShowsOnlyInTheGamePickedFromTheWindowInFront()
        {
            // The mark is taken before the window opens because the hotkeys are registered while
            // it opens, and Kit.Hotkey reads the registered id from the log written after this
            // mark.
            long mark = AppHarness.LogMark();
            using (var f = Kit.Open("Crosshair"))
            {
                var p = Page(f);
                var s = f.Settings;
                AppHarness.Click(Kit.Switch(p));
                Assert.True(s.CrosshairOn && Overlay(f).Visible);
                AppHarness.Text<Label>(f, "●  Crosshair: AN");

                // Ohne gewähltes Spiel startet der Haken die Wahl; vorne ist nur der Desktop: kein Spiel.
                var only = AppHarness.Text<CheckBox>(p, "Nur im Spiel zeigen");
                var label = Kit.Get<Label>(p, "gameLabel");
                AppHarness.Click(only);
                Assert.StartsWith("Klick ins Spiel … ", label.Text);
                // No foreground title is set yet, so five pick-timer ticks end the pick without a
                // game: the box is unticked again and no game is stored.
                for (int i = 0; i < 5; i++) Kit.Tick(p, "pickTimer");
                Assert.Equal("Kein Spiel erkannt", Feedback());
                Assert.False(s.CrosshairGameOnly || only.Checked);
                Assert.Equal("kein Spiel gewählt", label.Text);

                // The pick reads this variable as the title of the window in front, so the next
                // pick remembers "Testspiel".
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Testspiel");
                AppHarness.Click(AppHarness.Text<Button>(p, "Spiel wählen …"));
                for (int i = 0; i < 5; i++) Kit.Tick(p, "pickTimer");
                Assert.Equal("Testspiel", s.CrosshairGameTitle);
                Assert.True(s.CrosshairGameOnly && only.Checked);
                Assert.Equal("Testspiel", label.Text);
                Assert.Equal("Spiel gemerkt!", Feedback());
                AppHarness.Text<Label>(f, "●  Crosshair: im Spiel");

                // The game watch compares the title in front with the saved one: "Browser" hides
                // the overlay, while "Testspiel – Level 2", which only begins with the saved
                // title, still shows it.
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Browser");
                Kit.Tick(f, "gameWatch");
                Assert.False(Overlay(f).Visible);
                Environment.SetEnvironmentVariable("WIN32_STUB_FOREGROUND", "Testspiel – Level 2");
                Kit.Tick(f, "gameWatch");
                Assert.True(Overlay(f).Visible);

                // Ctrl+Alt+Shift+F11 turns the crosshair off in the settings, the overlay and the
                // page switch together.
                Kit.Hotkey(f, mark, Ctrl | Alt | Shift | NoRepeat, Keys.F11);
                Assert.False(s.CrosshairOn || Overlay(f).Visible || Kit.Switch(p).On);
                Kit.Quit(f);
                // Both lines must follow each other in the config, which also checks the order in
                // which the keys are written.
                Assert.Contains("CrosshairGameOnly=1\r\nCrosshairGameTitle=Testspiel\r\n", Kit.Config());
            }
        }

        [Fact]
        public void StyleColourAndShapeChangeTheCrosshairOnScreen()
        {
            using (var f = Kit.Open("Crosshair"))
            {
                var p = Page(f);
                var s = f.Settings;
                Tile[] designs = Kit.Get<Tile[]>(p, "designs");
                // Picking a design tile also switches the crosshair on and moves the selection
                // away from tile 0.
                AppHarness.Click(designs[5]);
                Assert.True(s.CrosshairOn && Overlay(f).Visible && designs[5].Selected && !designs[0].Selected);
                Assert.Equal(5, s.Crosshair.Style);
                // The red swatch is found by its ARGB value, since its position in the row isn't
                // fixed here.
                var red = AppHarness.Find<Swatch>(p, w => w.Value.ToArgb() == Color.FromArgb(255, 40, 40).ToArgb());
                AppHarness.Click(red);
                Assert.True(red.Selected && red.Value.ToArgb() == s.Crosshair.Argb);
                // Count renders the overlay to a bitmap; more than 10 red pixels show the chosen
                // colour reaches what is drawn.
                Assert.True(Kit.Count(Overlay(f), Overlay(f).ClientRectangle, x => x.ToArgb() == red.Value.ToArgb()) > 10);

                // Width and centre are noted before the sliders move, so growth and the offset
                // shift can be measured against them.
                int small = Overlay(f).Width;
                Point centre = Centre(Overlay(f));
                // Slide clicks the right end of each slider, setting its maximum; Deckkraft and
                // Versatz Y below are set to their minimum by clicking the left end.
                foreach (string row in new[] { "Länge", "Dicke", "Abstand", "Umriss-Dicke", "Versatz X" }) Kit.Slide(Kit.Row(p, row));
                Kit.Slide(Kit.Row(p, "Deckkraft"), false);
                Kit.Slide(Kit.Row(p, "Versatz Y"), false);
                AppHarness.Click(AppHarness.Text<CheckBox>(p, "Umriss"));
                AppHarness.Click(AppHarness.Text<CheckBox>(p, "Mittelpunkt"));
                // Second of the three segments on the card; after quitting, the config holds
                // CrosshairAnim=1.
                AppHarness.Pick(AppHarness.Find<Segmented>(p, g => g.Visible && g.Parent is Card), 1, 3);   // Puls
                var c = s.Crosshair;
                // Maxima for size 60, thickness 10, gap 20, outline thickness 4 and offset X 200;
                // minima for opacity 10 and offset Y -200.
                Assert.Equal(new double[] { 60, 10, 20, 10, 4, 200, -200 }, new[] { c.Size, c.Thickness, c.Gap, c.Opacity, c.OutlineThickness, c.OffsetX, c.OffsetY });
                Assert.True(c.Outline && c.Dot);
                // The page preview and the settings agree, compared through their share codes.
                Assert.Equal(c.ToCode(), AppHarness.Find<CrosshairPreview>(p).Spec.ToCode());
                Assert.True(Overlay(f).Width > small);
                // The overlay centre moves by exactly the offsets: +200 on X, and -200 on Y, which
                // moves it up.
                Assert.Equal(new Point(centre.X + 200, centre.Y - 200), Centre(Overlay(f)));
                Kit.Quit(f);
                Assert.Contains("CrosshairAnim=1\r\nCrosshairOn=1\r\nCrosshair=" + c.ToCode() + "\r\n", Kit.Config());
            }
        }

        [Fact]
        public void AnImageFileBecomesTheCrosshair()
        {
            // A 15×15 PNG with one red pixel at its centre, 7,7.
            string png = Path.Combine(Path.GetTempPath(), "norneto-cross.png");
            using (var bmp = new Bitmap(15, 15))
            {
                bmp.SetPixel(7, 7, Color.Red);
                bmp.Save(png);
            }
            using (var f = Kit.Open("Crosshair"))
            {
                var p = Page(f);
                // Mono's file dialog can't be answered reliably from a test: what its OK leads to (PickImage:
                // SetImage with the chosen file) comes first, then the tile, which takes an image at hand.
                Assert.True(CrosshairRenderer.SetImage(png));
                AppHarness.Click(Kit.Get<Tile[]>(p, "designs")[16]);
                Assert.Equal(16, f.Settings.Crosshair.Style);
                // The renderer keeps its own copy at ImagePath, so the temp file can be deleted at
                // the end without losing the crosshair.
                Assert.True(File.Exists(CrosshairRenderer.ImagePath) && Overlay(f).Visible);
                // The stored image is larger than its 15 px source, and its pixel 60,60 still
                // falls inside the one red source pixel.
                using (var img = new Bitmap(CrosshairRenderer.CustomImage))
                    Assert.Equal(Color.Red.ToArgb(), img.GetPixel(60, 60).ToArgb());
                Kit.Quit(f);
            }
            File.Delete(png);
        }

        [Fact]
        public void EightSlotsSaveLoadDeleteAndFillRoundRobin()
        {
            using (var f = Kit.Open("Crosshair"))
            {
                var p = Page(f);
                var s = f.Settings;
                Tile[] designs = Kit.Get<Tile[]>(p, "designs"), slots = Kit.Get<Tile[]>(p, "slots");
                var save = AppHarness.Text<Button>(p, "Speichern");
                AppHarness.Click(designs[3]);
                string first = s.Crosshair.ToCode();
                // With all slots empty, the first save goes to slot 0.
                AppHarness.Click(save);
                Assert.Equal(first, s.Slots[0]);
                Assert.Equal(first, slots[0].Spec.ToCode());
                Assert.Equal("Gespeichert!", Feedback());

                AppHarness.Click(designs[7]);
                AppHarness.Click(save);
                // The switch is turned off first to show that loading a slot switches the
                // crosshair back on.
                AppHarness.Click(Kit.Switch(p));     // aus
                AppHarness.Click(slots[0]);
                Assert.Equal(first, s.Crosshair.ToCode());
                Assert.True(s.CrosshairOn && Overlay(f).Visible && designs[3].Selected);

                // A right-button mouse-up on a slot deletes it.
                Kit.Mouse(slots[1], "OnMouseUp", MouseButtons.Right);
                Assert.True(s.Slots[1] == null && slots[1].Spec == null);
                Assert.Equal("Gelöscht", Feedback());
                AppHarness.Click(slots[1]);      // leer: nichts
                Assert.Equal(first, s.Crosshair.ToCode());

                // Voll: reihum, vom ersten Platz an.
                foreach (int style in new[] { 1, 2, 3, 4, 5, 6, 7, 15, 14 }) { AppHarness.Click(designs[style]); AppHarness.Click(save); }
                // After the deletion, slots 1–7 are empty, so the saves of styles 1 to 7 fill them
                // in order; the slots are then full, and 15 and 14 overwrite slots 0 and 1,
                // leaving 15, 14, 2, 3 in the first four.
                Assert.Equal(new[] { 15, 14, 2, 3 }, s.Slots.Take(4).Select(c => CrosshairSpec.FromCode(c).Style));
                Kit.Quit(f);
                // The key uses the slot's 0-based index, so Slot1 holds s.Slots[1].
                Assert.Contains("Slot1=" + s.Slots[1] + "\r\n", Kit.Config());
            }
        }

        [Fact]
        public void ShareCodeCopiesAndPastesAndRefusesABadCode()
        {
            using (var f = Kit.Open("Crosshair"))
            {
                var p = Page(f);
                var s = f.Settings;
                AppHarness.Click(Kit.Get<Tile[]>(p, "designs")[9]);
                // Copying puts the current share code on the clipboard.
                AppHarness.Click(AppHarness.Text<Button>(p, "Code kopieren"));
                string code = s.Crosshair.ToCode();
                Assert.Equal(code, Clipboard.GetText());
                Assert.Equal("Kopiert!", Feedback());

                AppHarness.Click(Kit.Get<Tile[]>(p, "designs")[2]);
                // The crosshair is set to another design and switched off, so the paste has to
                // both restore design 9 and switch the crosshair on.
                AppHarness.Click(Kit.Switch(p));     // aus
                AppHarness.Click(AppHarness.Text<Button>(p, "Code einfügen"));
                Assert.Equal(code, s.Crosshair.ToCode());
                Assert.True(s.CrosshairOn && Overlay(f).Visible);
                Assert.Equal("Geladen!", Feedback());

                // A code that doesn't parse is refused with "Kein Code", and the crosshair stays
                // as it was.
                Clipboard.SetText("N1;9;kaputt");
                AppHarness.Click(AppHarness.Text<Button>(p, "Code einfügen"));
                Assert.Equal("Kein Code", Feedback());
                Assert.Equal(code, s.Crosshair.ToCode());
                Kit.Quit(f);
            }
        }
    }
}
