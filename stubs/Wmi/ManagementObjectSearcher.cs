// Stand-in for WMI (System.Management) off Windows. It answers the WQL this project sends,
// SELECT ... FROM Class [WHERE Prop='v' AND Prop LIKE '%v%' ...], from a data file instead of the
// live system: the path in the environment variable WMI_DATA, else wmi.ini beside the program.
// In that file a "[Class]" line starts one instance and "Name=Value" lines are its properties.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>.*?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"\G\s*(?<prop>\w+)\s*(?<op>=|LIKE)\s*'(?<value>(?:\\.|[^'\\])*)'\s*(?:AND\b|$)", RegexOptions.IgnoreCase);
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>Nothing to release: the data file is read and closed by Get.</summary>
        public void Dispose()
        {
        }

        public ManagementObjectCollection Get()
        {
            Match match = Query.Match(query);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + query);
            }
            var conditions = new List<Func<ManagementObject, bool>>();
            string where = match.Groups["where"].Value;
            for (int at = 0; at < where.Length;)
            {
                Match cond = Condition.Match(where, at);
                if (!cond.Success)
                {
                    throw new ManagementException("Invalid query: " + query);
                }
                conditions.Add(Test(cond.Groups["prop"].Value, cond.Groups["op"].Value, Regex.Replace(cond.Groups["value"].Value, @"\\(.)", "$1")));
                at = cond.Index + cond.Length;
            }
            string className = match.Groups["class"].Value;
            return new ManagementObjectCollection(ReadData()
                .Where(x => string.Equals(x.ClassName, className, StringComparison.OrdinalIgnoreCase) && conditions.All(test => test(x)))
                .ToList());
        }

        private static Func<ManagementObject, bool> Test(string property, string op, string value)
        {
            if (op == "=")
            {
                return x => string.Equals(x[property] as string, value, StringComparison.OrdinalIgnoreCase);
            }
            // LIKE: % stands for any run of characters and _ for one character.
            var like = new Regex("^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Brackets stay literal here because Regex.Escape escapes them, whereas WQL LIKE reads
            // a pattern such as [a-c] as a character set.
            return x => x[property] is string text && like.IsMatch(text);
        }

        private static List<ManagementObject> ReadData()
        {
            string path = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.ini");
            }
            var objects = new List<ManagementObject>();
            if (!File.Exists(path))
            {
                return objects;
            }
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    objects.Add(new ManagementObject(line.Substring(1, line.Length - 2)));
                }
                else if (equals > 0 && objects.Count > 0)
                {
                    // Every value is kept as a string, so Size reads as text such as
                    // "512105932800", where real WMI returns typed values, for example a UInt64
                    // for Win32_DiskDrive.Size.
                    objects.Last().Properties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1);
                }
            }
            return objects;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        internal readonly string ClassName;
        internal readonly Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string className)
        {
            ClassName = className;
        }

        /// <summary>A property that the instance does not hold reads as null.</summary>
        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            string value;
            // Unlike System.Management, which throws ManagementException for a property the class
            // does not define, any unknown name gives null here.
            return Properties.TryGetValue(propertyName, out value) ? value : null;
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
