// SCAFFOLD (temporary, deleted when the display classes are written)
using System; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic;
namespace Norneto {
    internal static class Mic        { public static bool? Toggle() { return null; } public static bool? IsMuted() { return null; } }
}
