using System.Collections.Concurrent;
using System.Windows.Forms;
using com.sap.nw.nwbc.util;

using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.httpruntime.windowexternal.api;
using com.sap.nw.nwbc.httpruntime.windowexternal;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.httpruntime.services;


namespace com.sap.nw.nwbc.csruntime.implementation.simulator
{
    /// <summary>
    /// Specifies the NavigationSimulationType
    /// </summary>
    public enum NavigationSimulationType
    {
        /// <summary>
        /// Specifies the ResolveSystemAlias NavigationSimulationType
        /// </summary>
        ResolveSystemAlias
    }
}
