/*
 * STAND-IN for System.Management (WMI), which throws NotImplementedException under Mono. Only
 * the members SwiftTune calls. ManagementObjectSearcher answers "SELECT props FROM class [WHERE
 * prop=value]" from an editable instances file: $SWIFTTUNE_WMI, else wmi-instances.txt beside
 * this assembly (copied from stubs/). Each line there is "Class<TAB>Prop=Value<TAB>…".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> props;
        internal ManagementObject(Dictionary<string, object> props) { this.props = props; }
        public object this[string propertyName]
        {
            get
            {
                object v;
                if (!props.TryGetValue(propertyName, out v)) throw new ManagementException("未找到");
                return v;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("无效查询");
            string[] wanted = m.Groups[1].Value.Split(',');
            string file = Environment.GetEnvironmentVariable("SWIFTTUNE_WMI")
                ?? Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "wmi-instances.txt");
            var found = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split('\t');
                if (!f[0].Equals(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) continue;
                var all = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i < f.Length; i++) { int eq = f[i].IndexOf('='); if (eq > 0) all[f[i].Substring(0, eq)] = f[i].Substring(eq + 1); }
                string have;
                if (m.Groups[3].Success && !(all.TryGetValue(m.Groups[3].Value, out have) && have.Equals(m.Groups[4].Value, StringComparison.OrdinalIgnoreCase))) continue;
                var props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string w in wanted)
                {
                    string n = w.Trim(), v;
                    if (n == "*") foreach (var kv in all) props[kv.Key] = kv.Value;
                    else props[n] = all.TryGetValue(n, out v) ? v : null;
                }
                found.Add(new ManagementObject(props));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }
}
