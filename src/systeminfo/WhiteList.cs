/*
 * Represents one allowed address entry made of protocol, host, port and URL, all kept as text.
 * Entries come either from Create or from Parse, which walks a streaming XML reader. Each element
 * name becomes the current key, text nodes are stored under that key by SetValue, an item end tag
 * completes an entry, and the WHITE_LIST end tag stops reading. Private setters keep entries
 * unchangeable after they are built.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.systeminfo
{
    public class WhiteList
    {
        #region Class Members
        private const string kABAPXML_PROTOCOL = "PROTOCOL";
        private const string kABAPXML_HOST = "HOST";
        private const string kABAPXML_PORT = "PORT";
        private const string kABAPXML_URL = "URL";
		private const string kITEM = "item";
		private const string kWHITELIST = "WHITE_LIST";

        public static WhiteList Create(string protocol, string host, string port, string url)
        {
            WhiteList result = new WhiteList();
            result.Protocol = protocol;
            result.Host = host;
            result.Port = port;
            result.Url = url;
            return result;
        }

        /// <summary>
        /// Reads forward from the reader's current position and returns right after the WHITE_LIST
        /// end tag, leaving the reader there. Text is matched to the most recent start tag, so
        /// &lt;item&gt;&lt;HOST&gt;h&lt;/HOST&gt;&lt;PORT&gt;80&lt;/PORT&gt;&lt;/item&gt; yields
        /// Host "h" and Port "80". An entry whose item end tag never arrives is dropped. On
        /// malformed XML the error is logged and the items finished so far are returned.
        /// </summary>
        public static List<WhiteList> Parse(XmlTextReader reader)
		{
            List<WhiteList> result = new List<WhiteList>();
			WhiteList entry = new WhiteList();
			string key = null;

			try
			{
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							key = reader.Name;
							break;
						case XmlNodeType.EndElement:
							// Names are compared case-sensitively, so an end tag spelt differently
							// ends neither an entry nor the list.
							if (kITEM.Equals(reader.Name))
							{
								result.Add(entry);
								entry = new WhiteList();
							}
							else if (kWHITELIST.Equals(reader.Name))
							{
								return result;
							}
							break;
						case XmlNodeType.Text:
							// The reader reports whitespace between tags as a separate node type,
							// so only real text reaches SetValue.
							entry.SetValue(key, reader.Value);
							break;
						case XmlNodeType.Attribute:
							break;
						default:
							break;
					}
				}
			}
			catch (XmlException e)
			{
				Log.LogException(e, "HttpRuntime: Failed to parse SystemInfo-> White_List XML");
			}
			return result;
		}

        #endregion


        #region access

        public string Protocol
        {
            get;
            private set;
        }
        public string Host
        {
            get;
            private set;
        }
        public string Port
        {
            get;
            private set;
        }
        public string Url
        {
            get;
            private set;
        }

        #endregion

		#region Util

		/// <summary>
		/// Only set fields appear, each followed by two spaces, for example "  Host=h  Port=80  ".
		/// </summary>
		public override string ToString()
		{
			StringBuilder result = new StringBuilder();
			result.Append("  ");
			if (Protocol != null)
			{
				result.Append("Protocol=").Append(Protocol).Append("  ");
			}
			if (Host != null)
			{
				result.Append("Host=").Append(Host).Append("  ");
			}
			if (Port != null)
			{
				result.Append("Port=").Append(Port).Append("  ");
			}
			if (Url != null)
			{
				result.Append("Url=").Append(Url).Append("  ");
			}
			return result.ToString();
		}

		/// <summary>
		/// A key outside the four names is logged as an error and ignored. This includes null, when
		/// text comes before any element.
		/// </summary>
		private void SetValue(string key, string value)
		{
			switch (key)
			{
				case kABAPXML_PROTOCOL:
					Protocol = value;
					break;
				case kABAPXML_HOST:
					Host = value;
					break;
				case kABAPXML_PORT:
					Port = value;
					break;
                case kABAPXML_URL:
                    Url = value;
                    break;
				default:
					Log.Error("HttpRuntime: Parsing WhiteList: A new UNKNOWN parameter from ABAP (Service: GetSystemInfo->White_List): '" + key + "' = '" + value +"'");
					break;
			}
		}

		#endregion
	}
}
