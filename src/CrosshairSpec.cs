/*
 * Holds one crosshair's look as plain public fields and turns it into a single-line text code and
 * back. ToCode writes the fields in a fixed order with invariant culture. FromCode checks the
 * prefix, the field count and every number, then clamps each value into its range, so any code it
 * accepts gives a usable spec.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace Norneto
{
    // ============================================================
    // CrosshairSpec — ein Crosshair und sein Teil-Code (eine Zeile)
    // Format: N1;Stil;Farbe(X8);Länge;Dicke;Abstand;Deckkraft;Umriss-Dicke;VersatzX;VersatzY;Flags
    // Flags: Bit 0 = Umriss, Bit 1 = Mittelpunkt
    // ============================================================
    internal class CrosshairSpec
    {
        public int Style;
        /// <summary>
        /// Packed ARGB colour. The default is opaque green, which is the int 0xFF00FF00 and is
        /// written as FF00FF00.
        /// </summary>
        public int Argb = Color.FromArgb(0, 255, 0).ToArgb();
        public double Size = 6, Thickness = 2, Gap = 3, Opacity = 100, OutlineThickness = 1, OffsetX, OffsetY;
        public bool Outline, Dot;

        /// <summary>
        /// The result is always fully opaque, because the alpha in Argb is dropped and replaced by
        /// 255.
        /// </summary>
        public Color Tint { get { return Color.FromArgb(255, Color.FromArgb(Argb)); } }

        /// <summary>
        /// Every field is a value type, so this shallow copy shares nothing with the original.
        /// </summary>
        public CrosshairSpec Clone() { return (CrosshairSpec)MemberwiseClone(); }

        public string ToCode()
        {
            var c = CultureInfo.InvariantCulture;
            // The round-trip "R" format and invariant culture let FromCode parse each double back
            // unchanged. The default spec gives N1;0;FF00FF00;6;2;3;100;1;0;0;0.
            return string.Join(";", "N1", Style.ToString(c), Argb.ToString("X8"),
                Size.ToString("R", c), Thickness.ToString("R", c), Gap.ToString("R", c), Opacity.ToString("R", c),
                OutlineThickness.ToString("R", c), OffsetX.ToString("R", c), OffsetY.ToString("R", c),
                ((Outline ? 1 : 0) | (Dot ? 2 : 0)).ToString(c));
        }

        /// <summary>Null für alles, was kein gültiger Code ist; wirft nie.</summary>
        public static CrosshairSpec FromCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            string[] f = code.Trim().Split(';');
            // Fields after the eleventh are ignored, so a longer code still parses.
            if (f.Length < 11 || f[0] != "N1") return null;
            var c = CultureInfo.InvariantCulture;
            int style, argb, flags;
            var d = new double[7];
            // HexNumber reads all eight digits into an int, so FF00FF00 comes back as the same
            // negative value that ToCode wrote.
            if (!int.TryParse(f[1], NumberStyles.Integer, c, out style)
                || !int.TryParse(f[2], NumberStyles.HexNumber, c, out argb)
                || !int.TryParse(f[10], NumberStyles.Integer, c, out flags)) return null;
            for (int i = 0; i < 7; i++)
                if (!double.TryParse(f[3 + i], NumberStyles.Float, c, out d[i]) || double.IsNaN(d[i]) || double.IsInfinity(d[i])) return null;
            // Values out of range are clamped, not refused. A size of 100 becomes 60, an opacity
            // of 5 becomes 10 and a style of -3 becomes 0.
            return new CrosshairSpec {
                Style = Math.Max(0, Math.Min(16, style)), Argb = argb,
                Size = Clamp(d[0], 1, 60), Thickness = Clamp(d[1], 1, 10), Gap = Clamp(d[2], 0, 20),
                Opacity = Clamp(d[3], 10, 100), OutlineThickness = Clamp(d[4], 1, 4),
                OffsetX = Clamp(d[5], -200, 200), OffsetY = Clamp(d[6], -200, 200),
                Outline = (flags & 1) != 0, Dot = (flags & 2) != 0
            };
        }

        static double Clamp(double v, double lo, double hi) { return Math.Max(lo, Math.Min(hi, v)); }
    }
}
