// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util): only what src/ uses.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util
{
    public static class BasicExtensionMethods
    {
        /// <summary>True when the string is neither null nor empty.</summary>
        public static bool IsSet(this string value) { return !string.IsNullOrEmpty(value); }

        public static bool IsSet(this SecureString value) { return value != null && value.Length > 0; }

        public static SecureString AsSecureString(this string value)
        {
            var secure = new SecureString();
            foreach (char c in value ?? "")
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        public static string AsString(this SecureString value)
        {
            if (value == null)
                return null;
            IntPtr ptr = System.Runtime.InteropServices.Marshal.SecureStringToGlobalAllocUnicode(value);
            try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr); }
            finally { System.Runtime.InteropServices.Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
        }

        public static T[] SubArray<T>(this T[] array, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(array, index, result, 0, length);
            return result;
        }

        public static string Sha256(this string value) { return Hash(SHA256.Create(), value); }

        public static string Sha512(this string value) { return Hash(SHA512.Create(), value); }

        private static string Hash(HashAlgorithm algorithm, string value)
        {
            using (algorithm)
                return string.Concat(algorithm.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")).Select(b => b.ToString("x2")));
        }

        /// <summary>Removes each occurrence of the pattern together with what follows it up to the next '&amp;'.</summary>
        public static string RemovePattern(this string value, string pattern)
        {
            if (!value.IsSet() || !pattern.IsSet())
                return value;
            int start;
            while ((start = value.IndexOf(pattern, StringComparison.Ordinal)) >= 0)
            {
                int end = value.IndexOf('&', start + pattern.Length);
                value = end < 0 ? value.Substring(0, start) : value.Remove(start, end - start);
            }
            return value;
        }

        /// <summary>The session id carried in a calling-session marker ("=ID", ":ID" or "ID", up to '&amp;' or '#').</summary>
        public static SessionId FetchSessionId(this string value)
        {
            if (!value.IsSet())
                return null;
            string id = value.TrimStart('=', ':');
            int end = id.IndexOfAny(new[] { '&', '#' });
            if (end >= 0)
                id = id.Substring(0, end);
            return id.IsSet() ? new SessionId(id) : null;
        }
    }

    public static class EnumExtensionMethods
    {
        /// <summary>The enum member named by <paramref name="value"/> (case-insensitive), else <paramref name="defaultValue"/>.</summary>
        public static T Parse<T>(T defaultValue, object value) where T : struct
        {
            T result;
            string text = value == null ? null : value.ToString().Trim();
            return text.IsSet() && Enum.TryParse(text, true, out result) && Enum.IsDefined(typeof(T), result) ? result : defaultValue;
        }

        /// <summary>The L-shape mode of an EPCM mode: the host's one mapping (model.api.runtime's ToLsapiNavMode extension).</summary>
        public static LsapiNavMode ToLsapiNavMode(EpcmNavMode mode)
        {
            return mode.ToLsapiNavMode();
        }
    }

    public static class ConvertUtils
    {
        public static string UrlEncode(string value) { return value == null ? null : Uri.EscapeDataString(value); }

        public static string UrlDecode(string value) { return value == null ? null : HttpUtility.UrlDecode(value); }

        public static NameValueCollection ParseQueryString(string query, bool urlEncoded)
        {
            query = (query ?? "").TrimStart('?');
            var result = new NameValueCollection();
            foreach (string part in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string name = eq < 0 ? part : part.Substring(0, eq);
                string value = eq < 0 ? "" : part.Substring(eq + 1);
                result.Add(urlEncoded ? name : UrlDecode(name), urlEncoded ? value : UrlDecode(value));
            }
            return result;
        }

        public static string Base64Encode(string value) { return value == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(value)); }

        public static string Base64Decode(string value) { return value == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(value)); }

        public static string EncodeForXml(string value) { return value == null ? null : SecurityElement.Escape(value); }

        /// <summary>A cookie or ticket value for traces: only its length shows.</summary>
        public static string SecureCookieString(string value) { return value == null ? "null" : "<" + value.Length + " chars>"; }

        /// <summary>The absolute URI of the string; null (with a warning) when it is none.</summary>
        public static Uri CreateUriAndDotEscape(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                Log.Warn("Not a valid URI: " + url);
                return null;
            }
            return uri;
        }
    }

    public static class DebugUtil
    {
        /// <summary>An exception deliberately ignored: traced at the verbose level.</summary>
        public static void IgnoreException(Exception e, string message)
        {
            Log.Verbose(e, "Ignored: " + message);
        }
    }

    /// <summary>Reads values below one registry root.</summary>
    public class Registry
    {
        private readonly Microsoft.Win32.RegistryKey _root;
        private readonly bool _readOnly;

        public Registry(Microsoft.Win32.RegistryKey root, bool readOnly)
        {
            _root = root;
            _readOnly = readOnly;
        }

        /// <summary>The string value, or null when the key or value is missing.</summary>
        public string GetString(string keyPath, string valueName)
        {
            try
            {
                using (var key = _root.OpenSubKey(keyPath, !_readOnly))
                    return key == null ? null : key.GetValue(valueName) as string;
            }
            catch (Exception e)
            {
                Log.Verbose(e, "Registry not readable: " + keyPath);
                return null;
            }
        }
    }
}
