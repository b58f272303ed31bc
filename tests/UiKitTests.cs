/*
 * Exercises the UI controls and the sound helper without showing a window. It calls the protected
 * mouse handlers through reflection and draws crosshairs into a bitmap. The toggle and slider
 * tests check which changes raise events: a click or drag raises one, a toggle set from code
 * raises none, and each slider value set from code raises one. The crosshair test saves a pixel
 * image first and deletes it afterwards. The sound test reads a private static field to see
 * whether a player was ever created.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Norneto.Tests
{
    public class UiKitTests
    {
        // Liefert Mausereignisse so an ein Steuerelement, wie WinForms sie nach dem Klick aufruft.
        static void Mouse(Control c, string handler, int x, int clicks = 1)
        {
            // The overload taking MouseEventArgs is picked. The call is virtual, so the override
            // in Toggle or Slider runs. y is half the control's height, so the point lies inside
            // it vertically.
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(MouseEventArgs) }, null)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, clicks, x, c.Height / 2, 0) });
        }

        [Fact]
        public void ToggleClickFlipsAndRaisesOnceButCodeSetsRaiseNothing()
        {
            var t = new Toggle();
            int raised = 0;
            bool seen = false;
            t.Toggled += (s, e) => { raised++; seen = t.On; };
            // Setting On from code raises nothing, in either direction.
            t.On = true;
            t.On = false;
            Assert.Equal(0, raised);

            Mouse(t, "OnMouseClick", 10);
            Assert.True(t.On);
            Assert.Equal(1, raised);
            Assert.True(seen);          // der Handler sieht schon den neuen Zustand

            // A disabled toggle ignores the click, so On and the count stay as they were.
            t.Enabled = false;
            Mouse(t, "OnMouseClick", 10);
            Assert.True(t.On);
            Assert.Equal(1, raised);
        }

        [Fact]
        public void SliderRowClampsDragsAndDoubleClickRestoresDefault()
        {
            var card = new Card { Bounds = new Rectangle(0, 0, 572, 230) };
            int changed = 0;
            // The test relies on 1 and 60 as the bounds and 6 as the value a double click
            // restores. Every change raised by the row increments changed.
            SliderRow row = UiKit.Row(card, new Rectangle(6, 38, 274, 42), "Länge", 1, 60, 6, UiKit.Px, () => changed++);

            row.Value = 500;
            Assert.Equal(60, row.Value);
            row.Value = -3;
            Assert.Equal(1, row.Value);
            row.Value = 7.5;            // Werte aus dem Code werden nur begrenzt, nicht gerastet
            Assert.Equal(7.5, row.Value);
            Assert.Equal(3, changed);

            Slider slider = row.Controls.OfType<Slider>().Single();
            // Pressing and releasing at the right edge drags the value to 60. Together the two
            // events raise exactly one change.
            Mouse(slider, "OnMouseDown", slider.Width - 1);
            Mouse(slider, "OnMouseUp", slider.Width - 1);
            Assert.Equal(60, row.Value);
            Assert.Equal(4, changed);

            // The double click lands at a third of the width, where a drag would give a value near
            // 20. The expected 6 shows the default is restored instead.
            Mouse(slider, "OnMouseDoubleClick", slider.Width / 3, 2);
            Assert.Equal(6, row.Value);
            Assert.Equal(5, changed);
        }

        [Fact]
        public void EveryCrosshairStyleDrawsItsColourCentredInsideItsExtent()
        {
            Color red = Color.FromArgb(255, 0, 0);
            Assert.True(CrosshairPixels.Save(CrosshairPixels.Default(), red));   // Stil 16 braucht ein Bild
            try
            {
                for (int style = 0; style < CrosshairRenderer.Names.Length; style++)
                    foreach (bool extras in new[] { false, true })
                    {
                        // Stil 16 mit der Länge, die der Pixel-Editor setzt (ein Bildpixel je Bildschirmpixel)
                        var spec = new CrosshairSpec { Style = style, Argb = red.ToArgb(), Size = style == 16 ? 7.5 : 6, Thickness = extras ? 3 : 2, Gap = 3,
                                                       Outline = extras, OutlineThickness = 2, Dot = extras };
                        // The bitmap is 161 pixels square, with the centre at 80,80, leaving 80
                        // pixels on each side of the drawing point.
                        using (var bmp = new Bitmap(161, 161, PixelFormat.Format32bppArgb))
                        {
                            using (Graphics g = Graphics.FromImage(bmp)) CrosshairRenderer.Draw(g, 80, 80, spec, 1f);
                            float ext = CrosshairRenderer.Extent(spec);
                            int coloured = 0, minX = 999, maxX = -1;
                            for (int y = 0; y < bmp.Height; y++)
                                for (int x = 0; x < bmp.Width; x++)
                                {
                                    Color c = bmp.GetPixel(x, y);
                                    // Alpha 0 means untouched background. Every other pixel,
                                    // including blended edges and the outline, must lie within
                                    // Extent of the centre on both axes.
                                    if (c.A == 0) continue;
                                    string at = "style " + style + " extras " + extras + " pixel " + x + "," + y + " extent " + ext;
                                    Assert.True(Math.Abs(x - 80) <= ext && Math.Abs(y - 80) <= ext, at);
                                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                                    // Only clearly red, nearly opaque pixels count as the spec's
                                    // colour, so an outline or blended edges alone do not pass.
                                    if (c.A > 200 && c.R > 200 && c.G < 60 && c.B < 60) coloured++;
                                }
                            Assert.True(coloured > 0, "style " + style + " draws no pixel of its colour");
                            // links und rechts gleich weit um die Mitte
                            Assert.True(Math.Abs((minX + maxX) / 2.0 - 80) <= 1, "style " + style + " not centred: " + minX + ".." + maxX);
                        }
                    }
            }
            finally
            {
                File.Delete(CrosshairRenderer.ImagePath);
                // Reloading after the delete keeps later drawing from using the saved image.
                CrosshairRenderer.LoadImage();
            }
        }

        [Fact]
        public void SfxStaysSilentUnlessArmedAndSwitchedOn()
        {
            // player is read and reset through reflection. The test expects it to stay null until
            // a sound is actually played.
            FieldInfo player = typeof(Sfx).GetField("player", BindingFlags.Static | BindingFlags.NonPublic);
            Action all = () => { Sfx.Click(); Sfx.Nav(); Sfx.Switch(); Sfx.Toggle(true); Sfx.Success(); Sfx.Error(); };
            try
            {
                player.SetValue(null, null);
                Sfx.Armed = false;
                // While unarmed, even an enabled configuration creates no player.
                Sfx.Configure(true, 50, 0);
                all();
                Assert.Null(player.GetValue(null));

                Sfx.Armed = true;
                // Armed but switched off also creates no player.
                Sfx.Configure(false, 50, 0);
                all();
                Assert.Null(player.GetValue(null));

                Sfx.Configure(true, 500, 9);   // begrenzt, ohne Tonausgabe kein Fehler
                Sfx.Click();
                // Only armed and switched on does a click create the player.
                Assert.NotNull(player.GetValue(null));
            }
            finally
            {
                // Leaves the helper unarmed, with player cleared, so other code starts silent.
                Sfx.Armed = false;
                Sfx.Configure(true, 50, 0);
                player.SetValue(null, null);
            }
        }
    }
}
