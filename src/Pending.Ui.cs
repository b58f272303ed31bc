// SCAFFOLD (temporary, deleted when the UI kit is written)
using System; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic;
namespace Norneto {
    internal class ColorChip : Control { public Color Color; }
    internal class LogoMark : Control { }
    internal static class AppIcon { public static Icon Create() { throw new NotImplementedException(); } }
    internal static class Osd { public static void Popup(string icon, string text, Color color) { } }
    internal class ClickSoundFilter : IMessageFilter { public bool PreFilterMessage(ref Message m) { return false; } }
    internal static class Sfx { public static bool Armed; public static string[] PackNames = new string[0]; public static void Configure(bool on, int vol, int pack) { } public static void Click() { } public static void Nav() { } public static void Switch() { } public static void Toggle(bool on) { } public static void Success() { } public static void Error() { } }
    internal class SplashForm : Form { }
    internal static class CrosshairRenderer { public static readonly string[] Names = new string[17]; public static string ImagePath { get { return null; } } public static Image CustomImage { get { return null; } } public static void LoadImage() { } public static bool SetImage(string f) { return false; } public static float Extent(CrosshairSpec s) { return 0; } public static void Draw(Graphics g, int cx, int cy, CrosshairSpec s, float scale) { } }
    internal class CrosshairPreview : Control { public CrosshairSpec Spec; }
    internal class StatsPreview : Control { public Settings Settings; public SystemStats Stats; }
    internal class TopList : Control { }
    internal class WeekChart : Control { }
}
