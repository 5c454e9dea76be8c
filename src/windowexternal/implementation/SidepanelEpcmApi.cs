/*
 * Gives a side panel its own EPCM object, which forwards most work to a connected MainEpcmApi.
 * SetMainEpcm makes the link and registers this object as one of the main object's event targets.
 * raiseEvent, RaiseHistoricalEvent and Helper go through that link, and they do nothing or return
 * null while it is absent. Local raising uses the base InternalRaiseEvent, and one method raises
 * an event first locally and then in the main canvas.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using com.sap.nw.nwbc.csruntime.implementation.navigation;
using com.sap.nw.nwbc.httpruntime;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.httpruntime.systeminfo;
using com.sap.nw.nwbc.httpruntime.windowexternal.api;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    /// <summary>
    /// This object is exposed to Browser in order to be able to access the communicator from HTML view
    /// Conforms with IF_EPCM_EXPORT
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class SidepanelEpcmApi : EpcmApi
    {

        #region VARIABLES

        /// <summary>
        /// Null until SetMainEpcm is called with a value, and every forwarding member checks it
        /// first.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        private MainEpcmApi _mainEpcm;

        #endregion //VARIABLES

        /// <summary>
        /// The base receives null as its first argument, and the link to the main EPCM is only made
        /// later through SetMainEpcm.
        /// </summary>
        public SidepanelEpcmApi(EpcmApi.Features features, com.sap.nw.nwbc.model.api.runtime.ScriptExecutor scriptExecutor)
            : base(null, features, scriptExecutor)
        {
        }

        protected internal override LShapeApi Helper
        {
            get
            {
                // Returns the main EPCM's helper, so the side panel shares it, or null while no
                // main EPCM is connected.
                return _mainEpcm == null ? null : _mainEpcm.Helper;
            }
        }

        [System.Runtime.InteropServices.ComVisible(false)]
        public void SetMainEpcm(MainEpcmApi mainEpcm)
        {
            // The old main object is unregistered first, so it no longer targets this panel.
            // Passing null just disconnects, and passing the same object again unregisters it and
            // then registers it again.
            if (_mainEpcm != null)
            {
                _mainEpcm.UnregisterEventTarget(this);
            }
            _mainEpcm = mainEpcm;
            if (_mainEpcm != null)
            {
                _mainEpcm.RegisterEventTarget(this);
            }
        }

        #region Interface IF_EPCM_EXPORT

        #region method raiseEvent

        public override void raiseEvent(String nameSpace, String name, [System.Runtime.InteropServices.Optional,
                                                                        System.Runtime.InteropServices.DefaultParameterValue(null)] Object parameters,
                                 [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] Object sourceId,
                                 [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] Object bReturnResult,
                                 [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] ref Object pReturnResult)
        {
            // String parameters are cut to their first 20 characters for the footprint:
            // "abcdefghijklmnopqrstuvwxyz" gives "abcdefghijklmnopqrst", and "abc" stays whole
            // thanks to Math.Min. Non-string parameters appear as null.
            using (new Footprint("raiseEvent", nameSpace, "::", name, "(", parameters is String ? (parameters as String).Substring(0, Math.Min((parameters as String).Length, 20)) : null, ",", sourceId, ")"))
            {
                // The check runs before the connection test, so it applies even when no main EPCM
                // is connected.
                CheckEventingAllowed();

                if (_mainEpcm != null)
                {
                    // The whole call is delegated, including the ref result, and this panel does
                    // not dispatch it locally.
                    _mainEpcm.raiseEvent(nameSpace, name, parameters, sourceId, bReturnResult, ref pReturnResult);
                }
                else
                {
                    // Without a main EPCM the event is dropped, and pReturnResult keeps its
                    // incoming value.
                    Log.Debug("Note event was not raised as main EPCM is NOT connected!");
                }
            }
        }
        #endregion

        #region method raiseOpenerEvent

        public override void raiseOpenerEvent(String nameSpace, String name, Object parameters, Object sourceId)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region receiveOpenerEvent

        public override void receiveOpenerEvent(String nameSpace, String name, Object parameters, Object sourceId)
        {
            throw new NotImplementedException();
        }

        #endregion

        #endregion // IF_EPCM_EXPORT

        #region method RaiseEventInSidepanel

        [System.Runtime.InteropServices.ComVisible(false)]
        public void RaiseEventInSidepanel(String nameSpace, String name, Object parameters, ref Object pReturnResult)
        {
            // This is raised only in this panel, with no sourceId and with both the outer-target
            // dispatch and the child-to-parents namespace check off.
            InternalRaiseEvent(nameSpace, name, parameters, null, ref pReturnResult, false /* dispatchToOuterEventTargets*/, false /*bChildToParentsNamespaceCheck*/);
        }

        #endregion

        #region method RaiseEventInSidepanelAndMainCanvas

        [System.Runtime.InteropServices.ComVisible(false)]
        public void RaiseEventInSidepanelAndMainCanvas(String nameSpace, String name, Object parameters, ref Object pReturnResult)
        {
            // Both raises share pReturnResult by reference. The main canvas call receives whatever
            // the side-panel raise left in it, and anything the main call writes there is what the
            // caller gets.
            RaiseEventInSidepanel(nameSpace, name, parameters, ref pReturnResult);
            if (_mainEpcm != null)
            {
                // Uses the same arguments and flags as the side-panel raise, with no sourceId and
                // both switches off, but dispatches on the main EPCM.
                _mainEpcm.InternalRaiseEvent(nameSpace, name, parameters, null/* sourceId*/, ref pReturnResult, false /* dispatchToOuterEventTargets*/, false /*bChildToParentsNamespaceCheck*/);
            }
        }

        #endregion //method RaiseEventInSidepanelAndMainCanvas
        
        /// <summary>
        /// Delegates the historical event to the main EPCM, if connected
        /// </summary>
        /// <see cref="EpcmApi.RaiseHistoricalEvent"/>
        #region Method RaiseHistoricalEvent
        [System.Runtime.InteropServices.ComVisible(false)]
        internal override void RaiseHistoricalEvent(String nameSpace, String name)
        {
            using (new Footprint("RaiseHistoricalEvent", nameSpace, "::", name))
            {
                if (_mainEpcm != null)
                {
                    // Forwarded unchanged; without a main EPCM the only effect is the debug note.
                    _mainEpcm.RaiseHistoricalEvent(nameSpace, name);

                }
                else
                {
                    Log.Debug("Note event was not raised as main EPCM is NOT connected!");
                }
            }
        }

        #endregion

        /// <see cref="EpcmApi.ToString"/>
        public override String ToString()
        {
            // Concatenating a null _mainEpcm adds nothing, so an unconnected instance 3 prints
            // "SidepanelEpcmApi#3=>". When connected, the main object's ToString is appended.
            return "SidepanelEpcmApi#" + _instanceNumber + "=>" + _mainEpcm;
        }

    }
}
