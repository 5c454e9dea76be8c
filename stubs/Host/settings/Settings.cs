// Stand-in for the host program's API (namespace com.sap.nw.nwbc.settings): only what src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.settings
{
    /// <summary>
    /// A small key/value store with scopes, kept in memory and written by Persist to an XML file
    /// (<see cref="FilePath"/>; a file in the temp folder unless set, or HTTPRUNTIME_SETTINGS).
    /// </summary>
    public class Settings
    {
        /// <summary>Scope of the last logon user per connection (key: the connection's GUID).</summary>
        public const string ConnectionUsers = "ConnectionUsers";

        public static readonly Settings INSTANCE = new Settings();

        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private string _loadedFrom;

        public static string FilePath { get; set; } =
            Environment.GetEnvironmentVariable("HTTPRUNTIME_SETTINGS") ?? Path.Combine(Path.GetTempPath(), "HttpRuntimeSettings.xml");

        public AccessibilitySettings AccSettings { get; } = new AccessibilitySettings();

        private static string Key(object id, string scope) { return (scope ?? "") + "\n" + (id == null ? "" : id.ToString()); }

        /// <summary>The value stored under the id in the scope, else <paramref name="defaultValue"/>.</summary>
        public T Fetch<T>(object id, T defaultValue, string scope)
        {
            lock (_values)
            {
                Load();
                string value;
                if (!_values.TryGetValue(Key(id, scope), out value))
                    return defaultValue;
                try { return (T)Convert.ChangeType(value, typeof(T)); }
                catch (Exception) { return defaultValue; }
            }
        }

        public void Store<T>(object id, T value, string scope)
        {
            lock (_values)
            {
                Load();
                _values[Key(id, scope)] = value == null ? null : Convert.ToString(value);
            }
        }

        /// <summary>Writes all values to the settings file.</summary>
        public void Persist()
        {
            lock (_values)
            {
                Load();
                var root = new XElement("settings", _values.Where(p => p.Value != null).Select(p =>
                {
                    string[] parts = p.Key.Split('\n');
                    return new XElement("entry", new XAttribute("scope", parts[0]), new XAttribute("id", parts[1]), new XAttribute("value", p.Value));
                }));
                root.Save(FilePath);
            }
        }

        private void Load()
        {
            if (_loadedFrom == FilePath)
                return;
            _loadedFrom = FilePath;
            if (!File.Exists(FilePath))
                return;
            try
            {
                foreach (XElement e in XDocument.Load(FilePath).Root.Elements("entry"))
                {
                    string key = Key((string)e.Attribute("id"), (string)e.Attribute("scope"));
                    if (!_values.ContainsKey(key))
                        _values[key] = (string)e.Attribute("value");
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Settings file not readable: " + FilePath);
            }
        }
    }

    /// <summary>The user's accessibility settings.</summary>
    public class AccessibilitySettings
    {
        public bool IsAccMode { get; set; }
        public bool IsRtl { get; set; }
    }
}
