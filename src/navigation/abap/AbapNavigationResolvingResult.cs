/*
 * Turns the XML answer of a navigation resolve into a result object by walking it once with a
 * forward-only reader. Parse handles the top-level elements and hands POST_BODY and
 * NAVIGATION_ENTRY to ParsePostBody and ParseNavigationNode, which share the same reader and
 * consume up to their own end tag before control returns. The texts of other elements are kept in
 * locals until the walk ends. Then the resolved report type overrides the node's app type, and
 * CreateTargetNode wraps the parsed node, or a new temporary one, in an ObnNode with an absolute
 * URL. Broken XML becomes an error result carrying the parser's message.
 */
using System.IO;
using System.Xml;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.httpruntime.navigation.abap
{
    class AbapNavigationResolvingResult : NavigationResolvingResult
    {
        public static NavigationResolvingResult Parse(String xml, Connection connection)
        {
            Log.Debug("Parsing of resolving result is started ...");

            AbapNavigationResolvingResult navigationResolveResult = new AbapNavigationResolvingResult();

            // Holds the name of the most recent start tag, so each text node is attributed to the
            // element that opened last.
            String elementName = null;
            // Stays UNKNOWN unless a REPORT_TYPE text is read, and in that case the node's own app
            // type is left as it is.
            var resolvedReportType = AppType.UNKNOWN;
            // BACK is the default, and CreateTargetNode treats it as "no explicit mode", keeping
            // the target node's own mode.
            navigationResolveResult.NavigationMode = LsapiNavMode.BACK;
            // Kept until after the walk because the target node that receives the URL is built
            // only once the whole answer is read.
            String targetUrl = null;
            String resolvedRfcDestinationName = null;
            try
            {
                using (var reader = new XmlTextReader(new StringReader(xml)))
                {
                    // Disable DTD processing to avoid possible security risks
                    reader.DtdProcessing = DtdProcessing.Ignore;

                    while (reader.Read()) // Read until end of file
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Document:
                                // ignore document
                                break;
                            case XmlNodeType.Element: // The node is an element.
                                elementName = reader.Name;
                                // POST_BODY is read to its end tag by ParsePostBody, so its NAME
                                // and VALUE texts never reach the outer switch. An empty element has
                                // no end tag, so reading it would swallow the rest of the answer.
                                if ("POST_BODY".Equals(elementName) && !reader.IsEmptyElement)
                                {
                                    navigationResolveResult.Postbody = ParsePostBody(reader);
                                } else if ("NAVIGATION_ENTRY".Equals(elementName) && !reader.IsEmptyElement)
                                {
                                    // Sets TargetNode and AppType on the result while parsing;
                                    // CreateTargetNode later reads that TargetNode and replaces it
                                    // with an ObnNode.
                                    ParseAndSetTargetNode(reader, navigationResolveResult, connection);
                                }
                                break;
                            case XmlNodeType.EndElement:
                                // ignore end elements
                                break;
                            case XmlNodeType.Text: //Display the text in each element.
                                switch (elementName)
                                {
                                    case "TARGET_URL":
                                        targetUrl = reader.Value;
                                        break;
                                    case "REPORT_TYPE":
                                        resolvedReportType = NavigationNode.ParseReportType(reader.Value);
                                        break;
                                    case "CLIENT_TYPE":
                                        // this parameter is ignored
                                        break;
                                    // Flags follow the "X" convention: only the exact text "X"
                                    // gives true, and any other text gives false.
                                    case "ANSWER_CACHEABLE":
                                        navigationResolveResult.Cacheable = "X".Equals(reader.Value);
                                        break;
                                    case "SUSPEND_CURR_SESSION":
                                        navigationResolveResult.SuspendCurrentSession = "X".Equals(reader.Value);
                                        break;
                                    case "RESUME_LAST_SESSION":
                                        navigationResolveResult.ResumeLastSession = "X".Equals(reader.Value);
                                        break;
                                    case "UNRESOLVED_PORTAL_URL":
                                        navigationResolveResult.Unresolved = "X".Equals(reader.Value);
                                        break;
                                    case "MODE":
                                        // Empty or unparsable MODE text yields BACK rather than
                                        // failing the parse.
                                        navigationResolveResult.NavigationMode = ConvertToLsapiNavMode(reader);
                                        break;
                                    // Both tag spellings fill the same value, and the last one
                                    // read wins.
                                    case "SM59_RFC_DEST_NAME":
                                    case "SM59_RFC_DESTINATION_NAME":
                                        resolvedRfcDestinationName = reader.Value;
                                        break;
                                    default:
                                        break;
                                }
                                break;
                        }
                    }
                }
            } catch (XmlException ex)
            {
                // Also catches XmlExceptions that the sub-parsers log and rethrow, so any
                // malformed part of the answer yields an error result with no target node.
                Log.LogException(ex, "HttpRuntime: Failed to parse NavigationResolvingResult XML");
                return Error(ex.Message);
            }

            // Runs before CreateTargetNode so that the canvas app type set there comes from the
            // resolved report type.
            if (resolvedReportType != AppType.UNKNOWN)
            {
                // A conflicting app type from NAVIGATION_ENTRY is only logged, and the report type
                // wins.
                if (navigationResolveResult.AppType != AppType.UNKNOWN && !navigationResolveResult.AppType.Equals(resolvedReportType))
                {
                    Log.Warn("Different appTye in node and resolving result: node=", navigationResolveResult.AppType,
                        "resolve=", resolvedReportType);
                }
                navigationResolveResult.AppType = resolvedReportType;
            }

            Log.Debug("Parsing was enden and target node is getting created");
            // Replaces the parsed NavigationNode with the ObnNode built from it.
            navigationResolveResult.TargetNode = CreateTargetNode(navigationResolveResult, connection, targetUrl);
            // The RFC destination is applied only when SM59_RFC_DEST_NAME or
            // SM59_RFC_DESTINATION_NAME carried a non-empty value.
            if (BasicExtensionMethods.IsSet(resolvedRfcDestinationName) && (navigationResolveResult.TargetNode != null))
                navigationResolveResult.TargetNode.RfcDestinationSystemName = resolvedRfcDestinationName;

            return navigationResolveResult;
        }
        private static LsapiNavMode ConvertToLsapiNavMode(XmlTextReader reader)
        {
            try
            {
                // Parses the text as an EpcmNavMode and maps it to an LsapiNavMode; any exception
                // during this also falls back to BACK.
                return BasicExtensionMethods.IsSet(reader.Value) ? EnumExtensionMethods.ToLsapiNavMode(EnumExtensionMethods.Parse(EpcmNavMode.MENU, reader.Value)) : LsapiNavMode.BACK;
            }
            catch (Exception)
            {
                return LsapiNavMode.BACK;
            }
        }

        /// <summary>
        /// Assigned from ParsePostBody only for a non-empty POST_BODY element, which can itself
        /// return null when no pair had a NAME.
        /// </summary>
        public override Postbody Postbody { get; set; }

        private static void ParseAndSetTargetNode(XmlTextReader reader, AbapNavigationResolvingResult result, Connection connection)
        {
            // Null when the document ended before NAVIGATION_ENTRY closed, in which case the
            // result's AppType is left unchanged.
            NavigationNode navNode = ParseNavigationNode(reader, connection);
            result.TargetNode = navNode;
            if (navNode != null)
                result.AppType = navNode.AppType;
        }

        private static Node CreateTargetNode(NavigationResolvingResult navigationResolveResult, Connection connection, String url)
        {
            // Absolute URLs and missing URLs pass through unchanged; only a URL starting with "/"
            // is prefixed.
            String obnTargetUrl = url;
            // If url that has been retrieved from the navigation resolving result is relative then it has 
            // be concatenate based on the connection URL.  
            // Or it can happen that from ABAP code relative URL is sent in case when SMW0 alias is used with 
            // format because SMW0ConnectionHandlingFlags is used and by this way the connection URL is stripped to 
            // the special URL format like: '/sap/bc/webdynpro/sap/sap_atc_croaappclient_wda/~!APPLICATION_ID!~'. 
            if (BasicExtensionMethods.IsSet(obnTargetUrl) && obnTargetUrl.StartsWith("/"))
            {
                String hostPartOfURL;
                // The server's canonical URL is preferred over the connection URL as the source of
                // the host part.
                if (BasicExtensionMethods.IsSet(connection.GetSysParamValue(SystemInfoParamT.SERVER_CANONICAL_URL)))
                {
                    hostPartOfURL = connection.GetSysParamValue(SystemInfoParamT.SERVER_CANONICAL_URL);
                }
                else
                {
                    hostPartOfURL = connection.Url;
                }
                String baseURL = new Uri(hostPartOfURL).GetLeftPart(UriPartial.Authority);
                Log.Debug("Target url is concatinated based on connection url: " +
                        baseURL + " and target URL: " + obnTargetUrl);
                obnTargetUrl = baseURL + obnTargetUrl;
            }

            Node targetNode = navigationResolveResult.TargetNode;
            ObnNode target;
            if (targetNode == null)
            {
                Log.Debug("Creating new temp ObnNode");
                // no target node defined, create new temporary ObnNode
                target = new ObnNode(connection, "OBN:" + Guid.NewGuid());
            }
            else
            {
                Log.Debug("Target node is used in order to create ObnNode");
                // target node exists use it for creating ObnNode
                target = new ObnNode(targetNode);

                // copy epcm navigation mode
                target.Change.NavigationMode = navigationResolveResult.NavigationMode.Equals(LsapiNavMode.BACK) ? target.NavigationMode : navigationResolveResult.NavigationMode;
            }

            // Always overwrites the node's URL, setting it to null when the answer had no
            // TARGET_URL.
            target.Change.Url = obnTargetUrl;
            target.Change.CanvAppType = Enums.ToCanvasAppType(navigationResolveResult.AppType);
            Log.Debug("Target Node : " + target + "; with URL: " + target.Url);
            return target;
        }

        public static NavigationResolvingResult Error(String text)
        {
            // No navigation mode, flags or post body are set, so callers should check ErrorText
            // before using the rest.
            return new AbapNavigationResolvingResult { ErrorText = text, TargetNode = null };
        }

        /// <summary>
        /// Collects element name to text pairs until NAVIGATION_ENTRY closes, then builds the node
        /// from them. If the document ends first, it returns null; broken XML is logged and passed on.
        /// </summary>
        private static NavigationNode ParseNavigationNode(XmlReader reader, Connection connection)
        {
            // Keys are element names alone, so all nested elements of the entry are flattened into
            // one level of name to text pairs.
            Dictionary<string, string> map = new Dictionary<string, string>();
            String currentElementName = null;
            try
            {
                while (reader.Read()) // Read until end of file
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Document:
                            // ignore document
                            break;
                        case XmlNodeType.Element: // The node is an element.
                            currentElementName = reader.Name;
                            break;
                        case XmlNodeType.EndElement:
                            // The reader stays on this end tag, so Parse resumes with whatever
                            // follows the entry.
                            if ("NAVIGATION_ENTRY".Equals(reader.Name))
                            {
                                return ABAPNavigationTreeParser.ParseNode(map, connection);
                            }
                            break;
                        case XmlNodeType.Text: //Display the text in each element.
                            // As in the tree parser, the first text of a repeated tag is kept.
                            if (currentElementName != null && !map.ContainsKey(currentElementName))
                                map.Add(currentElementName, reader.Value);
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "Failed to parse XML");
                throw;
            }

            return null; // without valid response
        }

        public static Postbody ParsePostBody(XmlTextReader reader)
        {
            // Stays null until the first IHTTPNVP that had a NAME closes.
            Postbody postBody = null;
            String elementName = null;
            String name = null;
            String val = null;

            try
            {
                while (reader.Read()) // Read until end of file
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Document:
                            // ignore document
                            break;
                        case XmlNodeType.Element: // The node is an element.
                            elementName = reader.Name;
                            if ("IHTTPNVP".Equals(elementName))
                            { // start IHTTPNVP
                                // Resetting at each pair start keeps a pair without VALUE from
                                // inheriting the previous pair's value.
                                name = null;
                                val = null;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if ("POST_BODY".Equals(reader.Name))
                            {
                                return postBody;
                            }
                            else if ("IHTTPNVP".Equals(reader.Name))
                            {
                                // Pairs without a NAME are dropped. A pair with NAME "a" and VALUE
                                // "x y" adds the text "a=" followed by the URL-encoded "x y".
                                if (name != null)
                                {
                                    String parameter = name + "=" + ConvertUtils.UrlEncode(val);
                                    if (postBody == null) postBody = new Postbody(parameter);
                                    else postBody.Append(parameter);
                                }
                            }
                            break;
                        case XmlNodeType.Text: //Display the text in each element.
                            // Texts of any other element inside POST_BODY are ignored.
                            if ("NAME".Equals(elementName)) name = reader.Value;
                            else if ("VALUE".Equals(elementName)) val = reader.Value;

                            break;
                    }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "Failed to parse XML");
                throw;
            }

            // Reached only when the document ends before POST_BODY closes, and returns the pairs
            // collected so far.
            return postBody;
        }
    }
}
