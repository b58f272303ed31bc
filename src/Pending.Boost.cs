// SCAFFOLD (temporary, deleted when the boost classes are written)
using System; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic;
namespace Norneto {
    internal static class TempCleaner{ public static long MeasureBytes() { return 0; } public static long Clean() { return 0; } }
    internal static class MemoryCleaner { public static int TrimAll() { return 0; } }
    internal class PowerPlanTweak : Tweak { public static void Remember(Dictionary<string,string> backups) { } public override bool IsActive() { return false; } public override void Apply(Dictionary<string,string> b) { } public override void Revert(Dictionary<string,string> b) { } }
    internal static class Boost      { public static readonly Tweak[] All = new Tweak[0]; public static bool Safe(Func<bool> f) { return false; } public static int ActiveCount() { return 0; } }
    internal static class GameMode   { public static bool Active; public static List<string> RunningApps() { return null; } public static string StatusText(Settings s) { return ""; } public static void Deactivate() { } public static void Tick(Settings s, int seconds) { } }
    internal static class TaskbarFx  { public static void FromSettings(Settings s) { } public static void Stop() { } }
    internal static class RefreshRate { public static bool Read(out int current, out int max) { current = max = 0; return false; } public static bool Set(int hz) { return false; } public static bool SetMode(int width, int height, int hz, int extra) { return false; } public class Mode { public int Width, Height, Hz; } public static List<Mode> Modes() { return new List<Mode>(); } public static bool Current(out int width, out int height, out int hz) { width = height = hz = 0; return false; } }
    internal class CrosshairOverlay : Form { public void ShowSpec(CrosshairSpec spec, int anim) { } public void HideOverlay() { } }
}
