// Stand-in for Windows' WMI (System.Management), which Mono has only as a stub that throws: answers
// "SELECT props FROM Class" in a scope from the stand-in machine's rows in wmi.txt beside this
// assembly (or the file named by WMI_STUB_DATA). Only the members Norneto calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Management {
    public class ManagementBaseObject : IDisposable {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Null for a property the row lacks or the query did not select.</summary>
        public object this[string propertyName] {
            // A property the row lacks or the query did not select gives null in this stub, unlike
            // WMI, whose indexer throws a ManagementException for a name that is not in the
            // result.
            get { object v; return Properties.TryGetValue(propertyName, out v) ? v : null; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject { }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(rows); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable {
            readonly List<ManagementObject> rows;
            int at = -1;
            internal ManagementObjectEnumerator(List<ManagementObject> rows) { this.rows = rows; }

            public ManagementBaseObject Current { get { return rows[at]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++at < rows.Count; }
            public void Reset() { at = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable {
        readonly string scope, query;

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }
        public ManagementObjectSearcher(string scope, string queryString) { this.scope = scope; query = queryString; }

        /// <summary>
        /// Lines of the data file: scope | class | Property=value | … ; '#' starts a comment.
        /// </summary>
        public ManagementObjectCollection Get() {
            // Unlike WQL in WMI, a WHERE clause fails this pattern and throws here, and a "*" list
            // matches no property name, so SELECT * gives rows with no properties instead of all
            // of them.
            Match q = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!q.Success) throw new ArgumentException("Invalid query");
            var wanted = new List<string>();
            foreach (string p in q.Groups[1].Value.Split(',')) wanted.Add(p.Trim());
            string path = Environment.GetEnvironmentVariable("WMI_STUB_DATA");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "wmi.txt");
            var rows = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(path)) {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                string[] f = line.Split('|');
                if (f.Length < 2 || !string.Equals(f[0].Trim(), scope, StringComparison.OrdinalIgnoreCase) || !string.Equals(f[1].Trim(), q.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) continue;
                var row = new ManagementObject();
                for (int i = 2; i < f.Length; i++) {
                    int eq = f[i].IndexOf('=');
                    if (eq < 0) continue;
                    string name = f[i].Substring(0, eq).Trim();
                    if (wanted.Exists(w => string.Equals(w, name, StringComparison.OrdinalIgnoreCase)))
                        row.Properties[name] = f[i].Substring(eq + 1).Trim();
                }
                rows.Add(row);
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose() { }
    }

    public sealed class ManagementDateTimeConverter {
        ManagementDateTimeConverter() { }

        /// <summary>CIM date "yyyyMMddHHmmss.ffffff±UUU" (offset in minutes from UTC) as local time.</summary>
        public static DateTime ToDateTime(string dmtfDate) {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.') throw new ArgumentOutOfRangeException("dmtfDate");
            var inv = Globalization.CultureInfo.InvariantCulture;
            DateTime t = DateTime.ParseExact(dmtfDate.Substring(0, 14), "yyyyMMddHHmmss", inv);
            t = t.AddTicks(long.Parse(dmtfDate.Substring(15, 6), inv) * 10);
            int offset = int.Parse(dmtfDate.Substring(22), inv) * (dmtfDate[21] == '-' ? -1 : 1);
            return new DateTime(t.AddMinutes(-offset).Ticks, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
