using System;
using System.Globalization;
using System.Linq;

namespace Norneto {
    /// <summary>
    /// Packs the twelve colour values into one ';'-separated text so a whole colour setup fits in a
    /// single saved slot.
    /// </summary>
    internal static class ColorSlots {		
		/// <summary>
		/// The array order is the slot format. Unpack reads positions 0 to 11 back in this same
		/// order, so reordering breaks every slot already saved.
		/// </summary>
		public static string Pack(Settings s)
        {
            // Invariant culture keeps '.' as the decimal mark, e.g. "1.5", so the ';' split and
            // the parse in Unpack work under any system locale.
            CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
            string ptr = ";";
            double[] array = new double[12];
            array[0] = s.Hue;
            array[1] = s.Saturation;
            array[2] = s.Vibrance;
            array[3] = s.Red;
            array[4] = s.Green;
            array[5] = s.Blue;
            array[6] = s.Brightness;
            array[7] = s.Contrast;
            array[8] = s.Temperature;
            array[9] = s.Gamma;
            array[10] = s.ShadowLift;
            array[11] = s.HighlightCut;
            return string.Join(ptr, Enumerable.ToArray<string>(Enumerable.Select<double, string>(array, (Func<double, string>)delegate (double v)				{
						return v.ToString((IFormatProvider)c);
					})));
		}

        /// <summary>
        /// Returns false and leaves s untouched for null, empty, fewer than nine fields, or any
        /// unparsable field among the first twelve. Fields past the twelfth are ignored.
        /// </summary>
        public static bool Unpack(string code, Settings s)
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }
            string[] array = code.Split(';');
            // Nine fields cover Hue to Temperature. Codes that hold only those still load, with
            // Gamma falling back to 100 and ShadowLift and HighlightCut to 0.
            if (array.Length < 9)
            {
                return false;
            }
            double[] array2 = new double[12];
            array2[9] = 100.0;
            for (int i = 0; i < array.Length && i < 12; i++)
            {
                if (!double.TryParse(array[i], NumberStyles.Float, CultureInfo.InvariantCulture, out array2[i]))
                {
                    return false;
                }
            }
            // Nothing is assigned until every field has parsed, so a bad code never half-applies.
            s.Hue = array2[0];
            s.Saturation = array2[1];
            s.Vibrance = array2[2];
            s.Red = array2[3];
            s.Green = array2[4];
            s.Blue = array2[5];
            s.Brightness = array2[6];
            s.Contrast = array2[7];
            s.Temperature = array2[8];
            s.Gamma = ((array.Length <= 9) ? 100.0 : array2[9]);
            s.ShadowLift = ((array.Length <= 10) ? 0.0 : array2[10]);
            s.HighlightCut = ((array.Length <= 11) ? 0.0 : array2[11]);
            return true;
        }
	}

internal static class Presets
{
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
    /// Every call first resets all twelve colour values, so presets never stack. "Neutral", null or
    /// an unknown name leave just these defaults. ColorsOn is not touched.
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
        string text;
        if ((text = name) != null)
        {
            if (!(text == "Lebendig"))
            {
                if (!(text == "Pop"))
                {
                    if (!(text == "Video"))
                    {
                        if (!(text == "Warm"))
                        {
                            if (!(text == "Klar"))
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
