/*
 * Turns the server's system-information XML into four parts: Configuration, UserInfo,
 * ServerCachingInfo and a list of WhiteList entries. Parse walks the XML as a flat stream,
 * remembering the latest element name as a key and pairing it with the next text node. A section's
 * opening tag clears the collected pairs, and its closing tag hands them to that section's
 * Initialize factory. The white list instead is read by WhiteList.Parse from the same reader. The
 * ToString overloads chain the sections' own StringBuilder renderers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using com.sap.nw.nwbc.httpruntime.navigation.portal;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.systeminfo {
    public class SystemInfo {
        private static readonly string kABAPXML_CONFIGURATION = "CONFIGURATION";
        private static readonly string kABAPXML_USERINFO = "USER_INFO";
        private static readonly string kABAPXML_WHITELIST = "WHITE_LIST";
        private static readonly string kABAPXML_GENERAL_BUFFER_INFO = "GENERAL_BUFFER_INFO";

        private Configuration _configuration;
        private UserInfo _userInfo;
        private List<WhiteList> _whiteList;
        private ServerCachingInfo _serverCachingInfo;

        #region Constructors

        /// <summary>
        /// creates an object from empty dictionaries
        /// </summary>
        public SystemInfo() {
            // Every section starts from its factory's empty-input result, so a section missing
            // from the XML keeps these defaults. The white list stays null unless WHITE_LIST is
            // present.
            Dictionary<String, String> empty = new Dictionary<String, String>(0);

            _userInfo = UserInfo.Initialize(empty);
            _configuration = Configuration.Initialize(empty);
            _serverCachingInfo = ServerCachingInfo.Initialize(empty);
        }

        #endregion

        #region Properties

        /// <summary>
        /// provides the logged in NWBC user_name and there entitlements.
        /// </summary>
        public UserInfo UserInfo {
            get { return _userInfo; }
        }

        /// <summary>
        /// provides the environment in which the NWBC is running.
        /// </summary>
        public Configuration Configuration {
            get { return _configuration; }
        }

        /// <summary>
        /// provides the server caching information.
        /// </summary>
        public ServerCachingInfo ServerCachingInfo {
            get { return _serverCachingInfo; }
        }

        /// <summary>
        /// provides the white list entries sent by the server.
        /// </summary>
        public List<WhiteList> WhiteListEntries {
            get { return _whiteList; }
        }


        public NavigationURLPrefix URLPrefix { get; set; }
        #endregion

        #region Debug/Utility functions

        public override String ToString() {
            return ToString(null).ToString();
        }

        /// <summary>
        /// Writes Configuration, UserInfo and ServerCachingInfo into one builder in that order; the
        /// white list and URLPrefix are not written.
        /// </summary>
        public StringBuilder ToString(StringBuilder output) {
            if (output == null)
                output = new StringBuilder(1024);

            output.AppendLine("SystemInfo {");
            output = Configuration.ToString(output);
            output.AppendLine();
            output = UserInfo.ToString(output);
            output.AppendLine();
            output = ServerCachingInfo.ToString(output);
            output.Append("}");

            return output;
        }
        #endregion

        #region Parsing capability

        public static SystemInfo Parse(String xml) {
            Dictionary<String, String> properties = new Dictionary<String, String>();

            String key = null;

            SystemInfo result = new SystemInfo();

            try {
                XmlTextReader reader = new XmlTextReader(new global::System.IO.StringReader(xml));
                // A null resolver keeps the reader from fetching external entities or DTDs
                // referenced by the server's XML.
                reader.XmlResolver = null;

                while (reader.Read()) {
                    switch (reader.NodeType) {
                        case XmlNodeType.Element:
                            // The key is the name of the innermost open element, so for nested
                            // elements the text is stored under the inner name.
                            key = reader.Name;

                            if (kABAPXML_CONFIGURATION.Equals(key) || kABAPXML_USERINFO.Equals(key) || kABAPXML_GENERAL_BUFFER_INFO.Equals(key)) {
                                // Clearing at a section start keeps values from an earlier
                                // section, or from outside any section, out of the next one.
                                // Resetting key keeps the section tag itself from collecting text.
                                properties.Clear();
                                key = null;
                            }
                            else if (kABAPXML_WHITELIST.Equals(key)) {
                                result._whiteList = WhiteList.Parse(reader);
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (kABAPXML_CONFIGURATION.Equals(reader.Name)) {
                                // The shared dictionary is passed as it is and gets cleared at the
                                // next section start.
                                result._configuration = Configuration.Initialize(properties);
                            }
                            else if (kABAPXML_USERINFO.Equals(reader.Name)) {
                                result._userInfo = UserInfo.Initialize(properties);
                            }
                            else if (kABAPXML_GENERAL_BUFFER_INFO.Equals(reader.Name)) {
                                result._serverCachingInfo = ServerCachingInfo.Initialize(properties);
                            }
                            break;
                        case XmlNodeType.Text:
                            // The first text for a key wins: with
                            // <BASE_URL>a</BASE_URL><BASE_URL>b</BASE_URL> the value stays "a".
                            // Whitespace and CDATA nodes have other node types and are not
                            // collected.
                            if (key != null && !properties.ContainsKey(key))
                                properties.Add(key, reader.Value);
                            break;

                        case XmlNodeType.Attribute:
                        case XmlNodeType.Document:
                            break;
                    }
                }
            }
            catch (XmlException ex) {
                // Only XmlException is caught. Sections completed before the error keep their
                // parsed values, and the rest keep the constructor defaults. Exceptions thrown
                // inside a section's Initialize propagate to the caller.
                Log.LogException(ex, "Failed to parse XML! Server provides the following SystemInfo 'XML' data:[[[\r\n" + xml + "\r\n]]]");
            }
            return result;
        }
        #endregion
    }
}
