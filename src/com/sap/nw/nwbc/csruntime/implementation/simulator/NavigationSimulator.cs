/*
 * Holds one shared simulation state for navigation. A lazily created instance carries on/off
 * flags, a stored navigation context and URL, and canned response strings keyed by
 * NavigationSimulationType. Callers store content with SetSimulationContentAsString and read it
 * back with GetSimulationContentAsString, and a later store for the same type replaces the earlier
 * one.
 */
using System.Collections.Generic;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.csruntime.implementation.simulator
{
    public class NavigationSimulator
    {
        public static NavigationSimulator Instance
        {
            get
            {
                // The first read creates the instance and every later read returns that same
                // object, so all callers share its flags and stored content.
                return _instance ?? (_instance = new NavigationSimulator());
            }
        }

        #region access

        public bool UseSimulator { get; set; }

        public bool StoreNavigationContext { get; set; }

        public NavigationContext NavigationContext
        {
            get { return _navigationContext; }
            set { _navigationContext = value; }
        }

        public string NavigationUrl
        {
            get { return _navigationUrl; }
            set { _navigationUrl = value; }
        }
        #endregion

        #region Simulation Section

        //Store
        public void SetSimulationContentAsString(NavigationSimulationType simulationType, string responseAsString)
        {
            // Indexer assignment adds or overwrites, so storing twice for one type keeps only the
            // last string.
            _contentAsString[simulationType] = responseAsString;
        }
        //Load
        public string GetSimulationContentAsString(NavigationSimulationType type)
        {
            // Returns null, not an empty string, when nothing was stored for the type.
            if(_contentAsString.ContainsKey(type))
            {
                return _contentAsString[type];
            }

            return null;
        }

        #endregion Simulation Section


        /// <summary>
        /// private constructor is singleton
        /// </summary>
        private NavigationSimulator()
        {
            // Simulation starts switched off until a caller sets UseSimulator.
            UseSimulator = false;
        }


        #region Internal Members
        static NavigationSimulator _instance = null;
        private Dictionary<NavigationSimulationType, string> _contentAsString = new Dictionary<NavigationSimulationType, string>();

        NavigationContext _navigationContext = null;
        
        string _navigationUrl = null;

        #endregion
    }
}
