// Stand-in for WMI (System.Management): Mono's assembly throws NotImplementedException and there
// is no WMI here. Queries of the form "SELECT * FROM <class> [WHERE <property> like '<pattern>']"
// are answered from the JSON list of Win32_PnPEntity objects (e.g. {"Caption": ..., "DeviceID":
// ...}) that the environment variable WMI_PNP_ENTITIES names.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default,
        Impersonate
    }

    public enum AuthenticationLevel
    {
        Default
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }

        /// <summary>
        /// Connects to nothing and never fails, unlike System.Management, which connects to the
        /// scope's WMI namespace.
        /// </summary>
        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// An unknown property gives null in this stub, where System.Management throws
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public const string EntitiesFileVariable = "WMI_PNP_ENTITIES";
        private static readonly Regex Query = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s+like\s+'([^']*)')?\s*$", RegexOptions.IgnoreCase);

        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            var match = Query.Match(_query.QueryString);
            var path = Environment.GetEnvironmentVariable(EntitiesFileVariable);
            if (!match.Success || !match.Groups[1].Value.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase)
                               || string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return Enumerable.Empty<ManagementObject>();
            }

            // WQL "like": % is any run of characters, _ any one character, case-insensitive.
            var pattern = new Regex("^" + Regex.Escape(match.Groups[3].Value).Replace("%", ".*").Replace("_", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(File.ReadAllText(path))
                .Where(entity => !match.Groups[2].Success
                                 || (entity.TryGetValue(match.Groups[2].Value, out var value) && value != null && pattern.IsMatch(value.ToString())))
                .Select(entity => new ManagementObject(entity))
                .ToList();
        }

        public void Dispose()
        {
        }
    }
}
