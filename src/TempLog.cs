/*
 * Keeps rolling histories of GPU and CPU temperature and load for the graphs, storing one sample
 * out of every five Add calls and keeping each list to Max entries.
 */
using System.Collections.Generic;

namespace Norneto {
    // Temperatur-Historie für die Grafen
    internal static class TempLog {
        public const int Max = 720;
        public static readonly List<int> Gpu = new List<int>(), Cpu = new List<int>();
        public static readonly List<int> GpuLoad = new List<int>(), CpuLoad = new List<int>();
        private static int tick;
        public static void Add(SystemStats st) {
            if((++tick % 5) != 0) return;
            Push(Gpu,st.GpuTemp); Push(Cpu,CpuTemp.Value);
            Push(GpuLoad,st.GpuLoad); Push(CpuLoad,st.CpuLoad);
        }
        private static void Push(List<int> l,int v){ l.Add(v); if(l.Count>Max) l.RemoveAt(0); }
        public static int Peak(List<int> l){ int m=-1; foreach(int v in l) if(v>m) m=v; return m; }
        /// <summary>
        /// Negative samples are left out, and an empty or all-negative list gives -1, as Peak does
        /// for an empty list.
        /// </summary>
        public static int Avg(List<int> l){ long s=0; int n=0; foreach(int v in l) if(v>=0){s+=v;n++;} return n>0?(int)(s/n):-1; }
    }
}
