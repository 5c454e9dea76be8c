/*
 * Holds one EPCM event's namespace, name and payload as an immutable value that is handed to page
 * script. The constructor stores the three arguments, and the read-only properties return them
 * unchanged.
 */
using System;
using System.Security.Cryptography;
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.csruntime.implementation.navigation;
using com.sap.nw.nwbc.httpruntime.services;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.httpruntime.windowexternal.api;
using com.sap.nw.nwbc.httpruntime;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    /// <summary>
    /// Event object exposed to the Browser, carrying namespace, name and data of an EPCM event
    /// Conforms with IF_EPCM_EXPORT
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class EpcmEvent : IEpcmEvent
    {
        /// <summary>
        /// The backing fields are marked ComVisible(false), so through the AutoDual class interface
        /// script sees only the three getters.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        private readonly String _eventNameSpace;

        [System.Runtime.InteropServices.ComVisible(false)]
        private readonly String _eventName;

        [System.Runtime.InteropServices.ComVisible(false)]
        private readonly Object _dataObject;

        /// <summary>
        /// The arguments are stored as given, null included, and the parameter order is namespace,
        /// name, then data.
        /// </summary>
        public EpcmEvent(String eventNameSpacePar, String eventNamePar, Object dataObjectPar)
        {
            _dataObject = dataObjectPar;
            _eventName = eventNamePar;
            _eventNameSpace = eventNameSpacePar;
        }

        public String eventNameSpace
        {
            get { return _eventNameSpace; }
        }

        public String eventName
        {
            get { return _eventName; }
        }

        public Object dataObject
        {
            get { return _dataObject; }
        }
    }
}
