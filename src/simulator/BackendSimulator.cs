/*
 * Stands in for backend service calls. Once UseBackendSimulator is on, a single shared instance
 * checks a request URL against fixed service paths and answers with a stored response.
 * HandleRequest picks the service by matching the URL without regard to case and by the current
 * SimulationType, then hands off to one loader per service. Each loader uses a response string set
 * through SetBackendResponseString if one exists, else loads XML from a path set through
 * SetBackendResponsePath, else from a built-in default file, and returns it as text. A false
 * result means no simulated answer was produced.
 */
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.util.trace;
using System.Xml;
using com.sap.nw.nwbc.httpruntime.util;

namespace com.sap.nw.nwbc.httpruntime.simulator
{
    public class BackendSimulator
    {
        #region singleton

        /// <summary>
        /// Created on first read and shared afterwards, so settings made through one reference
        /// apply to every caller.
        /// </summary>
        public static BackendSimulator Instance
        {
            get
            {
                return _instance ?? (_instance = new BackendSimulator());
            }
        }
        
        
        #endregion

        /// <summary>
        /// Service markers, searched for as substrings of the request URL.
        /// </summary>
        const string sGetSystemInfo = "~api/GetSystemInfo";
        const string sGetNavigationTree = "~api/GetNavigationTree";
        const string sGetNavigationTrees = "~api/GetNavigationTrees";
        const string sResolveSystemAlias = "~api/ResolveSystemAlias";
        const string sEpcmDoNavigate = "~api/EPCM_DO_NAVIGATE";
        const string sEpcmDoObjectBasedNavigate = "~api/EPCM_DO_OBJECT_BASED_NAVIGATE";
        const string sGetGuiTag4Screen = "~api/get_gui_tags4screen";
        const string sResolveNavigation = "~api/RESOLVE_NAVIGATION";
        const string sTicketIssuer = "TicketIssuer";

        #region access
        public bool UseBackendSimulator { get; set; }
        /// <summary>
        /// Limits which service is simulated. All enables every service including object-based
        /// navigate, and None disables them all.
        /// </summary>
        public SimulationType SimulationType { get; set; }
        #endregion

        #region Internal Members

        /// <summary>
        /// Response text per type. In every loader it takes priority over _responsesAsPath.
        /// </summary>
        Dictionary<SimulationType, string> _responsesAsString = new Dictionary<SimulationType, string>();

        /// <summary>
        /// File paths per type, used only when no response string is stored for that type.
        /// </summary>
        Dictionary<SimulationType, string> _responsesAsPath = new Dictionary<SimulationType, string>();

        static BackendSimulator _instance = null;

        #endregion

        #region simulation functions

        /// <summary>
        /// If SENDING the match with the url: execute the simulator and give a wanted responce
        /// </summary>
        public bool HandleRequest(string url, string requestData, out string responseData, bool addSapClientAndNwbcContext)
        {
            // Set before any return, so the out value is an empty string rather than null when
            // nothing is simulated.
            responseData = "";

            // None turns simulation off even when UseBackendSimulator is true.
            if (!UseBackendSimulator || SimulationType == SimulationType.None)
            {
               return false;
            }

            if (SimulationType == SimulationType.All ||
                SimulationType == SimulationType.GetSystemInfo)
            {
                // ToUpper on both sides makes the match case-insensitive, so
                // "/x/~API/getsysteminfo?y" matches.
                if (url.ToUpper().Contains(sGetSystemInfo.ToUpper()))
                {
                    return GetSystemInfo(url, requestData, out responseData, addSapClientAndNwbcContext);
                }
            }
            if (SimulationType == SimulationType.All ||
                SimulationType == SimulationType.GetNavigationTrees)
            {
                // GetNavigationTrees is tested before GetNavigationTree because the singular
                // marker is a prefix of the plural one. In the other order, a URL for the plural
                // service would get the single-tree response under All.
                if (url.ToUpper().Contains(sGetNavigationTrees.ToUpper()))
                {
                    return GetNavigationTrees(url, requestData, out responseData, addSapClientAndNwbcContext);
                }
            }

            if (SimulationType == SimulationType.All ||
                SimulationType == SimulationType.GetNavigationTree)
            {
                if (url.ToUpper().Contains(sGetNavigationTree.ToUpper()))
                {
                    return GetNavigationTree(url, requestData, out responseData, addSapClientAndNwbcContext);
                }
            }

            if (SimulationType == SimulationType.All ||
                SimulationType == SimulationType.ResolveSystemAlias)
            {
                if (url.ToUpper().Contains(sResolveSystemAlias.ToUpper()))
                {
                    return ResolveSystemAlias(url, requestData, out responseData, addSapClientAndNwbcContext);
                }
            }


            // Object-based navigate is answered only under All, and its stored response is keyed
            // by All itself.
            if (SimulationType == SimulationType.All &&
                url.ToUpper().Contains(sEpcmDoObjectBasedNavigate.ToUpper()))
            {
                return GetEpcmDoObjectBasedNavigate(url, requestData, out responseData, addSapClientAndNwbcContext);
            }

            // False here means no enabled marker occurred in the URL.
            return false;
        }

        /// <summary>
        /// Returns true with stored or loaded XML text. On any load or parse failure it logs,
        /// returns false and leaves responseData empty.
        /// </summary>
        private bool GetSystemInfo(string url, string requestData, out string responseData, bool addSapClientAndNwbcContext)
        {
            using (new Footprint())
            {
                responseData = "";

                if (_responsesAsString.ContainsKey(SimulationType.GetSystemInfo))
                {
                    responseData = _responsesAsString[SimulationType.GetSystemInfo];
                    return true;
                }
                else
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        // With no resolver, XmlDocument does not fetch external DTDs or entities
                        // while loading.
                        doc.XmlResolver = null;

                        // A path set for this type overrides the built-in default file.
                        string responsePath = _responsesAsPath.ContainsKey(SimulationType.GetSystemInfo)
                            ? _responsesAsPath[SimulationType.GetSystemInfo]
                            : "C:\\perforce\\nwbc\\nwbc.win\\simulation\\getsysteminfoOSS.xml";

                        doc.Load(responsePath);
                        // OuterXml re-serialises the loaded document, so the text can differ in
                        // formatting from the file.
                        responseData = doc.OuterXml;
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Backend Simulator: Try to load GetSystemInfo");
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Follows the same order as GetSystemInfo: stored string, then configured path, then
        /// default file, all keyed by GetNavigationTree.
        /// </summary>
        private bool GetNavigationTree(string url, string requestData, out string responseData, bool addSapClientAndNwbcContext)
        {
            using (new Footprint())
            {
                responseData = "";

                if (_responsesAsString.ContainsKey(SimulationType.GetNavigationTree))
                {
                    responseData = _responsesAsString[SimulationType.GetNavigationTree];
                    return true;
                }
                else
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;

                        string responsePath = _responsesAsPath.ContainsKey(SimulationType.GetNavigationTree)
                            ? _responsesAsPath[SimulationType.GetNavigationTree]
                            : "C:\\perforce\\nwbc\\nwbc.win\\simulation\\getnavigationtreeOSS.xml";

                        doc.Load(responsePath);
                        responseData = doc.OuterXml;
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Backend Simulator: Try to load GetNavigationTree");
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Follows the same order as the other loaders, keyed by GetNavigationTrees. HandleRequest
        /// checks this marker before the singular one.
        /// </summary>
        private bool GetNavigationTrees(string url, string requestData, out string responseData, bool addSapClientAndNwbcContext)
        {
            using (new Footprint())
            {
                responseData = "";

                if (_responsesAsString.ContainsKey(SimulationType.GetNavigationTrees))
                {
                    responseData = _responsesAsString[SimulationType.GetNavigationTrees];
                    return true;
                }
                else
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;

                        string responsePath = _responsesAsPath.ContainsKey(SimulationType.GetNavigationTrees)
                            ? _responsesAsPath[SimulationType.GetNavigationTrees]
                            : "C:\\perforce\\nwbc\\nwbc.win\\simulation\\getnavigationtreesOSS.xml";

                        doc.Load(responsePath);
                        responseData = doc.OuterXml;
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Backend Simulator: Try to load GetNavigationTrees");
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Follows the same order as the other loaders, keyed by ResolveSystemAlias.
        /// </summary>
        private bool ResolveSystemAlias(string url, string requestData, out string responseData, bool addSapClientAndNwbcContext)
        {
            using (new Footprint())
            {
                responseData = "";

                if (_responsesAsString.ContainsKey(SimulationType.ResolveSystemAlias))
                {
                    responseData = _responsesAsString[SimulationType.ResolveSystemAlias];
                    return true;
                }
                else
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;

                        string responsePath = _responsesAsPath.ContainsKey(SimulationType.ResolveSystemAlias)
                            ? _responsesAsPath[SimulationType.ResolveSystemAlias]
                            : "C:\\perforce\\nwbc\\nwbc.win\\simulation\\resolveSystemAliasOSS.xml";

                        doc.Load(responsePath);
                        responseData = doc.OuterXml;
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Backend Simulator: Try to load ResolveSystemAlias");
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Keyed by SimulationType.All rather than a type of its own, so
        /// SetBackendResponseString(All, ...) or SetBackendResponsePath(All, ...) configures the
        /// object-based navigate answer.
        /// </summary>
        private bool GetEpcmDoObjectBasedNavigate(string url, string requestData, out string responseData, bool addSapClientAndNwbcContext)
        {
            using (new Footprint())
            {
                responseData = "";

                if (_responsesAsString.ContainsKey(SimulationType.All))
                {
                    responseData = _responsesAsString[SimulationType.All];
                    return true;
                }
                else
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;

                        string responsePath = _responsesAsPath.ContainsKey(SimulationType.All)
                            ? _responsesAsPath[SimulationType.All]
                            : "C:\\perforce\\nwbc\\nwbc.win\\simulation\\obn.xml";

                        doc.Load(responsePath);
                        responseData = doc.OuterXml;
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.LogException(e, "Backend Simulator: Try to load EPCM_DO_OBJECT_BASED_NAVIGATE");
                    }
                }
                return false;
            }
        }

        #endregion simulation functions

        /// <summary>
        /// private constructor is singleton
        /// </summary>
        private BackendSimulator()
        {
            // Off by default. Once enabled, every service type is simulated until SimulationType
            // is narrowed.
            UseBackendSimulator = false;
            SimulationType = SimulationType.All;
        }

        /// <summary>
        /// Once a string is set for a type, that loader returns it and no longer reads any path. A
        /// later call for the same type replaces it.
        /// </summary>
        public void SetBackendResponseString(SimulationType simulationType, string responseAsString)
        {
            _responsesAsString[simulationType] = responseAsString;
        }

        /// <summary>
        /// Consulted only when no string is set for the same type. The file is loaded again on
        /// every matching request.
        /// </summary>
        public void SetBackendResponsePath(SimulationType simulationType, string responsePath)
        {
            _responsesAsPath[simulationType] = responsePath;
        }

    }
}
