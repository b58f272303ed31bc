// SCAFFOLD (temporary, deleted when the licence classes are written)
using System; using System.Windows.Forms; using System.Windows.Forms.VisualStyles;
namespace Norneto {
    internal sealed class License { public string Name { get; } public string Type { get; } public DateTime? Expires { get; } public bool IsOwner { get; } public bool IsLifetime { get; } public bool HasLight { get; } public bool IsRevoked { get; } public bool IsExpired { get; } public string Badge { get; } public string Describe() { return null; } public static License MakePreview(string typ) { return null; } }
    internal static class LicenseStore { public static License Current; public static License LoadValid() { return null; } public static string RawCode() { return null; } public static void Remove() { } public static void SetName(string n) { } }
    internal static class NameServer { public enum Result { Ok, Available, Taken, Reserved, Invalid, Offline } public static bool Configured { get { return false; } } public static Result Check(string u) { return Result.Offline; } public static Result Claim(string c, string u) { return Result.Offline; } public static void Release(string c) { } public static string Describe(Result r) { return ""; } }
    internal static class Heartbeat { public static void Start(Action<string> onLogout, Action<string> onBan) { } }
    internal static class CloudSync { public static string Upload(Settings s) { return "x"; } public static string Download(out string error) { error = "x"; return null; } }
    internal sealed class UpdateManifest { }
    internal static class Updater { public static void CheckAsync(Control owner, Action<UpdateManifest, string> onReady, Action<string> status) { } public static bool Apply(string file, bool hidden) { return false; } public static void CleanupOld() { } }
    internal static class Installer { public static bool Redirect(string[] args) { return false; } public static void EnsureShortcuts() { } }
    internal static class IconRefresh { public static void Run() { } }
    internal class OnboardingForm : SleekForm { public OnboardingForm(bool needLogin) { } public License Result { get; } }
}
