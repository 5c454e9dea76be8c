/*
 * Finds the applications associated with a search query. GetAssociated first consults
 * AssociatedCache and only calls FetchWsResults on a miss. FetchWsResults builds a GET URL from
 * the connection URL, the service path, escaped query parameters and an optional context string,
 * then loads the XML reply. ParseResult handles only ABAP and SOLMAN connections and chooses a
 * parser based on query.Expand. The expanded form builds new nodes from the XML fields, while the
 * plain form looks up node IDs in the connection's existing tree. Failures are logged, and
 * whatever was parsed up to that point is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.api;
using System.Threading;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;

namespace com.sap.nw.nwbc.httpruntime.services
{
    public static class AssociatedWebservice
    {
        /// <summary>
        /// Adds "?" before the first parameter and "&amp;" before later ones, escaping only the
        /// value. For example, "h/svc" plus role "A B" gives "h/svc?role=A%20B", and then adding
        /// nodeid "n1" gives "h/svc?role=A%20B&amp;nodeid=n1".
        /// </summary>
        private static void AddUrlParameter(ref String url, String paramName, String newParamValue)
        {
            if (!url.Contains("?"))
            {
                url += "?";
                url += paramName + "=" + Uri.EscapeDataString(newParamValue);
            }
            else
            {
                url += "&";
                url += paramName + "=" + Uri.EscapeDataString(newParamValue);
            }
        }

        /// <summary>
        /// Returns null when the token is already cancelled. A cached list that is empty counts as
        /// a miss and is fetched again; a query cached without a list (null) sends no new request.
        /// </summary>
        public static async Task<List<Node>> GetAssociated(SearchParams query,CancellationToken ct)
        {
            List<Node> foundNodes = null;
            if (!ct.IsCancellationRequested)
            {
                // A hit returns the cached list without sending any request.
                foundNodes = AssociatedCache.GetFromCache(query);

                if (foundNodes == null || foundNodes.Count == 0)
                {
                    if (!ct.IsCancellationRequested && (foundNodes != null || !AssociatedCache.IsQueryInCache(query)))
                    {
                        foundNodes = await FetchWsResults(query, ct);
                    }
                }

                // Runs on every call not cancelled by now, cache hits included, and can store null
                // or an empty list for the query; the empty list of a request cancelled while it
                // ran is not stored, so the query is fetched again next time.
                if (!ct.IsCancellationRequested)
                    AssociatedCache.AddToCache(query, foundNodes);
            }

            return foundNodes;
        }

        /// <summary>
        /// Returns an empty list for an unset query, a cancelled token, a "javascript:" URL or a
        /// failed request. Returns null only when the connection URL is unset; GetAssociated then
        /// caches that null, so later calls for the same query send no request.
        /// </summary>
        private static async Task<List<Node>> FetchWsResults(SearchParams query, CancellationToken ct)
        {
            using (new Footprint(null, "query=", query))
            {
                List<Node> appNodes = new List<Node>();
                // we do not want to traverse config tree
                if (!query.IsSet || ct.IsCancellationRequested)
                {
                    return appNodes; // NWBC-5598
                }

                Connection connection = query.Connection;

                String connectionUrl = connection.Url;
                if (!connectionUrl.IsSet()) {
                    return null;
                }
                if (!connectionUrl.EndsWith("/")) {
                    connectionUrl += "/";
                }

                // The service path is appended as given, without escaping.
                connectionUrl += query.Service;

                if (query.Role.IsSet()) {
                    AddUrlParameter(ref connectionUrl, "role", query.Role);
                }

                if (query.NodeId.IsSet()) {
                    AddUrlParameter(ref connectionUrl, "nodeid", query.NodeId);
                }

                if (query.Wda.IsSet())
                {
                    AddUrlParameter(ref connectionUrl, "wda", query.Wda);
                }

                if (query.Transaction.IsSet())
                {
                    AddUrlParameter(ref connectionUrl, "tr", query.Transaction);
                }

                if (query.Url.IsSet())
                {
                    // Here we are protecting the ABAP backend against javascript URLs, see NWBC-5444
                    if (query.Url.StartsWith("javascript:"))
                    {
                        // The empty list returned here is cached by GetAssociated, but an empty
                        // list counts as a miss, so the same query is checked again on the next
                        // call.
                        Log.Warn("Query url scheme 'javascript:' is not supported. Skipping ABAP-WS call!");
                        return appNodes;
                    }
                    else
                    {
                        AddUrlParameter(ref connectionUrl, "url", query.Url);
                    }
                }

                if (query.Expand)
                {
                    AddUrlParameter(ref connectionUrl, "expand", "true");
                }

                // Special context parameter for history in start menu
                String defaultNWBCContext = null;
                HttpConnection httpConnection = connection as HttpConnection;
                if (httpConnection != null)
                {
                    defaultNWBCContext = httpConnection.GetSysParamValue(SystemInfoParamT.NWBC_CONTEXT);
                }
                // The context string is appended raw, without escaping, and always with a leading
                // "&".
                connectionUrl += defaultNWBCContext.IsSet() ? "&" + defaultNWBCContext : "";


#pragma warning disable SYSLIB0014
                try
                {
                    Log.Debug("Calling ABAP-WS: ", connectionUrl);
                    string response;
                    bool isOk;
                    // The token is passed along, so cancelling can abort the request; the status
                    // and body are read into locals before the response is disposed.
                    using (var responseData = await WebUtil.SendHttpRequestAsync(
                        connectionUrl, connection, "GET", false, null, false, 120000, true, false, true, true, ct))
                    {
                        isOk = responseData.IsSuccessful;
                        response = responseData.ContentString;
                    }

                    // If the request failed, the body is empty or the token was cancelled, nothing
                    // is parsed and the empty list is returned.
                    if (isOk && response.IsSet() && !ct.IsCancellationRequested)
                    {
                        var xmlDocument = new XmlDocument();
                        // With no resolver, external references in the reply are not fetched while
                        // loading.
                        xmlDocument.XmlResolver = null;

                        xmlDocument.LoadXml(response);

                        await ParseResult(xmlDocument, connection, appNodes, query.Expand);
                    }
                }
                catch (Exception ex)
                {
                    // The WebException may be thrown directly or wrapped as the inner exception;
                    // the log uses its message when found, otherwise the outer exception's.
                    WebException wex = ex as WebException ?? ex.InnerException as WebException;
                    Log.Warn("Failed to query for associated applications: " + connectionUrl + " (" + (wex ?? ex).Message + ")");
                    WebUtil.LogBodyOfWebException(wex);
                }
#pragma warning restore SYSLIB0014

                // ParseResult catches its own errors, so this list holds every node added before
                // any failure.
                return appNodes;
            }
        }

        private static async Task ParseResult(XmlDocument xmlDocument, Connection connection, List<Node> nodes, bool expanded)
        {
            using (new Footprint())
            {
                if (connection == null)
                {
                    Log.Debug("Connection is null, parsing of side panel nodes is not possible");
                    return;
                }

                // For other connection types the list stays empty, even after a successful
                // request.
                if (connection.Type != ConnectionType.ABAP && connection.Type != ConnectionType.SOLMAN)
                {
                    return;
                }

                try
                {
                    if (expanded)
                    {
                        // This is null for a connection that is not an HttpConnection; string
                        // concatenation then treats it as empty, so "/a/b" stays "/a/b".
                        String fullHostUrl = (connection as HttpConnection)?.GetSysParamValue(SystemInfoParamT.FULL_HOST_URL);

                        ParseExpandedNodes(xmlDocument, connection, nodes, fullHostUrl);
                    }
                    else
                    {
                        await ParseNodes(xmlDocument, connection, nodes);
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Failed to parse associated app");
                }
            }
        }

        private static void ParseExpandedNodes(XmlDocument xmlDocument, Connection connection, List<Node> nodes, String baseUrl)
        {
            // Each child of the first NODES element found anywhere in the document describes one
            // app.
            var appNodes = xmlDocument.SelectSingleNode("descendant::NODES"); // don't know why I can't access the root ("job"); is there a namespace attribute?

            if (nodes == null)
            {
                nodes = new List<Node>();
            }

            if (appNodes != null)
            {
                foreach (XmlNode node in appNodes.ChildNodes)
                {
                    try
                    {
                        XmlNodeList children = node.ChildNodes;

                        // Get values
                        CanvasAppType canvasAppType = CanvasAppType.UNKNOWN;
                        String description = null;
                        String url = null;
                        String text = null;
                        String objId = null;
                        bool isHidden = false;

                        // Children are matched by element name: unknown names are ignored, and if
                        // a name repeats, the last value wins.
                        foreach (XmlNode child in children)
                        {
                            String name = child.Name;

                            switch (name)
                            {
                                case "REPORT_TYPE":
                                    AppType appType = NavigationNode.ParseReportType(child.InnerText);
                                    canvasAppType = appType.ToCanvasAppType();
                                    break;
                                case "DESCRIPTION":
                                    description = child.InnerText;
                                    break;
                                case "TEXT":
                                    text = child.InnerText;
                                    break;
                                case "OBJECT_ID":
                                    objId = child.InnerText;
                                    break;
                                case "IS_HIDDEN":
                                    // Only the exact text "X" marks an entry hidden; empty or
                                    // other text counts as visible.
                                    isHidden = child.InnerText.IsSet() ? child.InnerText.Equals("X") : false;
                                    break;
                                case "URL":
                                    url = (child.InnerText.IsSet() && child.InnerText.StartsWith("/")) ? baseUrl + child.InnerText : child.InnerText;
                                    break;
                            }
                        }

                        if (!isHidden)
                        {
                            // Create node
                            MutableNode appNode = new MutableNode(connection, text, objId, url, canvasAppType);
                            nodes.Add(appNode);
                        }
                    }
                    catch (Exception e)
                    {
                        // A bad entry is logged and skipped, and the remaining entries are still
                        // processed.
                        Log.LogException(e, "Failed to parse associated app node: " + node);
                    }
                }
            }
        }


        private static async Task ParseNodes(XmlDocument xmlDocument, Connection connection, List<Node> nodes)
        {
            // Each child of NODE_IDS holds one node ID as its inner text.
            var appNodes = xmlDocument.SelectSingleNode("descendant::NODE_IDS");

            if (appNodes != null)
            {
                foreach (XmlNode node in appNodes.ChildNodes)
                {
                    try
                    {
                        string nodeId = node.InnerText;

                        // Lookups are awaited one at a time, so the results keep the XML order.
                        Node foundNode = await connection.FindNode(nodeId);

                        if (foundNode == null && connection is HttpConnection)
                        {
                            // NWBC-7248 Check for uniqueId to find the right node
                            foundNode = (connection as HttpConnection).FindNodeByUniqueId(nodeId);
                        }

                        // Hidden nodes are dropped even when found, and IDs that cannot be
                        // resolved are skipped silently.
                        if (foundNode != null && !foundNode.IsHidden)
                            nodes.Add(foundNode);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Failed to parse associated app node: " + node);
                    }
                }
            }
        }
    }
}
