// Replacement for the client's WMI query (WMI is not to be had here): answers
// "SELECT * FROM Class [where Prop ='value']" from the device file's "wmi" section, which holds
// the rows of each class under its scope. Scope, class and property names are case-insensitive.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Stubs;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class ProviderDataQuery
    {
        private const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
        private static readonly Regex Query = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
        private readonly IEnumerator<JObject> _rows;

        public ProviderDataQuery(string query, string scope = @"root\cimv2")
        {
            Match match = Query.Match(query);
            if (!match.Success)
                throw new ArgumentException("Unsupported query: " + query);

            JObject classes = (JsonSettings.Device("wmi") as JObject)?.GetValue(scope, IgnoreCase) as JObject;
            IEnumerable<JObject> rows = (classes?.GetValue(match.Groups[1].Value, IgnoreCase) as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
            if (match.Groups[2].Success)
                rows = rows.Where(row => string.Equals((string)row.GetValue(match.Groups[2].Value, IgnoreCase), match.Groups[3].Value, IgnoreCase));
            _rows = rows.GetEnumerator();
        }

        public bool MoveNext()
        {
            return _rows.MoveNext();
        }

        /// <summary>
        /// Null when the current row has no such property.
        /// </summary>
        public string ReadString(string name)
        {
            return (string)_rows.Current.GetValue(name, IgnoreCase);
        }

        /// <summary>
        /// Throws when the property is missing or not a whole number.
        /// </summary>
        public int ReadInt(string name)
        {
            return int.Parse(ReadString(name), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }
}
