// Stand-in for the RMS's WMI (System.Management), built where the real one cannot be had.
// It holds only the members that OMWacther_Service calls. The RMS is a plain text table,
// rms/<machine>.txt beside OMWatcher.exe, one line per service: name, start mode
// (Auto, Manual, Disabled) and state (Running, Stopped, Paused), e.g. "OMSDK Auto Running",
// and, for a service that fails to start, the state it falls back to, e.g. "OMSDK Auto Stopped Stopped".
// stubs/ServiceController.cs reads and writes the same table.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal static class RmsTable
    {
        static string PathOf(string machine)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rms", machine + ".txt");
        }

        static string[] Split(string line)
        {
            return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        // The row { name, start mode, state } of a service; null where the table has none.
        // A machine with no table throws, as an RMS that cannot be reached does.
        internal static string[] Row(string machine, string service)
        {
            return File.ReadAllLines(PathOf(machine)).Select(Split)
                .FirstOrDefault(row => row.Length >= 3 && row[0] == service);
        }

        internal static void Set(string machine, string service, int column, string value)
        {
            string[] lines = File.ReadAllLines(PathOf(machine));
            for (int i = 0; i < lines.Length; i++)
            {
                string[] row = Split(lines[i]);
                if (row.Length >= 3 && row[0] == service)
                {
                    row[column] = value;
                    lines[i] = string.Join(" ", row);
                }
            }
            File.WriteAllLines(PathOf(machine), lines);
        }
    }

    public class ManagementScope
    {
        internal readonly string Machine;

        // path: \\machine\root\cimv2
        public ManagementScope(string path)
        {
            Machine = path.TrimStart('\\').Split('\\')[0];
        }
    }

    public class SelectQuery
    {
        internal readonly string ServiceName;

        // queryText: SELECT * FROM Win32_Service WHERE Name = '<service>'
        public SelectQuery(string queryText)
        {
            ServiceName = queryText.Split('\'')[1];
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope;
        readonly SelectQuery query;

        public ManagementObjectSearcher() { }

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> found = new List<ManagementObject>();
            string[] row = RmsTable.Row(scope.Machine, query.ServiceName);
            if (row != null)
            {
                found.Add(new ManagementObject(scope.Machine, row));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly string machine;

        internal ManagementObject(string machine, string[] row)
        {
            this.machine = machine;
            this["Name"] = row[0];
            this["StartMode"] = row[1];
            this["State"] = row[2];
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // The method name is ignored and an empty object comes back, unlike WMI, which gives
            // the named method's parameters.
            return new ManagementBaseObject();
        }

        // ChangeStartMode, the one method called: WMI then reports "Automatic" as "Auto".
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            string startMode = (string)inParameters["startmode"];
            RmsTable.Set(machine, (string)this["Name"], 1, startMode == "Automatic" ? "Auto" : startMode);
            return new ManagementBaseObject();
        }
    }

    public class InvokeMethodOptions { }
}
