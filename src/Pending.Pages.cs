// SCAFFOLD (temporary, deleted when the three pages are written)
namespace Norneto {
    internal class ResolutionPage : GlowPage { public ResolutionPage(IApp app) { } public void RefreshState() { } }
    internal class DesktopPage    : GlowPage { public DesktopPage(IApp app) { } public void RefreshState() { } }
    internal class BackgroundPage : GlowPage { public BackgroundPage(IApp app) { } }
}
