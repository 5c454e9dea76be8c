// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.cache): only what src/ uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util.cache
{
    public enum CacheManagerType
    {
        AUTHENTICATION_TOKEN = 0,
        Authorization = 1,
        Global = 2,
        Theme = 3,
    }

    public enum NWBCCacheType
    {
        LOCAL = 0,
        GLOBAL = 1,
    }

    /// <summary>One cached item: its key, the full path of the file holding it, and when it expires (yyyyMMddHHmmss).</summary>
    public class NWBCCacheEntry
    {
        public string id;
        public string fileName;
        public string serverTimeStamp;
        public string expirationDate;
        public NWBCCacheType type;

        public override string ToString()
        {
            return "id=" + id + " file=" + fileName + " serverTimeStamp=" + serverTimeStamp + " expires=" + expirationDate + " type=" + type;
        }
    }

    /// <summary>One cache manager per type; the files lie under <see cref="CacheFolder"/> (a temp folder unless set).</summary>
    public static class CacheManagerFactory
    {
        private static readonly Dictionary<CacheManagerType, CacheManager> _managers = new Dictionary<CacheManagerType, CacheManager>();

        public static string CacheFolder { get; set; } = Path.Combine(Path.GetTempPath(), "HttpRuntimeCache");

        public static CacheManager GetCacheManager(CacheManagerType type, bool loadCache = false)
        {
            CacheManager manager;
            lock (_managers)
            {
                if (!_managers.TryGetValue(type, out manager))
                    _managers[type] = manager = new CacheManager(Path.Combine(CacheFolder, type.ToString()));
            }
            if (loadCache)
                manager.LoadCache();
            return manager;
        }
    }

    /// <summary>Content files in a folder plus an index file (index.xml) of the entries.</summary>
    public class CacheManager
    {
        private const string IndexFile = "index.xml";
        private readonly string _folder;
        private readonly object _lock = new object();
        private Dictionary<string, NWBCCacheEntry> _entries = new Dictionary<string, NWBCCacheEntry>();

        public CacheManager(string folder)
        {
            _folder = folder;
        }

        /// <summary>Reads the index from the folder (an absent index gives an empty cache).</summary>
        public void LoadCache()
        {
            string index = Path.Combine(_folder, IndexFile);
            lock (_lock)
            {
                if (!File.Exists(index))
                    return;
                try
                {
                    using (var stream = File.OpenRead(index))
                    {
                        var list = (List<NWBCCacheEntry>)new XmlSerializer(typeof(List<NWBCCacheEntry>)).Deserialize(stream);
                        _entries = list.Where(e => e.id != null).GroupBy(e => e.id).ToDictionary(g => g.Key, g => g.Last());
                    }
                }
                catch (Exception e)
                {
                    Log.Warn(e, "Cache index not readable: " + index);
                }
            }
        }

        /// <summary>Writes the index to the folder.</summary>
        public void SaveAll()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_folder);
                using (var stream = File.Create(Path.Combine(_folder, IndexFile)))
                    new XmlSerializer(typeof(List<NWBCCacheEntry>)).Serialize(stream, _entries.Values.ToList());
            }
        }

        /// <summary>The entry of the key, or null when there is none or it has expired.</summary>
        public NWBCCacheEntry GetCacheEntry(string key)
        {
            lock (_lock)
            {
                NWBCCacheEntry entry;
                if (key == null || !_entries.TryGetValue(key, out entry))
                    return null;
                DateTime expires;
                if (entry.expirationDate != null &&
                    DateTime.TryParseExact(entry.expirationDate, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out expires) &&
                    expires < DateTime.Now)
                    return null;
                return entry;
            }
        }

        public bool IsCacheFileExistsForEntry(NWBCCacheEntry entry)
        {
            return entry != null && entry.fileName != null && File.Exists(entry.fileName);
        }

        /// <summary>The full path of the entry's file.</summary>
        public string GetFileName(NWBCCacheEntry entry)
        {
            return entry == null ? null : entry.fileName;
        }

        /// <summary>The entry's file as text.</summary>
        public object GetContent(NWBCCacheEntry entry)
        {
            return IsCacheFileExistsForEntry(entry) ? File.ReadAllText(GetFileName(entry), Encoding.UTF8) : null;
        }

        /// <summary>Writes the content (text, bytes or a stream) to a file named by the prefix and the key, and indexes the entry; the file's full path.</summary>
        public string AddContent(NWBCCacheEntry entry, string prefix, object content)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_folder);
                string path = Path.Combine(_folder, Sanitize(prefix) + KeyHash(entry.id) + ".cache");
                entry.fileName = path;
                if (content is Stream)
                    using (var file = File.Create(path))
                        ((Stream)content).CopyTo(file);
                else if (content is byte[])
                    File.WriteAllBytes(path, (byte[])content);
                else
                    File.WriteAllText(path, content == null ? "" : content.ToString(), Encoding.UTF8);
                _entries[entry.id] = entry;
                return path;
            }
        }

        public string AddContentAsStream(NWBCCacheEntry entry, string prefix, object content)
        {
            return AddContent(entry, prefix, content);
        }

        private static string KeyHash(string key)
        {
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? "")).Take(10).Select(b => b.ToString("x2")));
        }

        private static string Sanitize(string prefix)
        {
            return new string((prefix ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }
    }
}
