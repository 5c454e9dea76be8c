/*
 * Builds a record of server cache information from key/value pairs. Initialize copies the two
 * timestamps as text, parses the tag count and maximum request size as integers, and logs any key
 * it does not know. Parse failures fall back to per-field defaults, and ToString writes the record
 * as tab-separated lines for tracing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.systeminfo
{
    /// <summary>
    /// 
    /// This class is used to store buffer indormation aboute the virtual Tag Buffer
    /// and the server menu cache timestamp.
    /// </summary>
    public class ServerCachingInfo
    {
        #region Class Members

        #region init

        /// <summary>
        /// Private, so instances come only from Initialize.
        /// </summary>
        private ServerCachingInfo() { }

        /// <summary>
        /// Keys absent from inParams leave their property at null or 0, which differs from the
        /// parse fallbacks. A missing GUI_TAGS_COUNT gives 0, while an unreadable one gives -1.
        /// </summary>
        public static ServerCachingInfo Initialize(Dictionary<string, string> inParams)
        {
            ServerCachingInfo result = new ServerCachingInfo();
            foreach (KeyValuePair<string, string> pair in inParams)
            {
                switch (pair.Key)
                {
                    case "SAP_MENU_TIMESTAMP":
                        result.SapMenuTimeStamp = pair.Value;
                        break;
                    case "GUI_TAG_TIMESTAMP":
                        result.TagTimeStamp = pair.Value;
                        break;
                    case "GUI_TAGS_COUNT":
                        // Example: "25" gives 25, while "abc" or "99999999999" gives -1.
                        result.TagsCount = ParseABAPInt(pair.Value, -1);
                        break;
                    case "GUI_TAGS_MAX_REQUEST_SIZE":
                        // An unreadable size falls back to 10000 rather than 0.
                        result.TagsMaxRequestSize = ParseABAPInt(pair.Value, 10000);
                        break;
                    default:
                        Log.Warn("WaAaWwW! a new parameter from ABAP(GetSystemInfo->GENERAL_BUFFER_INFO): '" + pair.Key + "' = '{" + pair.Value + "}'");
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// Catches only format and overflow errors and returns the given default. Int32.Parse
        /// accepts surrounding whitespace and a leading sign, so " -5 " gives -5.
        /// </summary>
        private static int ParseABAPInt(string value, int defaultValue)
        {
            try
            {
                return Int32.Parse(value);
            }
            catch (FormatException e)
            {
                DebugUtil.IgnoreException(e, "Failed to parse to int: " + value);
            }
            catch (OverflowException e)
            {
                DebugUtil.IgnoreException(e, "Failed to parse to int: " + value);
            }
            return defaultValue;
        }

        #endregion

        #region access

        public string SapMenuTimeStamp { get; protected set; }
        public string TagTimeStamp { get; protected set; }

        public int TagsCount { get; protected set; }
        public int TagsMaxRequestSize { get; protected set; }

        #endregion

        #endregion

        #region Utils

        public override string ToString()
        {
            return ToString(null).ToString();
        }

        /// <summary>
        /// Appends to the caller's builder so several records can share one output, and starts a
        /// new one when given null. Null timestamps are skipped, while both counts are always
        /// written.
        /// </summary>
        public StringBuilder ToString(StringBuilder output)
        {
            if (output == null)
            {
                output = new StringBuilder(1024);
            }
            if (SapMenuTimeStamp != null)
            {
                output.Append("\t SapMenuTimeStamp:\t").AppendLine(SapMenuTimeStamp);
            }
            if (TagTimeStamp != null)
            {
                output.Append("\t TagTimeStamp:\t").AppendLine(TagTimeStamp);
            }
            output.Append("\t TagsCount:\t").Append(TagsCount).AppendLine();
            output.Append("\t TagsMaxRequestSize:\t").Append(TagsMaxRequestSize).AppendLine();

            return output;
        }

        #endregion
    }
}
