using System.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Windows.Forms;
using com.sap.nw.nwbc.model.api.connection;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.httpruntime.interfaces;
using com.sap.nw.sapgui.com;
using com.sap.nw.nwbc.util.ui;
using com.sap.nw.nwbc.util.diagnose;
using com.sap.nw.nwbc.csruntime.implementation.navigation.services.impl;
using com.sap.nw.nwbc.htmlcontainer.impl;
using com.sap.nw.nwbc.util.connectionsetting.impl;
using com.sap.nw.nwbc.httpruntime.components;
using com.sap.nw.nwbc.ui.util;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.httpruntime.interfaces.components;
using com.sap.nw.nwbc.httpruntime.simulator;
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.httpruntime.windowexternal.api;
using com.sap.nw.nwbc.httpruntime.windowexternal;

using com.sap.nw.nwbc.httpruntime.controller.impl;

using com.sap.nw.nwbc.httpruntime.controller;

namespace com.sap.nw.nwbc.httpruntime.simulator
{
    /// <summary>
    /// Specifies the SimulationType
    /// </summary>
    public enum SimulationType{
        /// <summary>
        /// Specifies no simulation type
        /// </summary>
        None,

        /// <summary>
        /// Specifies the GetSystemInfo SimulationType
        /// </summary>
        GetSystemInfo=1,

        /// <summary>
        /// Specifies the GetNavigationTree SimulationType
        /// </summary>
        GetNavigationTree=2,

        /// <summary>
        /// Specifies the GetNavigationTrees SimulationType
        /// </summary>
        GetNavigationTrees=4,

        /// <summary>
        /// Specifies the ResolveSystemAlias SimulationType
        /// </summary>
        ResolveSystemAlias=5,

        /// <summary>
        /// Specifies the All SimulationType
        /// </summary>
        All = 512
    }
}
