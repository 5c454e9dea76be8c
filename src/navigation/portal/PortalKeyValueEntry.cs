using System.Collections.Generic;
using System.Security;
using System.Text;

namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
    /// <summary>
    /// One key/value pair of a portal web service request or answer.
    /// </summary>
    public class PortalKeyValueEntry
    {
        public PortalKeyValueEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>
    /// The environment entries sent with a portal web service request.
    /// </summary>
    public class PortalKeyValueEntryOut
    {
        private readonly List<PortalKeyValueEntry> _entries = new List<PortalKeyValueEntry>();

        public void Add(string key, string value)
        {
            _entries.Add(new PortalKeyValueEntry(key, value));
        }

        public void ToString(StringBuilder sb, string prefix)
        {
            // <prefix:KeyValueEntry><prefix:name>key</prefix:name><prefix:value>value</prefix:value></prefix:KeyValueEntry>
            foreach (PortalKeyValueEntry entry in _entries)
            {
                sb.Append('<').Append(prefix).Append(":KeyValueEntry>");
                sb.Append('<').Append(prefix).Append(":name>").Append(SecurityElement.Escape(entry.Key)).Append("</").Append(prefix).Append(":name>");
                sb.Append('<').Append(prefix).Append(":value>").Append(SecurityElement.Escape(entry.Value)).Append("</").Append(prefix).Append(":value>");
                sb.Append("</").Append(prefix).Append(":KeyValueEntry>");
            }
        }
    }

    /// <summary>
    /// Keys of the environment entries that the portal understands.
    /// </summary>
    public static class PortalKeyValueEntryIn
    {
        public const string ResolvingScope = "ResolvingScope";
    }
}
