/*
 * Gets the list of backend themes from an ABAP web service whose path comes from the connection's
 * system parameters. GetThemes calls FetchWsResults, which builds the GET URL, sends it, and loads
 * the XML reply with DTDs ignored. ParseResult checks that the connection is connected and of type
 * ABAP or SOLMAN before ParseThemes turns each THEMES child into a BackendTheme. Returns null when
 * the service path is unavailable; otherwise returns a list that is empty if the request or
 * parsing yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using com.sap.nw.nwbc.httpruntime.core;

namespace com.sap.nw.nwbc.httpruntime.services
{
    public static class ThemesService
    {
        private static async Task<List<BackendTheme>> FetchWsResults(HttpConnection connection)
        {
            using (new Footprint(null))
            {
                List<BackendTheme> themeList = new List<BackendTheme>();

                string connectionUrl = connection.Url;
                // The trailing slash makes the service path a separate segment after the
                // connection URL.
                if (!connectionUrl.EndsWith("/")) {
                    connectionUrl += "/";
                }

                // Get Service Path from backend
                string servicePath = connection.GetSysParamValue(SystemInfoParamT.ABAP_WS_GET_THEMES);
                if (!servicePath.IsSet())
                {
                    Log.Warn("Failed to query for themes: Get_Themes service is not availabel");
                    // Null tells the caller the service is not offered, unlike the empty list
                    // returned when a request fails.
                    return null;
                }

                connectionUrl += servicePath;
                // Special context parameter for history in start menu
                String defaultNWBCContext = connection.GetSysParamValue(SystemInfoParamT.NWBC_CONTEXT);
                // Appended with "&" after a query the service path already has, else with "?".
                connectionUrl += defaultNWBCContext.IsSet() ? (connectionUrl.Contains("?") ? "&" : "?") + defaultNWBCContext : "";


#pragma warning disable SYSLIB0014
                try
                {
                    Log.Debug("Calling ABAP-WS: ", connectionUrl);
                    string response;
                    bool isOk;
                    // GetThemes takes no cancellation token, so nothing here can cancel the
                    // request.
                    using (var responseData = await WebUtil.SendHttpRequestAsync(
                        connectionUrl, connection, "GET", false, null, false, 120000, true, false, true, true))
                    {
                        isOk = responseData.IsSuccessful;
                        response = responseData.ContentString;
                    }

                    // If the request failed or the body is empty, the empty list is returned
                    // without parsing.
                    if (isOk && response.IsSet())
                    {
                        var xmlDocument = new XmlDocument();

                        // Ignore skips a DOCTYPE instead of throwing on it, and no validation is
                        // performed.
                        var xmlReaderSettings = new XmlReaderSettings
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            ValidationType = ValidationType.None
                        };

                        using (var stringReader = new StringReader(response))
                        using (var reader = XmlReader.Create(stringReader, xmlReaderSettings))
                        {
                            xmlDocument.XmlResolver = null; // fortify fix NWBC-3225
                            xmlDocument.Load(reader);

                            ParseResult(xmlDocument, connection, themeList);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WebException wex = ex as WebException ?? ex.InnerException as WebException;
                    Log.Warn("Failed to query for themes: " + connectionUrl + " (" + (wex ?? ex).Message + ")");
                    WebUtil.LogBodyOfWebException(wex);
                }
#pragma warning restore SYSLIB0014

                return themeList;
            }
        }

        private static void ParseResult(XmlDocument xmlDocument, HttpConnection connection, List<BackendTheme> themeList)
        {
            using (new Footprint())
            {
                // A reply that arrives after the connection has left the CONNECTED state produces
                // an empty list.
                if (connection == null || connection.Status.State != ConnectionState.CONNECTED)
                {
                    Log.Debug("Not connected.");
                    return;
                }

                // Other connection types also leave the list empty.
                if (connection.Type != ConnectionType.ABAP && connection.Type != ConnectionType.SOLMAN)
                {
                    return;
                }

                try
                {
                    ParseThemes(xmlDocument, connection, themeList);
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Failed to parse associated app");
                }
            }
        }



        private static void ParseThemes(XmlDocument xmlDocument, HttpConnection connection, List<BackendTheme> themeList)
        {
            // Each child of the first THEMES element found anywhere in the document describes one
            // theme.
            var themesNode = xmlDocument.SelectSingleNode("descendant::THEMES"); // don't know why I can't access the root ("job"); is there a namespace attribute?

            if (themesNode != null)
            {
                foreach (XmlNode node in themesNode.ChildNodes)
                {
                    try
                    {
                        XmlNodeList children = node.ChildNodes;

                        // Get values
                        String id = null;
                        String url = null;
                        String name = null;

                        foreach (XmlNode child in children)
                        {
                            String childName = child.Name;

                            // Unknown child elements are ignored, and if a name repeats, the last
                            // value wins.
                            switch (childName)
                            {
                                case "ID":
                                    id = child.InnerText;
                                    break;
                                case "NAME":
                                    name = child.InnerText;
                                    break;
                                case "URL":
                                    url = child.InnerText;
                                    break;
                            }
                        }

                        // Only a missing NAME element gets the translated default; an empty NAME
                        // element keeps an empty name, while ID and URL may stay null.
                        if(name == null) {
                            name = Translation.Get(NwbcTextID.SH_CUSTOM_THEME_NAME);
                        }


                        BackendTheme backendTheme = new BackendTheme(id, name, url);
                        themeList.Add(backendTheme);
                    }
                    catch (Exception e)
                    {
                        // A failing entry is logged and skipped, and the remaining themes are
                        // still added.
                        Log.LogException(e, "Failed to parse associated app node: " + node);
                    }
                }
            }
        }


        /// <summary>
        /// Entry point; returns the fetch task without awaiting it.
        /// </summary>
        internal static Task<List<BackendTheme>> GetThemes(HttpConnection connection) {
                return FetchWsResults(connection);
            }
    }

}
