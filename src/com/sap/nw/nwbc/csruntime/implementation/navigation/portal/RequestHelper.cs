/*
 * Builds SOAP request bodies as strings for portal configuration and navigation web services, with
 * each public method returning or filling one complete envelope. ConfigWsFillBody derives an ALIAS
 * entry from the connection URL path. GetNavigationURLPrefix and GetSelectedPathTreeRequest fill a
 * PortalKeyValueEntryOut and let it serialize itself under the pns prefix, while GetNavigationTree
 * and GetDefaultTfoRequest write their entries inline. Request parameters reach the environment
 * through AddParamsAsParamValue or AddParamsAsNameValuePairs, which write the environment into the
 * caller's StringBuilder, so callers must open and close the environment element around those
 * calls. No state is kept between calls apart from one constant.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.navigation.portal;
namespace com.sap.nw.nwbc.csruntime.implementation.navigation.portal
{
    public class RequestHelper
    {
        /// <summary>
        /// Path prefix removed from the connection URL before the rest becomes the ALIAS value; it
        /// is stripped only when it matches at the very start of the path.
        /// </summary>
        private const String SlashIrj = "/irj";
     
        /// <summary>
        /// Returns the envelope through the out parameter rather than a return value. connectionUrl
        /// must be an absolute URI, because the Uri constructor throws on relative or malformed
        /// text. defaultNamespace picks which of two getInitialData namespaces is used.
        /// </summary>
        public static void ConfigWsFillBody(String connectionUrl, Boolean defaultNamespace, out String body)
        {
            Uri connectionUri = new Uri(connectionUrl);
            String irjAlias = connectionUri.PathAndQuery;
            if (irjAlias.StartsWith(SlashIrj))
                irjAlias = irjAlias.Substring(SlashIrj.Length);
            if (((irjAlias.Length > 0) && (irjAlias[0] == '/')))
                irjAlias = irjAlias.Substring(1);
            String ns = defaultNamespace ? "urn:ConfigurationWSSI" : "urn:ConfigurationWSVi";

            body = "";
            body += "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
            body += "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">";
            body += "  <soapenv:Body>";
            body += "    <getInitialData xmlns=\"" + ns + "\">";
            body += "	  <request>";
            // An empty alias omits the whole environment element, so the request element is sent
            // empty.
            if (irjAlias.Length > 0)
            {
            body += "		<ns6:environment xmlns:ns6=\"urn:com.sap.portal.configuration.ws.api\">";
            body += "		  <ns6:EnvEntry>";
            body += "			<ns6:key>ALIAS</ns6:key>";
            // The alias is XML-encoded because it comes from URL text that may contain characters
            // such as & or <.
            body += "			<ns6:value>" + ConvertUtils.EncodeForXml(irjAlias) + "</ns6:value>";
            body += "		  </ns6:EnvEntry>";
            body += "		</ns6:environment>";
            }
            body += "	  </request>";
            body += "    </getInitialData>";
            body += "  </soapenv:Body>";
            body += "</soapenv:Envelope>";
        }

        /// <summary>
        /// A null alias falls back to portal/, and a fixed user-agent string is sent alongside it
        /// in the environment. The request itself is built by the private overload with version 0.
        /// </summary>
        public static String GetNavigationURLPrefix(String urlAlias)
        {
            PortalKeyValueEntryOut env = new PortalKeyValueEntryOut();
            env.Add("UserAgentString", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.0.3705; .NET CLR 1.1.4322; .NET CLR 2.0.50727)");
            env.Add("UrlPathList", urlAlias == null ? "portal/" : urlAlias);
            return GetNavigationUrlPrefix(0, env);
        }

        /// <summary>
        /// enviroment.ToString(sb, "pns") writes its entries straight into sb, so the environment
        /// open and close tags must stay on either side of that call in this order.
        /// </summary>
        private static String GetNavigationUrlPrefix(int version, PortalKeyValueEntryOut enviroment)
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"> " +
                "<SOAP-ENV:Body>");
            sb.Append("<pns:getNavigationURLPrefix xmlns:pns='urn:NavigationWSVi'>");
            sb.Append("<ns1:request xmlns:ns1='urn:NavigationWSVi' xmlns:pns='urn:com.sap.portal.navigation.ws'>");
            sb.Append("<pns:version>").Append(version).Append("</pns:version>");
            sb.Append("<pns:environment>");
            enviroment.ToString(sb, "pns");
            sb.Append("</pns:environment>");
            sb.Append("</ns1:request>");
            sb.Append("</pns:getNavigationURLPrefix>");
            sb.Append("</SOAP-ENV:Body></SOAP-ENV:Envelope>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a getNavigationTree request with a fixed version, node limit, flags, attribute
        /// list and collections. Only the optional portal filter and the locale vary with the
        /// connection.
        /// </summary>
        public static String GetNavigationTree(HttpConnection connection)
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>");
            sb.Append("<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xs='http://www.w3.org/2001/XMLSchema'>");
            sb.Append("	<SOAP-ENV:Body>");
            sb.Append("		<wsns:getNavigationTree xmlns:wsns='urn:NavigationWSVi'>");
            sb.Append("			<wsns:requestParam xmlns:navns='urn:com.sap.portal.navigation.ws'>");
            sb.Append("				<navns:version>0</navns:version>");
            sb.Append("				<navns:aggregateCollection>false</navns:aggregateCollection>");
            sb.Append("				<navns:environment>");
            sb.Append("					<navns:KeyValueEntry><navns:name>MAXIMUM_NODES</navns:name><navns:value>").Append(100000).Append("</navns:value></navns:KeyValueEntry>");
            sb.Append("					<navns:KeyValueEntry><navns:name>com.sap.portal.navigation.ws.includePersonalize</navns:name><navns:value>true</navns:value></navns:KeyValueEntry>");
            sb.Append("					<navns:KeyValueEntry><navns:name>supportInitialNavNodesFilter</navns:name><navns:value>true</navns:value></navns:KeyValueEntry>");

            //adding portal filter param
            if (connection.PortalFilterId.IsSet())
                sb.Append("					<navns:KeyValueEntry><navns:name>filterViewIdList</navns:name><navns:value>;" + connection.PortalFilterId + ";</navns:value></navns:KeyValueEntry>");
            sb.Append("					<navns:KeyValueEntry><navns:name>com.sap.portal.navigation.ws.getInvisible</navns:name><navns:value>true</navns:value></navns:KeyValueEntry>");

            // The locale entry is added only when IsSet reports a value for the connection's
            // Language. The filter entry above follows the same pattern and wraps the id in
            // semicolons, so an id abc is sent as ;abc;.
            String locale = connection.Language;
            if (locale.IsSet())
            {
                sb.Append("					<navns:KeyValueEntry><navns:name>com.sap.portal.navigation.ws.locale</navns:name><navns:value>");
                sb.Append(locale);
                sb.Append("</navns:value></navns:KeyValueEntry>");
            }
            sb.Append("				</navns:environment>");
            // Names of node attributes requested for each node, and further down the collections,
            // each sent as a plain string element in the urn:java/lang namespace.
            sb.Append("				<navns:nodeAdditionalParams xmlns:jns='urn:java/lang'>");
            sb.Append("					<jns:String>ClientType</jns:String>");
            sb.Append("					<jns:String>com.sap.portal.navigation.IsLeaf</jns:String>");
            sb.Append("					<jns:String>com.sap.portal.navigation.Invisible</jns:String>");
            sb.Append("					<jns:String>com.sapportals.portal.navigation.Invisible</jns:String>");
            sb.Append("					<jns:String>com.sap.portal.navigation.MergeId</jns:String>");
            sb.Append("					<jns:String>com.sap.portal.navigation.Priority</jns:String>");
            sb.Append("					<jns:String>com.sapportals.portal.navigation.Priority</jns:String>");
            sb.Append("					<jns:String>com.sap.portal.navigation.detailedtree.clicklaunch</jns:String>");
            sb.Append("					<jns:String>com.sapportals.portal.navigation.FolderEntry</jns:String>");
            sb.Append("					<jns:String>com.sap.portal.navigation.ShowType</jns:String>");
            sb.Append("					<jns:String>com.sapportals.portal.navigation.Pictogram</jns:String>");
            sb.Append("					<jns:String>Technique</jns:String>");
            sb.Append("					<jns:String>GuiType</jns:String>");
            sb.Append("					<jns:String>CodeLink</jns:String>");
            sb.Append("				</navns:nodeAdditionalParams>");
            sb.Append("				<navns:numberOfLevels>").Append(-1).Append("</navns:numberOfLevels>");
            sb.Append("				<navns:requiredCollections xmlns:jns='urn:java/lang'>");
            sb.Append("					<jns:String>com.sap.portal.collection.see_also</jns:String>");
            sb.Append("					<jns:String>com.sap.portal.collection.related_navigation</jns:String>");
            sb.Append("					<jns:String>com.sap.portal.collection.dynamic_views</jns:String>");
            sb.Append("				</navns:requiredCollections>");
            sb.Append("			</wsns:requestParam>");
            sb.Append("		</wsns:getNavigationTree>");
            sb.Append("	</SOAP-ENV:Body>");
            sb.Append("</SOAP-ENV:Envelope>");
            return sb.ToString();
        }

        /// <summary>
        /// The body depends on the runtime type of requestData. An OBNResolvingRequest takes the
        /// OBN branch, and any other value is cast to NavTargetResolvingRequest, which throws
        /// InvalidCastException for other subtypes. portalRelease only decides whether
        /// aggregateCollection is sent.
        /// </summary>
        public static String GetSelectedPathTreeRequest(NavigationResolvingRequest requestData, String sourceNodeId, String targetNodeId, String portalRelease)
        {
            StringBuilder sb = new StringBuilder(4096);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
				"<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
				"xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"> " +
				"<soapenv:Body>");
            sb.Append("<getSelectedPathTree xmlns=\"urn:NavigationWSVi\">");
            sb.Append("<requestParam>");

            sb.Append("<ns1:version xmlns:ns1=\"urn:com.sap.portal.common.ppse\">0</ns1:version>");
            if (IsAggregateCollectionNeeded(portalRelease))
                sb.Append("				<ns2:aggregateCollection xmlns:ns2=\"urn:com.sap.portal.navigation.ws\">false</ns2:aggregateCollection>");

            // The environment element is opened here but closed inside each branch. The parameter
            // helpers write the environment entries into sb first, and only then does the branch
            // append the closing tag and the elements that follow.
            sb.Append("<pns:environment xmlns:pns=\"urn:com.sap.portal.navigation.ws\">");
            PortalKeyValueEntryOut env = new PortalKeyValueEntryOut();

            if (requestData is OBNResolvingRequest)
            {
                OBNResolvingRequest obnResolvingRequest = (OBNResolvingRequest)requestData;
                #region OBN Navigation
                // The mode is lower-cased once here and stays null when unset.
                // AddParamsAsParamValue relies on that null to choose the name-value path.
                String resolvingMode = obnResolvingRequest.ResolvingMode.IsSet() ? obnResolvingRequest.ResolvingMode.ToLowerInvariant() : null;

                // This entry reaches the request only on helper paths that end by calling
                // enviroment.ToString.
                env.Add("com.sap.portal.navigation.previousNavTarget", sourceNodeId);

                // adding parameters for OBN request
                AddParamsAsParamValue(sb, obnResolvingRequest, env, resolvingMode);

                sb.Append("</pns:environment>");
                sb.Append("<ns4:nodeAdditionalParams xmlns:ns4=\"urn:com.sap.portal.navigation.ws\"><ns5:String xmlns:ns5=\"urn:java/lang\">ClientType</ns5:String></ns4:nodeAdditionalParams>");

                // adding targetNodeId not null
                if (targetNodeId.IsSet())
                { // targetNodeId provided
                    // A supplied targetNodeId is used as given, only XML-encoded.
                    sb.Append("<ns6:targetNodeId xmlns:ns6=\"urn:com.sap.portal.navigation.ws\">").Append(ConvertUtils.EncodeForXml(targetNodeId)).Append("</ns6:targetNodeId>");
                }
                else
                { // then build targetNodeId
                    sb.Append("<ns6:targetNodeId xmlns:ns6=\"urn:com.sap.portal.navigation.ws\">OBN://BOTechnicalName="
                        + ConvertUtils.EncodeForXml(obnResolvingRequest.ObjectName));
                    sb.Append("/BOSystemAlias=").Append(ConvertUtils.EncodeForXml(obnResolvingRequest.SystemAlias));
                    sb.Append("/Operation=").Append(ConvertUtils.EncodeForXml(obnResolvingRequest.MethodName));
                    sb.Append("</ns6:targetNodeId>");
                }
                #endregion

            }
            else
            {
                NavTargetResolvingRequest navTargetResolvingRequest = (NavTargetResolvingRequest)requestData;

                #region SAPTargetNav
                // Nav-target requests always use the name-value form. If they carry no parameters,
                // the environment element stays empty.
                AddParamsAsNameValuePairs(sb, navTargetResolvingRequest, env);

                sb.Append("</pns:environment>");
                sb.Append("<ns4:nodeAdditionalParams xmlns:ns4=\"urn:com.sap.portal.navigation.ws\"><ns5:String xmlns:ns5=\"urn:java/lang\">ClientType</ns5:String></ns4:nodeAdditionalParams>");
                // Here targetNodeId is written as given, and no fallback target is built when it
                // is missing.
                sb.Append("<ns6:targetNodeId xmlns:ns6=\"urn:com.sap.portal.navigation.ws\">").Append(ConvertUtils.EncodeForXml(targetNodeId)).Append("</ns6:targetNodeId>");
                #endregion
            }
           
            sb.Append("</requestParam>");
            sb.Append("</getSelectedPathTree>");
            sb.Append("</soapenv:Body></soapenv:Envelope>");

            return sb.ToString();
        }
        
        /// <summary>
        /// Returns false only for the releases 700, 701 and 702, compared exactly. An unset release
        /// or any other value, such as 730, returns true and causes aggregateCollection to be
        /// added.
        /// </summary>
        private static Boolean IsAggregateCollectionNeeded(String portalRelease)
        {
            return portalRelease.IsSet() ? (!portalRelease.Equals("700") &&  !portalRelease.Equals("701") && !portalRelease.Equals("702")) : true;
        }

        /// <summary>
        /// Chooses how OBN parameters enter the environment. When the mode matches
        /// ResolvingModeSource, ignoring case, the mode is sent as the resolving scope and the
        /// parameter string goes in as one PARAM entry. When no mode is set and UnescapedParameters
        /// is set, the parameters are split into name-value pairs. Otherwise only the entries
        /// already in enviroment are written.
        /// </summary>
        private static void AddParamsAsParamValue(StringBuilder sb, OBNResolvingRequest obnResolvingRequest, PortalKeyValueEntryOut enviroment, String resolvingMode)
        {
            if (resolvingMode != null && resolvingMode.Equals(OBNResolvingRequest.ResolvingModeSource, StringComparison.CurrentCultureIgnoreCase))
            {
                enviroment.Add(PortalKeyValueEntryIn.ResolvingScope, resolvingMode);
                String param;
                if (obnResolvingRequest.ContainsParameters(out param, true))
                {
                    enviroment.Add("PARAM", param);
                }
                enviroment.ToString(sb, "pns");
            }
            else if (resolvingMode == null && obnResolvingRequest.UnescapedParameters.IsSet())
            {
                AddParamsAsNameValuePairs(sb, obnResolvingRequest, enviroment);
            }
            else
            {
                enviroment.ToString(sb, "pns");
            }
        }

        /// <summary>
        /// Splits a query-style parameter string into environment entries and then serializes
        /// enviroment into sb. When ContainsParameters finds no parameters, it returns before
        /// serializing, so nothing is written, including entries that were added earlier.
        /// </summary>
        private static void AddParamsAsNameValuePairs(StringBuilder sb, NavigationResolvingRequest requestData, PortalKeyValueEntryOut enviroment)
        {
            String parameters;
            if (!requestData.ContainsParameters(out parameters))
                return;


            String[] paramsArr = parameters.Split('&');
            if (paramsArr.Length != 0)
            {
                foreach (String param in paramsArr)
                {
                    // Splitting into at most two parts keeps any further = in the value. Example:
                    // a=1&b=x=y&c gives a→1 and b→x=y, while c is dropped because it has no =.
                    String[] paramArr = param.Split(new[] { '=' }, 2);
                    if (paramArr.Length == 2)
                        enviroment.Add(paramArr[0], paramArr[1]);
                }
            }
            else 
            {
                String[] parr = parameters.Split('=');
                if (parr.Length == 2)
                    enviroment.Add(parr[0], parr[1]);
            }
            enviroment.ToString(sb, "pns");
        }

        
        /**
         * Returns SOAP request for default TFO navigation
         */
        public static String GetDefaultTfoRequest(String systemAlias, String objectName, String obnParms, String methodName, String navSourceId, String userLocale)
        {
            // Chooses between two requests. A non-empty methodName produces getDefaultTFO with an
            // Operation element; otherwise getDefaultTarget is built, which has no Operation
            // element.
            StringBuilder sb = new StringBuilder();

            // navSourceId must not be null, since Contains is called on it. Replace removes every
            // pcd: occurrence, not just a leading one.
            if (navSourceId.Contains("pcd:"))
                navSourceId = navSourceId.Replace("pcd:", "");
            if (!String.IsNullOrEmpty(methodName))
            {
                sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
                    "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                    "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"> " +
                    "<soapenv:Body>");
                sb.Append("<getDefaultTFO>");
                sb.Append("<ns1:getDefaultTFO_1_param6 xmlns:ns1=\"http://obnwebservice.portal.sap.com\">");
                sb.Append("<ns2:Operation xmlns:ns2=\"http://obnwebservice.portal.sap.com\">").Append(ConvertUtils.EncodeForXml(methodName)).Append("</ns2:Operation>");
                sb.Append("<ns3:ObjectName xmlns:ns3=\"http://obnwebservice.portal.sap.com\">").Append(ConvertUtils.EncodeForXml(objectName)).Append("</ns3:ObjectName>");
                sb.Append("<ns4:SystemAlias xmlns:ns4=\"http://obnwebservice.portal.sap.com\">").Append(ConvertUtils.EncodeForXml(systemAlias)).Append("</ns4:SystemAlias>");
                sb.Append("<ns5:UserLocale xmlns:ns5=\"http://obnwebservice.portal.sap.com\">").Append(userLocale).Append("</ns5:UserLocale>");
                sb.Append("</ns1:getDefaultTFO_1_param6>");
                sb.Append("</getDefaultTFO>");
                sb.Append("</soapenv:Body>" +
                    "</soapenv:Envelope>");
            }
            else
            {
                sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                sb.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
                sb.Append("    <soapenv:Body>");
                sb.Append("          <getDefaultTarget>");
                sb.Append("                <ns1:getDefaultTarget_1_param7 xmlns:ns1=\"http://obnwebservice.portal.sap.com\">" +
                    "                     <ns3:ObjectName xmlns:ns3=\"http://obnwebservice.portal.sap.com\">").Append(ConvertUtils.EncodeForXml(objectName)).Append("</ns3:ObjectName>" +
                    "                     <ns4:SystemAlias xmlns:ns4=\"http://obnwebservice.portal.sap.com\">").Append(ConvertUtils.EncodeForXml(systemAlias)).Append("</ns4:SystemAlias>" +
                    "                    <ns5:UserLocale xmlns:ns5=\"http://obnwebservice.portal.sap.com\">").Append(userLocale).Append("</ns5:UserLocale>");
                sb.Append("                </ns1:getDefaultTarget_1_param7>");
                sb.Append("          </getDefaultTarget>");
                sb.Append("    </soapenv:Body>");
                sb.Append("</soapenv:Envelope>");
            }
            return sb.ToString();
        }
    }
}
