using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.search
{
    /// <summary>
    /// Accesses backend webservices to get search results.
    /// </summary>
    public static class TransactionWebservice
    {
        /// <summary>
        /// Category element names looked up anywhere in the reply; each one wraps its own URL
        /// template and APPLICATIONS list.
        /// </summary>
        private const string WEB_DYNPRO_ABAPS = "WEB_DYNPRO_ABAPS";
        private const string FPM_SAVED_SEARCHES = "FPM_SAVED_SEARCHES";

        /// <summary>
        /// Last ABAP query.
        /// </summary>
        private static volatile AbapNodes _lastAbapQuery = new AbapNodes();
        /// <summary>
        /// Read without locking; a search running at the same time may replace the cached result
        /// after this is read.
        /// </summary>
        public static AbapNodes LastQuery => _lastAbapQuery;

        /// <summary>
        /// An existing <see cref="AbapNodes"/> instance <see cref="LastQuery"/> may be reused if <paramref name="newQuery"/> only adds new
        /// characters to the existing query.
        /// </summary>
        /// <param name="newQuery">New query from connection search</param>
        /// <param name="connection">Connection on which to query for application or launchpad matches</param>
        /// <returns><see langword="true"/> if existing result set may be reused, <see langword="false"/> otherwise</returns>
        private static bool CanReuseLastQuery(string newQuery, Connection connection)
        {
            // An empty or null query never reuses the cache, so it falls through to the length
            // check in the caller.
            if (!newQuery.IsSet()) return false;

            // even if new query starts with old one and nearly all results start with new query (at least one), new results may exist which
            // the previous backend call did not retrieve (e.g. because only 50 entries with correct prefix are sent to client)
            if (_lastAbapQuery.HasMoreItems) return false;
            // The new query must extend the cached one and target the same connection.
            bool startsWith = newQuery.StartsWith(_lastAbapQuery.Query, StringComparison.Ordinal) && _lastAbapQuery.Connection.Equals(connection);
            bool reusable = false;
            // case ignored as long as ABAP-WS does not ignore case as well, unfortunately this is SAP's decision and no configuration
            foreach (Node node in _lastAbapQuery)
            {
                // One matching transaction code is enough, so the loop stops at the first hit.
                if (reusable) break;
                // Only transaction nodes with a code count; web application and saved search nodes
                // never make a result reusable.
                if (!(node is AbapTransactionNode transaction) || transaction.TransactionCode == null) continue;
                if (transaction.TransactionCode.ToLowerInvariant().StartsWith(newQuery.ToLowerInvariant()))
                {
                    reusable = true;
                }
            }
            // Both conditions must hold. For example, a cache for "va" can serve "va0" only if
            // some cached code starts with "va0", ignoring case.
            return startsWith && reusable;
        }

        /// <summary>
        /// Matches for ABAP transaction codes.
        /// </summary>
        /// <param name="query">Query to match in the beginning of the transaction code</param>
        /// <param name="connection">Connection a match should be resolved for (may be <see langword="null"/>, then an
        /// empty result will be returned)</param>
        /// <param name="ct">Cancellation token for REST call</param>
        public static async Task<AbapNodes> MatchAbapTransactions(string query, Connection connection, CancellationToken ct)
        {
            using (new Footprint(null, "query=", query))
            {
                // Checked before the length and null checks, so a reused result is returned even
                // for a null connection only if the cache came from a null connection.
                if (CanReuseLastQuery(query, connection)) return LastQuery;

                AbapNodes nodes = new AbapNodes();
                // Queries of zero or one character are not sent to the backend and return an empty
                // set, which still replaces the cache below.
                if (query == null || query.Length <= 1 || connection == null) return nodes;

                // match current transactions in backend ABAP-WS
                string connectionUrl = connection.Url;
                // Ensures the relative service path is appended after a single slash.
                if (!connectionUrl.EndsWith("/")) connectionUrl += "/";
                try
                {
                    string defaultNWBCContext = null;
                    string servicePath = null;
                    // get default NWBC context URL parameter from connection
                    if (connection is HttpConnection httpConnection)
                    {
                        defaultNWBCContext = httpConnection.GetSysParamValue(SystemInfoParamT.DEFAULT_NWBC_CONTEXT);
                        servicePath = httpConnection.GetSysParamValue(SystemInfoParamT.NWBC_SEARCH_SERVICE_PATH);
                    }
                    // The configured search path wins; without it the default API path is used.
                    if (servicePath.IsSet())
                    {
                        connectionUrl += servicePath;
                    }
                    else
                    {
                        connectionUrl += "~api/GetQueriedApplications";
                    }
                    // Wildcards on both sides, so the backend matches the text anywhere; the
                    // prefix rule for reuse is applied on the client.
                    RuntimeUtil.AddOrReplaceUrlParameter(ref connectionUrl, "query", "*" + query + "*");
                    // The context value is appended raw after "&", so it must already be in
                    // "name=value" form.
                    connectionUrl += defaultNWBCContext.IsSet() ? "&" + defaultNWBCContext : "";
                    // handle multi connections - use session connection backing object
                    if (connection is SubConnection)
                    {
                        // Sub connections share a backing session, so the client must be sent
                        // explicitly to reach the right one.
                        RuntimeUtil.AddOrReplaceUrlParameter(ref connectionUrl, "sap-client", connection.Client);
                    }
                    if (connection is HttpConnection && ((HttpConnection)connection).Language.IsSet())
                        RuntimeUtil.AddOrReplaceUrlParameter(ref connectionUrl, "sap-language", ((HttpConnection)connection).Language);

                    Log.Debug("Calling ABAP-WS: ", connectionUrl);
                    string response;
                    bool isOk;
                    // Waits up to 120000 ms, that is two minutes, unless the token is cancelled
                    // first.
                    using (WebUtil.ResponseData responseData = await WebUtil.SendHttpRequestAsync(connectionUrl, connection, "GET",
                               false, //isPost
                               null, //sapSsoToken
                               false, //isAsync 
                               120000, //timeout
                               true, //handleCertificates,
                               false, //isSapLogoff
                               true, //useSystemCredentials
                               true, ct, true, false))
                    {
                        isOk = responseData.IsSuccessful;
                        response = responseData.ContentString;
                    }

                    // A failed or empty reply leaves the empty set, which is still cached below.
                    if (isOk && response.IsSet())
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        StringReader stringReader = new StringReader(response);
                        XmlReaderSettings settings = new XmlReaderSettings
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            ValidationType = ValidationType.None
                        };
                        // DTDs are ignored and no external resolver is set, so the reply cannot
                        // make the parser fetch external content.
                        using (XmlReader reader = XmlReader.Create(stringReader, settings))
                        {
                            xmlDocument.XmlResolver = null;
                            xmlDocument.Load(reader);
                                
                            nodes = ParseAbapTransactionWebService(xmlDocument, connection);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The web error may be the exception itself or wrapped once inside it; the log
                    // shows its message when there is one.
                    WebException wex = ex as WebException ?? ex.InnerException as WebException;
                    Log.Warn("Failed to query for applications: " + connectionUrl + " (" + (wex ?? ex).Message + ")");
                    WebUtil.LogBodyOfWebException(wex, true);
                }

                // set query and Connection to the result so that it may be reused in case the next query only extends it
                nodes.Query = query;
                nodes.Connection = connection;
                // Runs after success, failure and empty replies alike, so a failed search is also
                // cached under its query.
                _lastAbapQuery = nodes;
                
                return nodes;
            }
        }

        /// <summary>
        /// Selects transaction information in given <paramref name="xmlDocument"/> and creates a set of matches for
        /// <paramref name="connection"/>.
        /// Can be used for ABAP transactions as well as for Launchpad applications since result format of
        /// webservice is the same.
        /// No query matching or ordering is done here.
        /// </summary>
        /// <param name="xmlDocument">XML representing transaction and link results</param>
        /// <param name="connection">Connection to create matches on</param>
        private static AbapNodes ParseAbapTransactionWebService(XmlDocument xmlDocument, Connection connection)
        {
            using (new Footprint())
            {
                AbapNodes matches = new AbapNodes();

                // A disconnected connection yields an empty result even when the reply holds hits.
                if (connection == null || connection.Status.State != ConnectionState.Connected)
                {
                    Log.Debug("Not connected.");
                    return matches;
                }

                if (connection.Type != ConnectionType.ABAP_GUI)
                {
                    return matches;
                }
                // Keeps only scheme, host and port; the URL templates in the reply carry the path.
                string connectionUrl = new Uri(connection.Url).GetLeftPart(UriPartial.Authority);
                if (connectionUrl.EndsWith("/"))
                {
                    connectionUrl = connectionUrl.Substring(0, connectionUrl.Length - 1);
                }

                // Only the element's presence matters, not its content.
                XmlNode possiblyMoreHits = xmlDocument.SelectSingleNode("descendant::POSSIBLY_MORE_HITS");
                if (possiblyMoreHits != null)
                {
                    matches.HasMoreItems = true;
                }

                try
                {
                    XmlNode trNode = xmlDocument.SelectSingleNode("descendant::TRANSACTIONS");
                    // A reply without TRANSACTIONS throws here; the outer catch logs it and the
                    // other categories are still parsed.
                    XmlNode urlNode = trNode.SelectSingleNode("URL");
                    string linkUrl = urlNode.InnerText;
                    XmlNode nodes = trNode.SelectSingleNode("APPLICATIONS");
                    if (nodes != null)
                    {
                        Log.Verbose("Matching SAP GUI transactions:");
                        foreach (XmlNode node in nodes.ChildNodes)
                        {
                            // A bad entry is logged and skipped so the remaining entries still
                            // load.
                            try
                            {
                                XmlNode nameNode = node.SelectSingleNode("descendant::NAME");
                                string linkTitle = nameNode.InnerText;
                                XmlNode descNode = node.SelectSingleNode("descendant::DESCRIPTION");
                                string desc = descNode?.InnerText;
                                // Shown as "Description (NAME)", or just NAME when there is no
                                // description.
                                string linkDesc = desc.IsSet() ? desc + " (" + linkTitle + ")" : linkTitle; 
                                // The template's "@URL_TOKEN@" is replaced by the name, for
                                // example a name of VA01 gives ".../VA01" after the host.
                                AbapTransactionNode abapTransactionNode = AbapTransactionNode.Create(connection, linkDesc, linkTitle, connectionUrl + linkUrl.Replace("@URL_TOKEN@", linkTitle));
                                matches.Add(abapTransactionNode);
                                Log.Verbose("\t", linkDesc);
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(ex, "Failed to parse transaction node: " + node);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "Failed to parse transactions");
                }

                // parse websynproApps and FPM Searches of EPSP portal
                //                    <APPLICATIONS>
                //                      <APPLICATION>
                //                        <NAME>CRM_COMPARE_N</NAME>
                //                        <DESCRIPTION>ABAP WebDynpro Application</DESCRIPTION>
                //                        <URL_TOKEN>CRM_COMPARE_N</URL_TOKEN>
                //                      </APPLICATION>
                //                      <APPLICATION>
                //                        <NAME>CRM_COMPARE_N_START</NAME>
                //                        <DESCRIPTION>ABAP WebDynpro Application</DESCRIPTION>
                //                        <URL_TOKEN>CRM_COMPARE_N_START</URL_TOKEN>
                //                      </APPLICATION>
                //
                ParseWebdynProAppsOrFPMSearches(connection, matches, connectionUrl, xmlDocument, WEB_DYNPRO_ABAPS);

                // parse websynproApps and FPM Searches of ABAP systems hosting EPS
                //                    <FPM_SAVED_SEARCHES>
                //                      <URL>http://uiserver:50000/nwbc/strict/model?fiori2=false&sap-client=100&sapsso=0</URL>
                //                      <APPLICATIONS>
                //                        <APPLICATION>
                //                          <ID>000D3A28BD600FD0BB9938F2CE6F2774</ID>
                //                          <NAME>CRM_NOTES_COUNT</NAME>
                //                          <DESCRIPTION>All Open Notes</DESCRIPTION>
                //                          <URL_TOKEN>CRM_NOTES_COUNT</URL_TOKEN>
                //                        </APPLICATION>
                //                      </APPLICATIONS>
                //                    </FPM_SAVED_SEARCHES>
                ParseWebdynProAppsOrFPMSearches(connection, matches, connectionUrl, xmlDocument, FPM_SAVED_SEARCHES);

                // When the backend flags more hits, the last parsed entry is dropped; on an empty
                // set RemoveAt(-1) throws.
                if (matches.HasMoreItems)
                {
                    matches.RemoveAt(matches.Count - 1);
                }

                return matches;
            }
        }

        /// <summary>
        /// Shared by web application and saved search parsing; a failure in one category does not
        /// stop the other.
        /// </summary>
        private static void ParseWebdynProAppsOrFPMSearches(Connection connection, AbapNodes matches, string connectionUrl, XmlDocument xmlDocument, string category)
        {
            try
            {
                XmlNode appsNode = xmlDocument.SelectSingleNode("descendant::" + category);
                if (appsNode != null)
                {
                    XmlNode urlNode = appsNode.SelectSingleNode("URL");
                    // A category without a URL template yields no entries.
                    if (urlNode != null)
                    {
                        string linkUrl = urlNode.InnerText;
                        XmlNode nodes = appsNode.SelectSingleNode("APPLICATIONS");
                        if (nodes != null)
                        {
                            Log.Verbose("Matching transactions or applications or fpm searches:");
                            foreach (XmlNode node in nodes.ChildNodes)
                            {
                                try
                                {
                                    XmlNode nameNode = node.SelectSingleNode("descendant::NAME");
                                    // Entries without NAME are skipped silently.
                                    if (nameNode != null)
                                    {
                                        string linkTitle = nameNode.InnerText;
                                        XmlNode descNode = node.SelectSingleNode("descendant::DESCRIPTION");
                                        string desc = descNode?.InnerText;
                                        // Without a description the text starts with a space, for
                                        // example " (CRM_NOTES_COUNT)".
                                        string linkDesc = desc.IsSet() ? desc + (linkTitle != null ? " (" + linkTitle + ")" : "") : (linkTitle != null ? " (" + linkTitle + ")" : "");
                                        XmlNode urlTokenNode = node.SelectSingleNode("descendant::URL_TOKEN");
                                        // URL_TOKEN fills the template when present; otherwise the
                                        // name is used.
                                        string urlToken = urlTokenNode != null ? urlTokenNode.InnerText : linkTitle;
                                        // The title always gets the "QL:" prefix once, so an
                                        // already prefixed name is kept as it is.
                                        linkTitle = linkTitle.StartsWith("QL:") ? linkTitle : "QL:" + linkTitle;
                                        AbapWebDynproNode abapWebDynproNode = new AbapWebDynproNode(connection, linkDesc, linkTitle, connectionUrl + linkUrl.Replace("@URL_TOKEN@", urlToken));
                                        matches.Add(abapWebDynproNode);
                                        Log.Verbose("\t", linkDesc);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.LogException(ex, "Failed to parse node: " + node);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Failed to parse " + category);
            }
        }
    }
}
