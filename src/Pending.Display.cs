// SCAFFOLD (temporary, deleted when the display classes are written)
using System; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic;
namespace Norneto {
    internal static class ScreenColor { public static double Night; public static bool Init() { return false; } public static void Apply(Settings s) { } public static void ApplyNightOnly() { } public static void Reset() { } public static void Shutdown() { } }
    internal static class GammaRamp  { public static bool LastOk = true; public static void Apply(Settings s) { } public static void Reset() { } }
    internal static class NvVibrance { public static bool Init() { return false; } public static void Set(double pct) { } }
    internal static class NightMode  { public static string Hm(int minutes) { return ""; } public static bool IsActive(Settings s, DateTime now) { return false; } public static double Strength(Settings s, DateTime now) { return 0; } }
    internal class SystemStats { public bool PingEnabled; public int Ping=-1, Loss, GpuTemp=-1, GpuLoad=-1, CpuLoad=-1; public void StartPing() { } public void Sample() { } }
    internal static class CpuTemp    { public static bool Wanted; public static int Value=-1; public static void Start() { } }
    internal static class Alerts     { public static void Tick(Settings s, SystemStats st) { } }
    internal static class ForegroundWindow { public static string Title(out bool desktopOrOwnUi) { desktopOrOwnUi = true; return ""; } public static bool Matches(string title, string wanted) { return false; } }
    internal static class PlayTime   { public static int SessionSeconds; public static string CurrentTitle=""; public static void Tick(int s) { } public static void Save() { } public static string Format(int s) { return ""; } public static int DaySeconds(DateTime d) { return 0; } public static int RangeSeconds(int days) { return 0; } public static List<KeyValuePair<string,int>> Top(int days, int count) { return null; } }
    internal static class QuickMenu { public static event Action HotkeyChanged; public static void NotifyHotkeyChanged() { } public static void Toggle(IApp app, Action<string> applyPreset) { } }
    internal class StatsOverlay : Form { public void ShowStats(Settings s, SystemStats st) { } }
}
