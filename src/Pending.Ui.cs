// SCAFFOLD (temporary, deleted when the UI kit is written)
using System; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic;
namespace Norneto {
    internal class GlowPage : Panel { }
    internal class Card : Panel { public bool Neon = true; }
    internal class SleekForm : Form { protected void MakeDraggable(Control c) { } }
    internal class Toggle : Control { public bool On; public event EventHandler Toggled; }
    internal class SliderRow : Control { public SliderRow(string title, double min, double max, double def, double step, Func<double, string> fmt) { } public double Value; public event EventHandler ValueChanged; public void Disable(string reason) { } }
    internal class Slider : Control { public void Configure(double min, double max, double def, double step) { } public void SetValue(double v, bool notify) { } public double Value; public event EventHandler ValueChanged; }
    internal class ColorChip : Control { public Color Color; }
    internal class ChromeButton : Control { public ChromeButton(string glyph, bool close) { } }
    internal class LogoMark : Control { }
    internal static class AppIcon { public static Icon Create() { throw new NotImplementedException(); } }
    internal static class Osd { public static void Popup(string icon, string text, Color color) { } }
    internal class ClickSoundFilter : IMessageFilter { public bool PreFilterMessage(ref Message m) { return false; } }
    internal static class Sfx { public static bool Armed; public static string[] PackNames = new string[0]; public static void Configure(bool on, int vol, int pack) { } public static void Click() { } public static void Nav() { } public static void Switch() { } public static void Toggle(bool on) { } public static void Success() { } public static void Error() { } }
    internal class SplashForm : Form { }
    internal static class CrosshairRenderer { public static readonly string[] Names = new string[17]; public static string ImagePath { get { return null; } } public static Image CustomImage { get { return null; } } public static void LoadImage() { } public static bool SetImage(string f) { return false; } public static float Extent(CrosshairSpec s) { return 0; } public static void Draw(Graphics g, int cx, int cy, CrosshairSpec s, float scale) { } }
    internal class CrosshairPreview : Control { public CrosshairSpec Spec; }
}
