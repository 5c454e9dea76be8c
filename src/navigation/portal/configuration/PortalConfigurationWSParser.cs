using System.Collections.Generic;
using System.IO;
using System.Xml;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.navigation.portal.configuration
{
	// CAN_IGNORE START
	public class PortalConfigurationWSParser
	// CAN_IGNORE END
	{
		/// <summary>
		/// Stored as the raw text, for example "2016-04-11T19:44:03.570000-04:00", with no date
		/// parsing.
		/// </summary>
		public string lastCacheCleaned { get; set; }

		/// <summary>
		/// A get/set method to manage a Dictionary variable that contains all version data.
		/// </summary>
		public Dictionary<string, string> versionData { get; set; }

		/// <summary>
		/// A get/set method to save a personalized welcome message.
		/// </summary>
		public string welcomeMessage { get; set; }

		/// <summary>
		/// A get/set method to save the current, maybe a personalized language.
		/// </summary>
		public string language { get; set; }

		/// <summary>
		/// Parse the Portalws.getInitialDataResponse XML file.
		/// Format of the XML is:
		/// <?xml version="1.0" encoding="UTF-8"?> //NOSONAR,NOPMD
		/// <soap-env:Envelope xmlns:soap-env="http://schemas.xmlsoap.org/soap/envelope/">
		///  <soap-env:Body>
		///   <ns1:getInitialDataResponse xmlns:ns1="urn:com.sapportals.portal.webservices:portalws:7.3εmp6:R7.3εmp6:7.0">
		///    <lastCacheCleaned xsi:type="dateTime" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">2016-04-11T19:44:03.570000-04:00</lastCacheCleaned>
		///    <userPortalRecord xmlns="">
		///     <mimeType xsi:type="xsd:string">text/html; charset=UTF-8</mimeType>
		///    </userPortalRecord>
		///    <versionData>
		///     <entries>
		///      <EnvEntry>
		///       <key>config.appname</key>
		///       <value>QCIC_TABSTRIP</value>
		///      </EnvEntry>
		///      <EnvEntry>
		///       <key>lang</key>
		///       <value>en</value>
		///      </EnvEntry>
		///     </entries>
		///   </versionData>
		///   <welcomeMsg xsi:type="xsd:string">Welcome</welcomeMsg>
		///   <lang xsi:type="xsd:string">en</lang>
		///  </ns1:getInitialDataResponse>
		/// </soap-env:Body>
		/// </soap-env:Envelope>
		/// </summary>
		/// <param name="xml"> xml A string that contains all text of the xml file.</param>
		/// <returns> PortalConfigurationWSParser A parser object that contains all contents of the xml file.</returns>
		public static PortalConfigurationWSParser Parse(string xml)
		{
			// Returns null only on malformed XML; otherwise every field not found in the reply
			// stays null.
			try
			{
				string currentTag = null;
				using (var reader = new XmlTextReader(new StringReader(xml)))
				{
					reader.DtdProcessing = DtdProcessing.Ignore;

					var result = new PortalConfigurationWSParser();

					while (reader.Read())
					{
						switch (reader.NodeType)
						{
							case XmlNodeType.Element:
								// currentTag is never cleared on end tags, so stray text after a
								// closing tag is credited to the last opened element.
								currentTag = reader.LocalName;
								switch (currentTag)
								{
									case "versionData":
										// ParseVersionData consumes the reader through the
										// versionData end tag, so its key and value tags never
										// reach the switch below.
										result.versionData = reader.IsEmptyElement ? new Dictionary<string, string>() : ParseVersionData(reader);
										break;
								}

								break;
							case XmlNodeType.EndElement:
								break;
							case XmlNodeType.Text:
								switch (currentTag)
								{
									case "lastCacheCleaned":
										result.lastCacheCleaned = reader.Value;
										break;
									case "welcomeMsg":
										result.welcomeMessage = reader.Value;
										break;
									case "lang":
										// The last lang text read wins.
										result.language = reader.Value;
										break;
								}

								break;
						}
					}

					return result;
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "Failed to parse XML! Server provides the following SystemInfo 'XML' data:[[[\r\n" + xml + "\r\n]]]");
			}

			return null;
		}

		/// <summary>
		/// A method to return info from the versionData section as a Dictionary.
		/// </summary>
		/// <param name="reader"> reader A XmlTextReader object that points to the XML file with all information.</param>
		/// <returns> Dictionary<string, string> A Dictionary object that contains:
		///  * key - key string
		///  * value - value string.
		/// </returns>
		public static Dictionary<string, string> ParseVersionData(XmlTextReader reader)
		{
			try
			{
				// Entries are pairs of key and value inside EnvEntry (or item) elements and are added
				// when each one closes.
				var result = new Dictionary<string, string>();
				string currentTag = null;
				string name = null;
				string value = null;
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Element:
							currentTag = reader.LocalName;
							switch (currentTag)
							{
								case "entries":
								case "key":
								case "value":
									break;
								case "item":
								case "EnvEntry":
									// Resetting here keeps one entry's key or value from carrying
									// into the next.
									name = null;
									value = null;
									break;
								default:
									Log.Debug("HttpRuntime: Portal -> ConfigurationWS -> VersionData: Unknown XMl Tag: [" + currentTag + "]");
									break;
							}

							break;
						case XmlNodeType.EndElement:
							switch (reader.LocalName)
							{
								case "item":
								case "EnvEntry":
									// Dictionary.Add throws ArgumentException for a repeated key
									// or a null name, and only XmlException is caught here.
									result.Add(name, value);
									break;
								case "versionData":
									// Returns on the versionData end tag, leaving the reader
									// positioned for the caller to go on.
									return result;
							}

							break;
						case XmlNodeType.Text:
							switch (currentTag)
							{
								case "key":
									name = reader.Value;
									break;
								case "value":
									value = reader.Value;
									break;
							}

							break;
					}
				}
			}
			catch (XmlException exception)
			{
				Log.LogException(exception, "HttpRuntime: Portal -> ConfigurationWS -> VersionData: Invalid XML");
				throw;
			}

			// Null comes back for input that ends before versionData closes; an XmlException goes on
			// to the caller.
			return null;
		}
	}
}
