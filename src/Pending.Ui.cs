// SCAFFOLD (temporary, deleted when the UI kit is written)
using System; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic;
namespace Norneto {
    internal class StatsPreview : Control { public Settings Settings; public SystemStats Stats; }
    internal class TopList : Control { }
    internal class WeekChart : Control { }
}
