// Stand-in (replacement) for WMI's System.Management, for running the telemetry library under Mono.
// A query "SELECT ... FROM <class>" gives the objects of that class from a JSON file: the path in the
// environment variable WMI_STANDIN_FILE (read at each query), else wmi.json beside the running program.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString) { QueryString = queryString; }

        public string QueryString { get; set; }
    }

    public class ManagementObject
    {
        private readonly JObject properties;

        internal ManagementObject(JObject properties) { this.properties = properties; }

        public void Get() { }

        // JSON strings come back as string, numbers as long or double; a missing property throws as WMI does.
        public object this[string propertyName]
        {
            get
            {
                JToken value;
                if (!properties.TryGetValue(propertyName, StringComparison.OrdinalIgnoreCase, out value))
                    throw new ManagementException("Not found");
                var plain = value as JValue;
                return plain != null ? plain.Value : value.ToString();
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly SelectQuery query;

        public ManagementObjectSearcher(SelectQuery query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query.QueryString, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query");
            string path = Environment.GetEnvironmentVariable("WMI_STANDIN_FILE");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.json");
            if (!File.Exists(path)) throw new ManagementException("WMI stand-in file not found: " + path);

            JToken found;
            var objects = new List<ManagementObject>();
            if (JObject.Parse(File.ReadAllText(path)).TryGetValue(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase, out found))
            {
                foreach (JToken item in found is JArray ? (IEnumerable<JToken>)found : new[] { found })
                    objects.Add(new ManagementObject((JObject)item));
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose() { }
    }
}
