/*
 * Eventing object for the main window, built on EpcmApi. Before the base dispatch,
 * InternalRaiseEvent notifies a RaiseEventListener. It bubbles childToParents events up the chain
 * of opener windows and forwards to the outer event targets. raiseEvent runs InternalRaiseEvent
 * with both flags set and then remembers the event. RaiseHistoricalEvent replays that stored event
 * with opener bubbling turned off. raiseOpenerEvent walks from this window's external object up
 * through enabled openers, found by GetOpenerWindowExternal.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation 
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class MainEpcmApi : EpcmApi
    {
        public MainEpcmApi(LShapeApi helper, Features features, ScriptExecutor scriptExecutor)
            : base(helper, features, scriptExecutor)
        {
        }

        [ComVisible(false)]
        public override void Dispose() { base.Dispose(); }

        #region raiseEvent

        /// <summary>
        /// The ref argument lets a listener set a result that flows back through InternalRaiseEvent
        /// to the caller of raiseEvent.
        /// </summary>
        [ComVisible(false)]
        public delegate void RaiseEventListenerHandler(
            string nameSpace,
            string name,
            object parameters,
            ref object pReturnResult);

        public event RaiseEventListenerHandler RaiseEventListener;

        public override void raiseEvent(
            string nameSpace, 
            string name,
            [Optional][DefaultParameterValue(null)]object parameters,
            [Optional][DefaultParameterValue(null)]object sourceId,
            [Optional][DefaultParameterValue(null)]object bReturnResult,
            [Optional][DefaultParameterValue(null)]
            ref object pReturnResult)
        {
            // The trace shows at most the first 20 characters of string parameters; any other
            // parameter type shows as null.
            using (new Footprint(this, "raiseEvent", nameSpace, "::", name, "(",
                        (parameters is string ? (parameters as string).Substring(0, Math.Min((parameters as string).Length, 20)) : null),
                        ",", sourceId, ")"))
            {
                CheckEventingAllowed();
                Log.Verbose("parameters: ", parameters);
                // Both flags are true here, so the event reaches outer targets and childToParents
                // events bubble to openers.
                InternalRaiseEvent(nameSpace, name, parameters, sourceId, ref pReturnResult, true, true);
                // Stored after dispatch so RaiseHistoricalEvent can replay it later.
                RememberEvent(nameSpace, name, parameters);
            }
        }

        public override void raiseOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null)
        {
            using (new Footprint(null, "raiseOpenerEvent", nameSpace, "::", name, "(",
                       (parameters is string ? (parameters as string).Substring(0, Math.Min((parameters as string).Length, 20)) : null),
                       ",", sourceId, ")"))
            {
                CheckEventingAllowed();
                Log.Verbose("parameters: ", parameters);
                string id = sourceId as string;

                // Without this window's external object, nothing is delivered, not even locally.
                if( null == WindowExternal )
                {
                    Log.Error("Invalid windowexternal object. No opener event possible");
                    return;
                }

                // A name such as "open&x=1" splits into original message "open" and parameters
                // "x=1". With no '&', or a '&' at position 0, both stay empty, while the full name
                // still goes to receiveOpenerEvent.
                int firstDelimiterPos = name.IndexOf("&");
                string originalMessage = "";
                string originalMessageParameters = "";

                if (firstDelimiterPos > 0)
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        Log.Error("raiseOpenerEvent => sourceId " + id + " is lost");
                    }

                    // Save the original message and parameters
                    originalMessage = name.Substring(0, firstDelimiterPos);
                    originalMessageParameters = name.Substring(firstDelimiterPos + 1);
                }

                WindowExternalAbstract external = WindowExternal;
                while (external != null)
                {
                    external.epcm.receiveOpenerEvent(nameSpace, name, parameters, id);
                    // Kept before stepping up, so the log lines can name the sending session.
                    SessionId sessionIdOfSending = external.Session.Id;

                    external = GetOpenerWindowExternal(external);
                    // opener sessions must exist and be enabled
                    if ((null == external) || (!external.IsEnabled()))
                    {
                        Log.Verbose("session " + sessionIdOfSending + " does not have an opener");
                        external = null;
                        continue;
                    }
                    Log.Verbose(external.Session.Id + " is opener of session " + sessionIdOfSending + " => bubble up event");
                    // Each enabled opener gets the split message here, then its own
                    // receiveOpenerEvent on the next pass.
                    external.epcm.receiveOriginalOpenerEvent(originalMessage, originalMessageParameters, parameters, sourceId);
                }
            }
        }

        /// <summary>
        /// Each related session id is offered to the session events with the same ref variable, and
        /// the value left after the last call is used. Only a WindowExternalAbstract result is
        /// returned; anything else gives null.
        /// </summary>
        [ComVisible(false)]
        private static WindowExternalAbstract GetOpenerWindowExternal(
             WindowExternalAbstract external)
        {
            using (new Footprint(null, "getOpenerEvent", 
                external != null ? external.Session.Id : null))
            {
                if (external != null)
                {
                    Session session = external.Session;

                    IEnumerable<SessionId> sessionIDs = session.RelatedSessions;

                    IWindowExternal openerExternal = null;
                    if (sessionIDs != null)
                    { 
                        foreach (SessionId sessionId in sessionIDs)
                        { 
                            HttpRuntime.INSTANCE.GetSessionContextEvents()
                                .EvGetOpenerWindowExternal(sessionId,
                                    ref openerExternal);
                        }
                    }

                    if ((openerExternal != null) && 
                        (openerExternal is WindowExternalAbstract))
                            return (openerExternal as WindowExternalAbstract);
                }
                return null;
            }
        }
        #endregion

        /// <summary>
        /// The opener event is raised in this window the same way as an event received from outside.
        /// </summary>
        public override void receiveOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null)
        {
            receiveEvent(nameSpace, name, parameters);
        }

        /// <summary>
        /// Replays the last event raised here with this namespace and name, if any, to the
        /// subscribers here and in the side panels, without bubbling to openers again.
        /// </summary>
        [ComVisible(false)]
        internal override void RaiseHistoricalEvent(string nameSpace, string name)
        {
            using (new Footprint(this, "RaiseHistoricalEvent", nameSpace, "::", name))
            {
                object parameters;
                // Nothing is replayed when no event was stored for this namespace and name.
                if (!TryGetRememberedEvent(nameSpace, name, out parameters)) return;
                object pReturnResult = null;
                // Replayed with no sourceId, and any result set by listeners is dropped.
                InternalRaiseEvent(nameSpace, name, parameters, null, ref pReturnResult, true, false);
            }
        }

        #region InternalRaiseEvent

        /// <summary>
        /// Order: eventing check, listener, base dispatch, opener bubbling, then outer targets.
        /// Outer targets get both flags false, so they neither forward further nor bubble, which
        /// keeps events from circulating between targets.
        /// </summary>
        [ComVisible(false)]
        protected internal override void InternalRaiseEvent(
            string nameSpace,
            string name,
            object parameters,
            object sourceId,
            ref object pReturnResult,
            bool dispatchToOuterEventTargets,
            bool bChildToParentsNamespaceCheck)
        {
            using (new Footprint(this, "InternalRaiseEvent", nameSpace, "::", name, "(",
                       (parameters is string ? (parameters as string).Substring(0, Math.Min((parameters as string).Length, 20)) : null), ")"))
            {
                CheckEventingAllowed();
                if (RaiseEventListener != null)
                {
                    RaiseEventListener(nameSpace, name, parameters, ref pReturnResult);
                }
                base.InternalRaiseEvent(nameSpace, name, parameters, sourceId, ref pReturnResult, dispatchToOuterEventTargets, bChildToParentsNamespaceCheck);

                // Only an exact match of this namespace bubbles to openers.
                if ((true == bChildToParentsNamespaceCheck) && (nameSpace == "urn:com.sapportals.portal:childToParents"))
                {
                    raiseOpenerEvent(nameSpace, name, parameters, sourceId);
                }

                if (dispatchToOuterEventTargets)
                {
                    if (null == _outerEventTargets) return;
                    foreach (var epcm in this._outerEventTargets)
                    {
                        epcm.InternalRaiseEvent(nameSpace, name, parameters, sourceId, ref pReturnResult, false, false);
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Trace label with the instance number.
        /// </summary>
        public override String ToString()
        {
            return "MainEpcmApi#" + _instanceNumber;
        }
    }
}
