// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.config): only what src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util.config
{
    public enum ConfigEntry
    {
        CONN_URL_PARAM,
        NWBC_SUPPORTBITS,
        RUNTIME_VERSION,
    }

    public enum ConfigParams
    {
        FLP_SERVICE_MAP_PATH,
    }

    /// <summary>
    /// The host's configuration values, read from a text file of "NAME=value" lines
    /// (<see cref="ConfigFile"/>: HTTPRUNTIME_CONFIG, else none).
    /// </summary>
    public class ConfigManager
    {
        public static readonly ConfigManager Instance = new ConfigManager();

        private Dictionary<string, string> _values;
        private string _loadedFrom;

        public static string ConfigFile { get; set; } = Environment.GetEnvironmentVariable("HTTPRUNTIME_CONFIG");

        /// <summary>The value of the entry (by its name) converted to T; default(T) when not configured.</summary>
        public T ReadValue<T>(Enum entry)
        {
            string value;
            lock (this)
            {
                if (_values == null || _loadedFrom != ConfigFile)
                    Load();
                if (!_values.TryGetValue(entry.ToString(), out value))
                    return default(T);
            }
            return (T)Convert.ChangeType(value, typeof(T));
        }

        private void Load()
        {
            _values = new Dictionary<string, string>();
            _loadedFrom = ConfigFile;
            if (string.IsNullOrEmpty(ConfigFile) || !File.Exists(ConfigFile))
                return;
            foreach (string line in File.ReadAllLines(ConfigFile))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith("#"))
                    _values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            Log.Verbose("Configuration read from " + ConfigFile + ": " + _values.Count + " values");
        }
    }
}
