/*
 * Turns a Valorant-style share code into a CrosshairSpec, and paints a 15×15 on/off grid into a
 * PNG that the renderer loads as a custom crosshair. Parse splits the code at semicolons and
 * gathers key/value pairs. It then maps each setting through a lookup that falls back to a
 * default, and clamps the result. Save writes the picture to CrosshairRenderer.ImagePath and asks
 * CrosshairRenderer.LoadImage to reload it. Default supplies a plus-shaped starting grid for the
 * editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Security.Principal;
using System.Management;
using Microsoft.Win32;

namespace Norneto {
    // ====== VALORANT-CODE IMPORT ======
    // Erkennt, dass der Code für Valorant ist (0;P;…), und übernimmt dessen Keys.
    internal static class ValorantCode {
        /// <summary>
        /// Palette indexed by the "c" key: indices 0 to 7 pick an entry, index 8 means a custom hex
        /// colour in "u", and any other index falls back to white.
        /// </summary>
        static readonly Color[] Colors = {
            Color.White, Color.FromArgb(0,255,0), Color.FromArgb(127,255,0), Color.FromArgb(223,255,0),
            Color.FromArgb(255,255,0), Color.FromArgb(0,255,255), Color.FromArgb(255,0,255), Color.FromArgb(255,0,0) };

        /// <summary>
        /// Returns null when the first field is not "0", when there are fewer than two fields, or
        /// when anything throws while mapping.
        /// </summary>
        public static CrosshairSpec Parse(string code) {
            try {
                code = (code ?? "").Trim();
                string[] s = code.Split(';');
                if (s.Length < 2 || s[0] != "0") return null;
                // Keys aus dem P-Block überschreiben frühere; beim nächsten Block (A/S) ist Schluss
                var vals = new Dictionary<string, string>();
                bool inProfile = false;
                // Fields alternate key and value, and the trailing i++ skips the value. Before "P"
                // the first occurrence of a key wins; inside "P" later ones overwrite. An "A" or
                // "S" after "P" ends the scan, and a key with no value after it stops it.
                for (int i = 1; i < s.Length; i++) {
                    string k = s[i];
                    if (k == "P") { inProfile = true; continue; }
                    if (k == "A" || k == "S") { if (inProfile) break; else continue; }
                    if (i + 1 >= s.Length) break;
                    if (inProfile || !vals.ContainsKey(k)) vals[k] = s[i + 1];
                    i++;
                }
                var inv = CultureInfo.InvariantCulture;
                // Looks a key up and parses it with the invariant culture, so "0.5" works on any
                // locale; a missing or non-numeric value yields the given default.
                Func<string, double, double> gd = (k, def) => { string v; double x;
                    return (vals.TryGetValue(k, out v) && double.TryParse(v, NumberStyles.Float, inv, out x)) ? x : def; };

                var c = new CrosshairSpec();
                // The cast truncates, so "2.9" selects index 2.
                int ci = (int)gd("c", 0);
                Color col = (ci >= 0 && ci < Colors.Length) ? Colors[ci] : Color.White;
                string hex;
                // Only the first six characters are read as RRGGBB; a non-hex digit throws, and
                // the outer catch then makes the whole parse return null.
                if (ci == 8 && vals.TryGetValue("u", out hex) && hex.Length >= 6)   // eigene Farbe (Fallback Weiß)
                    col = Color.FromArgb(int.Parse(hex.Substring(0,2), NumberStyles.HexNumber),
                                         int.Parse(hex.Substring(2,2), NumberStyles.HexNumber),
                                         int.Parse(hex.Substring(4,2), NumberStyles.HexNumber));
                // The three-argument FromArgb gives full alpha (255), so transparency comes only
                // from Opacity.
                c.Argb = col.ToArgb();
                c.Outline = gd("h", 1) != 0;
                c.OutlineThickness = Math.Max(1, gd("t", 1));
                c.Dot = gd("d", 0) != 0;
                bool classic = gd("0b", 1) != 0;
                c.Size = Math.Max(1, gd("0l", 6));
                c.Thickness = Math.Max(1, gd("0t", 2));
                c.Gap = Math.Max(0, gd("0o", 3));
                // "0a" is a 0–1 fraction turned into a percentage and clamped to 10–100; for
                // example 0.8 gives 80, and 0.05 gives 10.
                c.Opacity = Math.Max(10, Math.Min(100, gd("0a", 0.8) * 100));
                c.Style = classic ? 0 : 2;
                // When "0b" is 0 the spec becomes style 2, a plain dot sized by "z", with
                // thickness equal to the size.
                if (!classic) { c.Dot = true; c.Size = Math.Max(1, gd("z", 2)); c.Thickness = c.Size; } // Punkt
                return c;
            } catch { return null; }
        }
    }


    // ====== EIGENES CROSSHAIR-BILD ======
    internal static class CrosshairPixels {
        public const int Grid = 15;

        // malt das Raster als transparentes PNG und lädt es als eigenes Crosshair-Bild
        public static bool Save(bool[,] px, Color color) {
            try {
                // 120 pixels is 15 cells of 8 pixels each, matching the x * 8 and y * 8 cell
                // offsets below.
                using (var bmp = new Bitmap(120, 120, PixelFormat.Format32bppArgb)) {
                    using (var g = Graphics.FromImage(bmp)) {
                        g.Clear(Color.Transparent);
                        using (var br = new SolidBrush(color)) {
                            for (int x = 0; x < Grid; x++)
                                for (int y = 0; y < Grid; y++)
                                    if (px[x, y]) g.FillRectangle(br, x * 8, y * 8, 8, 8);
                        }
                    }
                    // Creates the folder before writing; Bitmap.Save replaces an existing file of
                    // the same name.
                    Directory.CreateDirectory(Path.GetDirectoryName(CrosshairRenderer.ImagePath));
                    bmp.Save(CrosshairRenderer.ImagePath, ImageFormat.Png);
                }
                CrosshairRenderer.LoadImage();
                // Success means the renderer actually loaded the image, not merely that the file
                // was written.
                return CrosshairRenderer.CustomImage != null;
            } catch { return false; }
        }

        /// <summary>
        /// With Grid 15, m is 7 and i runs from 2 to 5, so each arm covers cells 2–5 and 9–12.
        /// Cells 6 and 8 stay empty as a gap around the centre dot at (7,7).
        /// </summary>
        public static bool[,] Default() {
            var px = new bool[Grid, Grid];
            int m = Grid / 2;
            for (int i = 2; i < m - 1; i++) { px[i, m] = px[Grid - 1 - i, m] = px[m, i] = px[m, Grid - 1 - i] = true; }
            px[m, m] = true;
            return px;
        }
    }
}
