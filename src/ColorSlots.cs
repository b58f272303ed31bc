/*
 * Turns the twelve colour adjustments of a Settings object into one semicolon-separated code and
 * back, and resets those same adjustments to named presets. Pack and Unpack share a fixed field
 * order, Hue through HighlightCut, so a code written by Pack reads back into the same fields.
 * Unpack also accepts shorter nine-, ten- or eleven-field codes and fills the missing tail with
 * neutral values. ApplyTo first writes a baseline to all twelve fields and then overrides a few of
 * them for each preset.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Norneto {
    internal static class ColorSlots {		
		public static string Pack(Settings s)
        {
            // Invariant culture keeps the decimal separator a '.', so no number text can contain
            // the ';' separator that Unpack splits on.
            CultureInfo c = CultureInfo.InvariantCulture;
            double[] values = new double[12];
            values[0] = s.Hue;
            values[1] = s.Saturation;
            values[2] = s.Vibrance;
            values[3] = s.Red;
            values[4] = s.Green;
            values[5] = s.Blue;
            values[6] = s.Brightness;
            values[7] = s.Contrast;
            values[8] = s.Temperature;
            values[9] = s.Gamma;
            values[10] = s.ShadowLift;
            values[11] = s.HighlightCut;
            return string.Join(";", values.Select(v => v.ToString(c)).ToArray());
		}

        /// <summary>
        /// Returns false and leaves s untouched for a null or empty code, fewer than nine fields,
        /// or any unparseable field among the first twelve, because every assignment to s comes
        /// after all parsing has succeeded; fields past the twelfth are ignored.
        /// </summary>
        public static bool Unpack(string code, Settings s)
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }
            string[] fields = code.Split(';');
            if (fields.Length < 9)
            {
                return false;
            }
            double[] values = new double[12];
            values[9] = 100.0;
            for (int i = 0; i < fields.Length && i < 12; i++)
            {
                if (!double.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }
            s.Hue = values[0];
            s.Saturation = values[1];
            s.Vibrance = values[2];
            s.Red = values[3];
            s.Green = values[4];
            s.Blue = values[5];
            s.Brightness = values[6];
            s.Contrast = values[7];
            s.Temperature = values[8];
            // Missing trailing fields get neutral values: the nine-field code
            // "0;100;50;100;100;100;0;100;0" sets Gamma to 100, ShadowLift to 0 and HighlightCut
            // to 0.
            s.Gamma = ((fields.Length <= 9) ? 100.0 : values[9]);
            s.ShadowLift = ((fields.Length <= 10) ? 0.0 : values[10]);
            s.HighlightCut = ((fields.Length <= 11) ? 0.0 : values[11]);
            return true;
        }
	}

internal static class Presets
{
    /// <summary>
    /// Lists the six preset names in display order; the last five each have their own branch in
    /// ApplyTo.
    /// </summary>
    public static readonly string[] Names = new string[]
    {
        "Neutral",
        "Lebendig",
        "Pop",
        "Video",
        "Warm",
        "Klar"
    };
    /// <summary>
    /// Resets all twelve colour fields first, so no value from an earlier preset survives. A null
    /// or unmatched name, including "Neutral", keeps that baseline. ColorsOn and the stored colour
    /// slots are not touched.
    /// </summary>
    public static void ApplyTo(string name, Settings s)
    {
        s.Hue = 0.0;
        s.Saturation = 100.0;
        s.Vibrance = 50.0;
        s.Red = 100.0;
        s.Green = 100.0;
        s.Blue = 100.0;
        s.Brightness = 0.0;
        s.Contrast = 100.0;
        s.Temperature = 0.0;
        s.Gamma = 100.0;
        s.ShadowLift = 0.0;
        s.HighlightCut = 0.0;
        if (name != null)
        {
            if (name != "Lebendig")
            {
                if (name != "Pop")
                {
                    if (name != "Video")
                    {
                        if (name != "Warm")
                        {
                            if (name != "Klar")
                            {
                                return;
                            }
                            s.Saturation = 120.0;
                            s.Vibrance = 70.0;
                            s.Contrast = 110.0;
                            s.Temperature = -15.0;
                        }
                        else
                        {
                            s.Saturation = 120.0;
                            s.Vibrance = 65.0;
                            s.Temperature = 25.0;
                        }
                    }
                    else
                    {
                        s.Hue = -2.0;
                        s.Saturation = 286.0;
                        s.Vibrance = 100.0;
                    }
                }
                else
                {
                    s.Saturation = 160.0;
                    s.Vibrance = 80.0;
                    s.Contrast = 106.0;
                }
            }
            else
            {
                s.Saturation = 130.0;
                s.Vibrance = 70.0;
            }
        }
    }
}
}
