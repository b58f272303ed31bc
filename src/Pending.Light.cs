// SCAFFOLD (temporary, deleted when the Light classes are written)
using System; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic;
namespace Norneto {
    internal static class GameProfiles { public static string ActiveExe=""; public static Dictionary<string,string> All; public static bool Tick(Settings s, bool enabled) { return false; } public static void Set(string exe, Settings s) { } public static void Remove(string exe) { } public static void Restore(Settings s) { } }
    internal static class FocusMode  { public static bool Active { get { return false; } } public static void Set(bool on) { } }
    internal static class AppVolume  { public static List<string> Apps() { return null; } public static int Change(string app, float delta) { return -1; } }
    internal static class AudioSwitch{ public class Device { public string Id; } public static List<Device> Outputs() { return null; } public static string Toggle(string a, string b) { return null; } }
    internal static class PingTest   { public class Region { public string Name; public int Ms=-1; } public static List<Region> Regions() { return null; } public static void RunAsync(List<Region> r, Action progress, Action done) { } }
    internal static class DnsTool    { public class Server { public string Name; public string Secondary; public int Ms=-1; } public static List<Server> Servers() { return null; } public static string CurrentDns() { return null; } public static void RunAsync(List<Server> s, Action progress, Action done) { } public static bool Set(Server s) { return false; } }
    internal static class LookData { public static string ToCode(Settings s) { return null; } public static string FromCode(string code) { return null; } public static bool Apply(string json, Settings s) { return false; } }
    internal static class LiveWallpaper { public static readonly int[] Modes = {7,8,10}; public static string Start(int mode) { return null; } public static void SetMode(int mode) { } public static void Stop() { } }
    internal static class AutoSort { public static int Sorted { get { return 0; } } public static void Set(Settings s, bool on) { } public static void Stop() { } }
    internal static class ClipHistory { public static bool Ignore; public static IList<string> Items { get { return null; } } public static event Action Changed; public static void Set(bool on) { } public static void CopyBack(string text) { } }
}
