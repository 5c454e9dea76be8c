/*
 * Implements the script-facing part of a window.external API object as an abstract base.
 * Subclasses supply the event raising and replay, while this class holds the shared behaviour. It
 * keeps a per-instance registry of event subscriptions keyed by namespace and name. It checks
 * feature flags before any eventing or navigation call. It invokes subscribed script callbacks
 * through a ScriptExecutor, sends navigation requests through the current HTTP connection, and
 * answers dirty-state queries, if needed by asking subscribers through a workprotect event. Set
 * WindowExternal before calling members that read the session, and note that Dispose drops the
 * registry, helper and executor references.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.httpruntime.windowexternal.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
	/// <summary>
	/// Members marked ComVisible(false) are hidden from COM clients, so script sees only the
	/// unmarked methods and properties. Subclasses provide raiseEvent, raiseOpenerEvent,
	/// receiveOpenerEvent and RaiseHistoricalEvent.
	/// </summary>
	public abstract class EpcmApi : IEpcmApi, IDisposable, ICloneable
	{

        #region member-stuff
        /// <summary>
        /// A single subscription. The nested EventRegistrations creates it and keeps it in a
        /// SingleEventRegistrations list, and only its Id and Params are read back.
        /// </summary>
        private class EventRegistration
        {
            private readonly string _name;
            private readonly string _namespace;
            /// <summary>
            /// Always three slots, holding parA, parB and parC in that order. Find compares them by
            /// index, and InternalRaiseEvent reads slot 0 as the callback and slot 1 as the guiId.
            /// </summary>
            private readonly object[] _params;
            private readonly string _id;

            internal EventRegistration(string id, string nameSpace, string name, object[] @params)
            {
                _id = id;
                _name = name;
                _params = @params;
                _namespace = nameSpace;
            }

            public string Id
            {
                get { return _id; }
            }

            /// <summary>
            /// Returns the array itself, so a caller that indexes it sees the stored references and
            /// not copies.
            /// </summary>
            public object[] Params
            {
                get { return _params; }
            }
        }

        /// <summary>
        /// Holds list of <see cref="EventRegistration"/>-objects
        /// </summary>
        private class SingleEventRegistrations : List<EventRegistration>
        {
            private readonly string _name;

            /// <summary>
            /// One list exists per namespace::name key. The namespace is kept so that
            /// RemoveNamespace can pick lists by namespace without parsing the key.
            /// </summary>
            public SingleEventRegistrations(string nameSpace, string name)
            {
                Namespace = nameSpace;
                _name = name;
            }

            /// <summary>
            /// Set only by the constructor. RemoveNamespace compares it with ==, which for strings
            /// compares their contents.
            /// </summary>
            public string Namespace { get; private set; }
        }

        /// <summary>
        /// Represents registration list of all event subscriptions for a <see cref="EpcmApi"/>-instance
        /// </summary>
        private class EventRegistrations
        {
            /// <summary>
            /// Maps a key such as "ns$$ev" to all registrations for that event. A list can stay in
            /// the map with no entries after RemoveId, so callers test Count as well as null.
            /// </summary>
            private readonly Dictionary<string, SingleEventRegistrations> _data = new Dictionary<string, SingleEventRegistrations>();
            /// <summary>
            /// A single counter is shared by every event in this registry. Ids therefore stay
            /// distinct across events and are never reused within one instance.
            /// </summary>
            private int _idCounter = 0;

            ///<summary>
            /// Add a new event subscription 
            ///</summary>
            /// <param name="nameSpace">namespace to subscribe</param>
            /// <param name="name">event to subscribe</param>
            /// <param name="parA">first subscribing parameter (either subscribing iFrame (<see cref="System.Windows.Controls.ContentControl"/>) for <see cref="EpcmApi"/> or EpcmApiId of sidepanel)</param>
            /// <param name="parB">second subscribing parameter (either subscribing JavaScript function, or subscribing GuiID for <see cref="EpcmApi"/>)</param>
            /// <param name="parC">third subscribing parameter (either subscribing JavaScript function, or subscribing GuiID for sidepanel)</param>
            /// <param name="newRegistration">Is newly created or already existing registration returned?</param>
            /// <returns>existing or newly created subscription id</returns>
            public string Add(string nameSpace, string name, object parA, object parB, object parC, out bool newRegistration)
            {
                // Every public operation locks _data, so Find, the id counter and the list changes
                // happen as one step when several threads subscribe at once.
                lock(_data)
                {
                    SingleEventRegistrations regList;
                    // A subscription with the same parameters is not added twice. The existing id
                    // comes back with newRegistration set to false, and regList is still filled in
                    // when the event already has a list.
                    EventRegistration match = Find(nameSpace, name, parA, parB, parC, out regList);
                    if (match != null)
                    {
                        newRegistration = false;
                        return match.Id;
                    }

                    string eventKey = CalcEventKey(nameSpace, name);
                    // The first subscription to a namespace::name creates and stores its list.
                    // Later ones reuse the list that Find returned.
                    if (regList == null)
                    {
                        regList = new SingleEventRegistrations(nameSpace, name);
                        _data[eventKey] = regList;
                    }
                    // NewId is called only here, inside the lock, so the post-increment of
                    // _idCounter cannot hand out the same number twice.
                    EventRegistration newReg = new EventRegistration(NewId(eventKey), nameSpace, name, new object[]
																		{
																			parA, parB, parC
																		});
                    regList.Add(newReg);

                    newRegistration = true;
                    return newReg.Id;
                }
            }

            /// <summary>
            /// Remove a given event subscription by its id
            /// </summary>
            /// <param name="id">id returned by <see cref="Add"/>-call</param>
            public void RemoveId(string id)
            {
                // Searches every event list for the id. A null id or an unknown id matches
                // nothing, because every id built by NewId is non-null, and the call then does
                // nothing.
                lock(_data)
                    foreach(var kvp in _data)
                        foreach(var reg in kvp.Value)
                            if (reg.Id == id)
                            {
                                // Returning right after Remove is required. Going on enumerating a
                                // List that was just changed would throw
                                // InvalidOperationException.
                                kvp.Value.Remove(reg);
                                return;
                            }
            }

            /// <summary>
            /// Remove all subscriptions for a specific namespace::name 
            /// </summary>
            /// <param name="nameSpace"></param>
            /// <param name="name"></param>
            public void RemoveEvent(string nameSpace, string name)
            {
                lock(_data)
                {
                    string eventKey = CalcEventKey(nameSpace, name);
                    SingleEventRegistrations regList;
                    // Removes the whole list for the key, dropping every subscriber of that
                    // namespace::name at once. An unknown key leaves the map unchanged.
                    if (_data.TryGetValue(eventKey, out regList))
                        if (regList != null) _data.Remove(eventKey);
                }
            }

            /// <summary>
            /// Remove all subscriptions for a specific namespace
            /// </summary>
            /// <param name="nameSpace"></param>
            public void RemoveNamespace(string nameSpace)
            {
                lock(_data)
                {
                    // Matching keys are collected first and removed afterwards, because removing
                    // from a Dictionary while enumerating it throws InvalidOperationException.
                    List<string> deletableEvents = new List<string>();
                    foreach (KeyValuePair<string, SingleEventRegistrations> entry in _data)
                    {
                        SingleEventRegistrations regList = entry.Value;
                        if (regList.Namespace == nameSpace)
                        {
                            deletableEvents.Add(entry.Key);
                        }
                    }
                    foreach (var entry in deletableEvents)
                    {
                        _data.Remove(entry);
                    }
                }
            }

            /// <summary>
            /// Returns the live list, or null when the event was never subscribed or was removed.
            /// Callers that enumerate it outside the lock must copy it first, as InternalRaiseEvent
            /// does with ToArray.
            /// </summary>
            public SingleEventRegistrations Find(string nameSpace, string name)
            {
                lock(_data)
                {
                    string eventKey = CalcEventKey(nameSpace, name);
                    SingleEventRegistrations regList;
                    _data.TryGetValue(eventKey, out regList);
                    return regList;
                }
            }

            private EventRegistration Find(string nameSpace, string name, object parA, object parB, object parC, out SingleEventRegistrations regList)
            {
                lock(_data)
                {
                    // Calls the public Find while this lock is already held. C# lock is re-entrant
                    // on the same thread, so the nested lock does not block.
                    regList = Find(nameSpace, name);
                    if (regList != null)
                        foreach (EventRegistration reg in regList)
                        {
                            // The == here compares object references, so a boxed number or a
                            // non-interned string equal in value but held in a different instance
                            // does not match.
                            if (reg.Params[0] == parA && reg.Params[1] == parB) return reg;
                            if (reg.Params[0] == parA && reg.Params[2] == parC)
                            {
                                // Second rule: slot 0 and slot 2 are the same references and slot
                                // 1 holds equal strings. Example: the same frame and callback
                                // subscribed twice with guiId "G1" built as two separate string
                                // instances fails the first rule and matches here, so the first id
                                // is returned again.
                                if (reg.Params[1] == parB || (parB is string && (reg.Params[1] is string) && (parB as string) == (reg.Params[1] as string))) return reg;
                            }
                        }
                    return null;
                }
            }

            private static string CalcEventKey(string nameSpace, string name)
            {
                // Example: namespace "urn:x" and name "load" give "urn:x$$load". RememberEvent and
                // TryGetRememberedEvent build their keys in the same format.
                return nameSpace + "$$" + name;
            }

            private string NewId(string eventKey)
            {
                // Example: for key "urn:x$$load" with a counter of 0, this returns "urn:x$$load#0"
                // and leaves the counter at 1. The next subscription to any event gets "#1".
                return eventKey + "#" + _idCounter++;
            }

        }

        /// <summary>
        /// Shared by all instances and only incremented, through Interlocked, in the constructor.
        /// </summary>
        [ComVisible(false)]
        private static int _instanceCounter = 0;
        [ComVisible(false)]
        protected readonly int _instanceNumber = 0;
        [ComVisible(false)]
        private LShapeApi _helper = null;
        [ComVisible(false)]
        private readonly Features _features = Features.None;
        /// <summary>
        /// Only setDirty writes this flag. getDirty returns it, and getGlobalDirty and
        /// getLocalDirty use it as the first answer.
        /// </summary>
        [ComVisible(false)]
        private bool _dirtyState;
        [ComVisible(false)]
        private ScriptExecutor _scriptExecutor;
        /// <summary>
        /// Set to null by Dispose. Most eventing members test for null and then return null, false
        /// or nothing.
        /// </summary>
        [ComVisible(false)]
        private EventRegistrations _subscribedEvents = new EventRegistrations();
        /// <summary>
        /// Created on the first read of the dsm property. Dispose resets it, so a later read
        /// creates a fresh Dsm.
        /// </summary>
        [ComVisible(false)]
        private IDSM _dsm = null;
        /// <summary>Other EPCM instances (side panels) that also receive the events raised here.</summary>
        [ComVisible(false)]
        protected List<EpcmApi> _outerEventTargets = null;
        /// <summary>Last parameters raised per namespace::name, replayed by RaiseHistoricalEvent.</summary>
        [ComVisible(false)]
        private readonly Dictionary<string, object> _lastEvents = new Dictionary<string, object>();

        #endregion

        #region abstract methods
        /// <summary>
        /// Raise event at the OutPortal
        /// There may be different raiseEvent functions, depending of <see cref="EpcmApi"/> instance
        /// </summary>
        /// <param name="nameSpace">event namespace</param>
        /// <param name="name">event name</param>
        /// <param name="parameters">event data (may be null)</param>
        /// <param name="sourceId">id of source (e.g. sidepanelId) (may be null)</param>
        public abstract void raiseEvent(string nameSpace, string name, [Optional, DefaultParameterValue(null)]object parameters, [Optional, DefaultParameterValue(null)]object sourceId, [Optional, DefaultParameterValue(null)]object bReturnResult, [Optional, DefaultParameterValue(null)]ref object pReturnResult);

        /// <summary>
        /// Raise event on upper OPC. EPCM defines one higher level - WDA opc. LPD_CI/HTTP_runtime defines two higher levels - iview and wda
        /// There may be different raiseEvent functions, depending of <see cref="EpcmApi"/> instance
        /// </summary>
        /// <param name="nameSpace">event namespace</param>
        /// <param name="name">event name</param>
        /// <param name="parameters">event data (may be null)</param>
        /// <param name="sourceId">id of source (e.g. sidepanelId) (may be null)</param>
        public abstract void raiseOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null);

        /// <summary>
        /// Receive an event from downstream OPC (either iView or wda). This method is deprecated. => Use receiveEvent instead
        /// There may be different raiseEvent functions, depending of <see cref="EpcmApi"/> instance
        /// </summary>
        /// <param name="nameSpace">event namespace</param>
        /// <param name="name">event name</param>
        /// <param name="parameters">event data (may be null)</param>
        /// <param name="sourceId">id of source (e.g. sidepanelId) (may be null)</param>
        public abstract void receiveOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null);

        /// <summary>
        /// Replay last event - if any - having this name and namespace.
        /// </summary>
        /// <param name="nameSpace"></param>
        /// <param name="name"></param>
        [ComVisible(false)]
        internal abstract void RaiseHistoricalEvent(string nameSpace, string name);

        #endregion

        #region common/base methods / properties

        [ComVisible(false)]
        private SessionId SessionId
        {
            // Reads through WindowExternal, so with WindowExternal unset or cleared by Dispose
            // this throws NullReferenceException.
            get { return WindowExternal.Session.Id; }
        }

        /// <summary>
        /// Virtual, so subclasses can supply a helper other than the one passed to the constructor.
        /// After Dispose the base version returns null.
        /// </summary>
        protected internal virtual LShapeApi Helper
        {
            get { return _helper; }
        }

        [ComVisible(false)]
        public WindowExternalAbstract WindowExternal { get; set; }

        protected EpcmApi(LShapeApi helper, Features features, com.sap.nw.nwbc.model.api.runtime.ScriptExecutor scriptExecutor)
        {
            // Interlocked gives each instance a distinct number even when instances are created on
            // several threads at once.
            _instanceNumber = Interlocked.Increment(ref _instanceCounter);
            _helper = helper;
            _features = features;
            _scriptExecutor = scriptExecutor;
        }

        [ComVisible(false)]
        public virtual void Dispose()
        {
            // After Dispose, the eventing calls that check _subscribedEvents return null or do
            // nothing instead of throwing. receiveEvent and receiveOriginalOpenerEvent do not
            // check, so they require an undisposed instance.
            WindowExternal = null;
            _helper = null;
            _scriptExecutor = null;
            _subscribedEvents = null;
            _dsm = null;
        }

        [ComVisible(false)]
        public object Clone()
        {
            // MemberwiseClone is shallow. The clone shares the subscription registry, the
            // remembered-events dictionary, the outer targets list and the helper with the
            // original, and keeps the same _instanceNumber.
            return MemberwiseClone();
        }

        [ComVisible(false)]
        private string CurrentUrl
        {
            get
            {
                // A URL is available only when WindowExternal is an HttpRuntimeWindowExternal. For
                // any other kind, or after Dispose, this returns null, and the logging calls get
                // null.
                HttpRuntimeWindowExternal runtimeWindowExternal = WindowExternal as HttpRuntimeWindowExternal;
                if (runtimeWindowExternal != null)
                {
                    return runtimeWindowExternal.CurrentUrl;
                }
                return null;
            }
        }

        [ComVisible(false)]
        private string Scope
        {
            get { return com.sap.nw.nwbc.util.trace.Scope.Current(1); }
        }

        public virtual string getNwbcFeatureBits()
        {
            // Virtual, so a subclass can report other bits. The base version takes the text of a
            // freshly built FeatureBits each time.
            return new FeatureBits().ToString();
        }

        public int getVersion()
        {
            ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
            // A fixed value that does not depend on the instance or its features.
            return 6;
        }

        public int getLevel()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        public int getUAType()
        {
            ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
            // Returns the OTHER property, 0, whose getter logs as well, so one call writes two log
            // entries.
            return OTHER;
        }

        public int getUAVersion()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        public int getUAPlatform()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        public string getInstanceId()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        public string getUniqueWindowId()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        public void relaxDocumentDomain()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        public object getGlobalHistory()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        public object subscribeEvent(string nameSpace, string name, object parA = null, object parB = null, object parC = null)
        {
            // The Footprint is disposed when the block ends, including when CheckEventingAllowed
            // throws.
            using (new Footprint("subscribeEvent", nameSpace, "::", name, "(", parA, ",", parB, ",", parC, ")"))
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                CheckEventingAllowed();
                // The check runs before the null test, so a disposed instance still throws if
                // eventing is off or the API is unusable, and otherwise returns null. The
                // newRegistration flag is discarded, so a repeated subscription just returns the
                // existing id.
                return _subscribedEvents == null ? null : _subscribedEvents.Add(nameSpace, name, parA, parB, parC, out   bool _);
            }
        }

        [ComVisible(false)]
        protected void CheckEventingAllowed()
        {
            // Example: an instance built with Features.Navigation (2) gives 2 & 1 = 0, which
            // equals None, so any eventing call throws UnauthorizedAccessException.
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            if ((_features & Features.Eventing) == Features.None)
            {
                throw new UnauthorizedAccessException("Eventing is not supported by this instance");
            }
        }

        [ComVisible(false)]
        private void CheckNavigationAllowed()
        {
            // Same pattern with the Navigation bit (2). Features.All passes both checks.
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            if ((_features & Features.Navigation) == Features.None)
            {
                throw new UnauthorizedAccessException("Navigation is not supported by this instance");
            }
        }

        public object subscribeEventReliable(string nameSpace = null, string name = null, object parA = null, object parB = null, object parC = null)
        {
            using (new Footprint("subscribeEventReliable", nameSpace, "::", name, "(", parA, ",", parB, ",", parC, ")"))
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                CheckEventingAllowed();
                if (_subscribedEvents == null)
                {
                    return null;
                }

                // Same duplicate handling as subscribeEvent, but the result of Add is kept so it
                // can be returned after the replay.
                var retVal = _subscribedEvents.Add(nameSpace, name, parA, parB, parC, out bool newReg);

                // Runs on every call, whether the registration was new or already present, so
                // resubscribing also replays the last remembered event.
                RaiseHistoricalEvent(nameSpace, name);

                return retVal;
            }
        }

        public void unsubscribeEvent(string nameSpace = null, string name = null, object eventListenerId = null)
        {
            using (new Footprint("unsubscribeEvent", nameSpace, "::", name))
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                CheckEventingAllowed();
                if (_subscribedEvents == null)
                {
                    return;
                }
                // Order of precedence: a listener id removes one registration, otherwise a name
                // removes every subscriber of namespace::name, otherwise the whole namespace is
                // cleared.
                if (eventListenerId != null)
                {
                    // A non-string id becomes null through as, which RemoveId matches against no
                    // registration.
                    _subscribedEvents.RemoveId(eventListenerId as string);
                }
                else if (name != null)
                {
                    _subscribedEvents.RemoveEvent(nameSpace, name);
                }
                else
                {
                    // With both namespace and name null, this removes the lists whose Namespace is
                    // null.
                    _subscribedEvents.RemoveNamespace(nameSpace);
                }
            }
        }

        [ComVisible(false)]
        protected internal virtual void InternalRaiseEvent(string nameSpace, string name, object parameters, object sourceId, ref object pReturnResult, bool dispatchToOuterEventTargets, bool bChildToParentsNamespaceCheck)
        {
            // Only string parameters are traced, cut to at most 20 characters. A 26-character
            // string logs its first 20, a 5-character string logs all 5, and any other type logs
            // null.
            using (new Footprint("InternalRaiseEvent", nameSpace, "::", name, "(", parameters is string ? (parameters as string).Substring(0, Math.Min((parameters as string).Length, 20)) : null, ")"))
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                CheckEventingAllowed();
                if (_subscribedEvents == null)
                {
                    return;
                }

                // Only subscribers of exactly this namespace::name are found. Neither this method
                // nor the registry handles wildcards or parent namespaces.
                var regList = _subscribedEvents.Find(nameSpace, name);

                if (regList != null && regList.Count > 0)
                {
                    // Every subscriber is invoked, but pReturnResult is overwritten each time, so
                    // the caller sees only the result of the last registration in the list.
                    // A copy is enumerated, as a handler may subscribe or unsubscribe while it runs.
                    foreach (var registration in regList.ToArray())
                    {
                        // namespace::name is subscribed 

                        IEpcmEvent ev = new EpcmEvent(nameSpace, name, parameters);   //create event to be delivered

                        object[] parms = { ev };   //let receiving function be able to identify event

                        // Slot 0 is passed unchanged to the executor as the callback to call, and
                        // slot 1 identifies the GUI target.
                        object jsObj = registration.Params[0];  //js function
                        object guiIdObj = registration.Params[1];  //guiId

                        // A null guiId becomes the empty string. Any other object is passed as its
                        // ToString text.
                        string guiId = guiIdObj != null ? guiIdObj.ToString() : "";

                        // Every callback gets its own EpcmEvent wrapped in a one-element array, so
                        // the event object is the only argument it receives.
                        pReturnResult = _scriptExecutor.Invoke(jsObj, guiId, parms);
                    }
                }
            }
        }

        ///<see cref="IEpcmApi.receiveEvent"/>
        [ComVisible(false)]
        public void receiveEvent(string nameSpace, string name, object parameters)
        {
            using (new Footprint(null, "receiveEvent", nameSpace, "::", name, "(", parameters is string ? (parameters as string).Substring(0, Math.Min((parameters as string).Length, 20)) : null, ")"))
            {
                // Non-string parameters become null here, so only string data reaches
                // EvReceiveEvent.
                string strParameter = parameters as string;
                var regList = _subscribedEvents.Find(nameSpace, name);
                if (regList != null && regList.Count > 0)
                {
                    Log.Verbose("receiveEvent (SessionId " + WindowExternal.Session.Id + ") positively matched to subscriber " + nameSpace + "::" + name);
                    // The session-level event is raised only when this instance has at least one
                    // subscriber for namespace::name, and then once however many subscribers there
                    // are.
                    HttpRuntime.INSTANCE.GetSessionContextEvents().EvReceiveEvent(nameSpace, name, strParameter);
                    
                }
                else
                {
                    Log.Verbose("no matching subscriber found");
                }
            }
        }

        /// <summary>
        /// Receive an event from my OPC - namely from the sidepanel that is located on top of this shell instance.
        /// This method is deprecated. => Use receiveEvent instead
        /// Most probably this method will not be called by someone
        /// </summary>
        /// <param name="nameSpace"></param>
        /// <param name="name"></param>
        /// <param name="parameters"></param>
        /// <param name="sourceId"></param>
        [ComVisible(false)]
        public void receiveOriginalOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null)
        {
            using (new Footprint(null, "receiveOriginalOpenerEvent", nameSpace, "::", name, "(", parameters is string ? (parameters as string).Substring(0, Math.Min((parameters as string).Length, 20)) : null, ",", sourceId, ")"))
            {
                string strParameter = parameters as string;
                var regList = _subscribedEvents.Find(nameSpace, name);
                if (regList != null && regList.Count > 0)
                {
                    Log.Verbose("SessionId " + WindowExternal.Session.Id + " positively matched to subscriber " + nameSpace + "::" + name);
                    HttpRuntime.INSTANCE.GetSessionContextEvents().EvReceiveEvent(nameSpace, name, strParameter);
                }
                else
                {
                    Log.Verbose("no matching subscriber found => try to run JS 'epcm.raiseEvent' in browser-canvas");
                    // With no local subscriber, the event still goes out through the unsubscribed
                    // channel instead of being dropped.
                    HttpRuntime.INSTANCE.GetSessionContextEvents().EvUnsubscribedReceiveEvent(nameSpace, name, strParameter);
                }

                object pReturnResult = null;
                // Runs after either branch, so the event is always raised again through the
                // subclass's raiseEvent, with bReturnResult set to true. The returned result is
                // discarded.
                raiseEvent(nameSpace, name, parameters, sourceId, true, ref pReturnResult);
            }
        }

        /// <see cref="IEpcmApi.raiseEventLocal"/>
        public void raiseEventLocal(string nameSpace, string name, [Optional, DefaultParameterValue(null)]object parameters, [Optional, DefaultParameterValue(null)]object sourceId, [Optional, DefaultParameterValue(null)]ref object pReturnResult)
        {
            using (new Footprint("raiseEventLocal", nameSpace, "::", name, "(", parameters, ",", sourceId, ")"))
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                CheckEventingAllowed();
                // Lifecycle events in the browser namespace end the call without error and reach
                // no subscriber. Every other event goes on to the lines below.
                if ("urn:com.sapportals.portal:browser".Equals(nameSpace))
                {
                    switch (name)
                    {
                        case "preload":
                        case "preunload":
                        case "load":
                        case "unload":
                        case "resize":
                            // This event get filtered in the original B4 implementation.
                            return;
                    }
                }
                if (CurrentUrl != null)
                {
                    throw new HttpRuntimeTodoException(CurrentUrl);
                }
                throw new HttpRuntimeTodoException();
            }
        }

        /// <see cref="IEpcmApi.storeClientData"/>
        public void storeClientData(string nameSpace, string name, string value)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.loadClientData"/>
        public string loadClientData(string nameSpace, string name)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.deleteClientData"/>
        public void deleteClientData(string nameSpace, string name)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.setDirty"/>
        public void setDirty(bool dirty)
        {
            ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
            // Sets only this instance's flag. No event is raised and no other instance is told.
            _dirtyState = dirty;
        }

        /// <see cref="IEpcmApi.getDirty"/>
        public bool getDirty()
        {
            ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
            return _dirtyState;
        }

        /// <see cref="IEpcmApi.getGlobalDirty"/>
        public bool getGlobalDirty()
        {
            ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
            // When this instance is dirty, it answers true without asking anyone. Only a clean
            // instance raises the inquiry.
            bool dirtyState = _dirtyState;
            if (!dirtyState)
            {
                Object cumulatedResult = false;
                // The result starts as false and comes back through the ref parameter. If
                // raiseEvent leaves it unchanged, the answer stays false.
                raiseEvent("urn:com.sapportals.portal:workprotect", "inquiryProtection", null, null, true, ref cumulatedResult);
                if (cumulatedResult is Boolean)
                {
                    // A single Boolean replaces the answer outright, so a returned false keeps the
                    // instance reported as clean.
                    dirtyState = (Boolean)cumulatedResult;
                }
                else if (cumulatedResult is Array)
                {
                    Array data = (Array)cumulatedResult;
                    // An array means several answers. Any true element makes the result true, for
                    // example [false, true, false] gives true.
                    for (int i = 0; i < data.Length; i++)
                    {
                        bool currState = (bool)data.GetValue(i);
                        if (currState)
                        {
                            dirtyState = true;
                        }
                    }
                }
            }
            return dirtyState;
        }

        /// <see cref="IEpcmApi.isWorkProtectDirtyInquiry"/>
        public bool isWorkProtectDirtyInquiry()
        {
            // Always reports true, whatever the instance's state.
            return true;
        }

        /// <see cref="IEpcmApi.getLocalDirty"/>
        public bool getLocalDirty()
        {
            // Goes through getDirty instead of the field, so this call also writes that method's
            // log entry. The inquiry below works as in getGlobalDirty.
            bool dirtyState = getDirty();
            if (!dirtyState)
            {
                Object cumulatedResult = false;
                raiseEvent("urn:com.sapportals.portal:workprotect", "inquiryProtection", null, null, true, ref cumulatedResult);
                if (cumulatedResult is Boolean)
                {
                    dirtyState = (Boolean)cumulatedResult;
                }
                else if (cumulatedResult is Array)
                {
                    Array data = (Array)cumulatedResult;
                    for (int i = 0; i < data.Length; i++)
                    {
                        bool currState = (bool)data.GetValue(i);
                        if (currState)
                        {
                            dirtyState = true;
                        }
                    }
                }
            }
            return dirtyState;
        }

        /// <see cref="IEpcmApi.doNavigate"/>
        public virtual bool doNavigate(string target, object mode = null, object winFeatures = null, object winName = null, object history = null, object targetTitle = null, object context = null, object postBodyObj = null)
        {
            using (new Footprint())
            {
                // Returns false without logging or checking features when the target is not set.
                if (BasicExtensionMethods.IsSet(target))
                {
                    // Targets with the transaction-view prefix end with false, before logging and
                    // the navigation check, when the required SAP GUI version is not installed.
                    if (target.Contains(CfgUtil.EpFlpTransactionViewPrefix) && !SapguiEnvironment.IsRequiredSapguiVersionInstalled)
                    {
                        return false;
                    }

                    ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                    CheckNavigationAllowed();

                    // An unparsable or missing mode falls back to SAME_WINDOW.
                    EpcmNavMode navMode = EnumExtensionMethods.Parse(EpcmNavMode.SAME_WINDOW, mode);
                    if (navMode != EpcmNavMode.SAME_WINDOW)
                    {
                        // Any mode other than same-window that has no window features is turned
                        // into NEW_WINDOW. Example: a popup-style mode with winFeatures null
                        // navigates as NEW_WINDOW.
                        if (winFeatures == null)
                        {
                            navMode = EpcmNavMode.NEW_WINDOW;
                        }
                    }

                    if (winName != null)
                    {
                        if ("".Equals(winName) || "DefaultExternal".Equals(winName))
                        {
                            // Example: winName "" becomes "WID" followed by the current UTC ticks,
                            // and "DefaultExternal" becomes "WIDDefaultExternal" followed by the
                            // ticks. Each call therefore gets a new window name, while any other
                            // name is kept as given.
                            winName = "WID" + winName + DateTime.UtcNow.Ticks;
                        }
                    }

                    HttpConnection httpConnection = URLTools.CurrentConnection;
                    // The post body is built differently when the current connection is an SMP
                    // backend connection. Note that URLTools.CurrentConnection is dereferenced
                    // without a null check.
                    Postbody jsPostBodyForDoNavigate = JsHelper.GetJsPostBodyForDoNavigate(postBodyObj, httpConnection.Type == ConnectionType.SMP_BACKEND);

                    // EpcmApi doNavigates have effect on the browser only, but not on the LPD_CI infrastructure!
                    // There is an additional JS API call available, that navigates the complete LPD_CI infrastructure.
                    // Browser only means: Navigation is only applied to the OutPortal not the remaining infrastructure.
                    bool isSidePanelAPI = (this is SidepanelEpcmApi);
                    // Only side panel instances remap navigation modes. Other subclasses keep the
                    // mode worked out above.
                    if (isSidePanelAPI)
                    {
                        if (navMode == EpcmNavMode.SAME_WINDOW || navMode == EpcmNavMode.SAME_WINDOW_OPEN_ON_ROOT)
                        {
                            // sidepanel navigation => LPDCI infrastructur navigation on root sidepanels window.opener (with nav target sidepanel fallback, if window.open isn't possible..e.g. beb hack dont have a direct reference to root sidepanel)
                            navMode = EpcmNavMode.SIDEPANEL_OPEN_ON_ROOT;
                        }
                    }

                    // The request carries the session from WindowExternal, so that property must
                    // be set at this point.
                    NavTargetResolvingRequest req = new NavTargetResolvingRequest(target, navMode.ToLsapiNavMode(), context, history, jsPostBodyForDoNavigate, null, WindowExternal.Session, targetTitle, winFeatures, winName, false, null, null);
                    httpConnection.ResolveAndNavigate(req);

                    // true means the request was handed to ResolveAndNavigate. It does not mean
                    // the target resolved.
                    return true;
                }
                return false;
            }
        }

        /// <see cref="IEpcmApi.doRelativeNavigate"/>
        public bool doRelativeNavigate(object basenodename = null, object levelsUp = null, object pnameslist = null, object mode = null, object winFeat = null, object winName = null, object history = null, object addParams = null, object targetTitle = null, object context = null, object postBodyObj = null)
        {
            CheckNavigationAllowed();

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.doObjBasedNavigate"/>
        public bool doObjBasedNavigate(object systemAlias = null, object objectName = null, object obnParms = null, object methodName = null, object postBodyObj = null, object resolvingMode = null)
        {
            using (new Footprint())
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                CheckNavigationAllowed();

                // Goes through the virtual Helper, so a subclass that overrides it chooses the
                // helper. Once Dispose has run, the base Helper is null.
                return Helper.doObjBasedNavigate(systemAlias, objectName, obnParms, methodName, postBodyObj, resolvingMode);
            }
        }

        /// <see cref="IEpcmApi.init"/>
        public void init(string url)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.processSession"/>
        public void processSession(object sessInfo, object frameRef)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.notifyMonitor"/>
        public void notifyMonitor(object sessInfo)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.registerSession"/>
        public void registerSession(object sessInfo)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.removeSessionByGUSID"/>
        public void removeSessionByGUSID(string gusid)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.terminateByGUSID"/>
        public void terminateByGUSID(string gusid)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.terminateAll"/>
        public void terminateAll()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.getAllToArray"/>
        public object getAllToArray()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.getSize"/>
        public object getSize()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        public object getSAPTop()
        {
            ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
            // Always null after logging. No top window object is provided.
            return null;
        }

        /// <see cref="IEpcmApi.registerFullKey"/>
        public void registerFullKey(string key, object tstamp)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.registerSessionKey"/>
        public void registerSessionKey(string key)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.registerAttrKey"/>
        public void registerAttrKey(string key)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        /// <see cref="IEpcmApi.nwbcSetPopupSize"/>
        public void nwbcSetPopupSize(object width, object height)
        {
            using (new Footprint())
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                // Passes width and height through as given. It checks neither the Eventing nor the
                // Navigation feature.
                HttpRuntime.INSTANCE.GetSessionContextEvents().EvEPCMSetPopupSize(width, height);
            }
        }

        /// <see cref="IEpcmApi.dalNameSpace"/>
        public string dalNameSpace
        {
            get
            {
                if (CurrentUrl != null)
                {
                    throw new HttpRuntimeTodoException(CurrentUrl);
                }
                throw new HttpRuntimeTodoException();
            }
        }

        /// <see cref="IEpcmApi.dal"/>
        public object dal
        {
            get
            {
                if (CurrentUrl != null)
                {
                    throw new HttpRuntimeTodoException(CurrentUrl);
                }
                throw new HttpRuntimeTodoException();
            }
        }
        #endregion

        #region non scripting properties

        [ComVisible(false)]
        public void RegisterEventTarget(EpcmApi target)
        {
            // The lock on _lastEvents also guards the targets list, so registering a target and
            // remembering events never overlap.
            lock (_lastEvents)
            {
                // A new list is built on each change, so a dispatch running over the old list is not disturbed.
                List<EpcmApi> targets = _outerEventTargets == null ? new List<EpcmApi>() : new List<EpcmApi>(_outerEventTargets);
                // A target already in the list, as decided by Equals, is not added again. A second
                // RegisterEventTarget with the same target changes nothing.
                if (!targets.Contains(target)) targets.Add(target);
                _outerEventTargets = targets;
            }
        }

        [ComVisible(false)]
        public void UnregisterEventTarget(EpcmApi target)
        {
            lock (_lastEvents)
            {
                // With no targets ever registered, there is nothing to remove and the list stays
                // null.
                if (_outerEventTargets == null) return;
                List<EpcmApi> targets = new List<EpcmApi>(_outerEventTargets);
                // Removing a target that is not in the list leaves a copy equal to the old list.
                targets.Remove(target);
                _outerEventTargets = targets;
            }
        }

        [ComVisible(false)]
        protected void RememberEvent(string nameSpace, string name, object parameters)
        {
            // Only the latest parameters per namespace::name are kept. A second event with the
            // same key overwrites the first, null included.
            lock (_lastEvents) _lastEvents[nameSpace + "$$" + name] = parameters;
        }

        [ComVisible(false)]
        protected bool TryGetRememberedEvent(string nameSpace, string name, out object parameters)
        {
            lock (_lastEvents) return _lastEvents.TryGetValue(nameSpace + "$$" + name, out parameters);
        }

        [ComVisible(false)]
        public bool IsSubscribed(string nameSpace, string name)
        {
            // After Dispose every event counts as unsubscribed.
            if (_subscribedEvents == null)
            {
                return false;
            }

            var regList = _subscribedEvents.Find(nameSpace, name);

            // A list left empty by RemoveId counts as not subscribed.
            return (regList != null && regList.Count > 0);
        }
        #endregion

        #region scripting properties

        /// <see cref="IEpcmApi.dsm"/>
        [ComVisible(true)]
        public IDSM dsm
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                // The Dsm is created only on the first read. Once _dsm is set, later reads return
                // the same instance.
                if (_dsm == null)
                {
                    _dsm = new Dsm();
                }
                return _dsm;
            }
        }

        /// <summary>
        /// These constants are fixed values that script can read. Each read is logged, and
        /// getUAType returns OTHER.
        /// </summary>
        public int OTHER
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                return 0;
            }
        }

        public int MSIE
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                return 1;
            }
        }

        public int NETSCAPE
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                return 2;
            }
        }

        public int MOZILLA
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                // The value does not follow the order of the other constants, and script sees it
                // exactly as written.
                return 21;
            }
        }

        public int OPERA
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                return 3;
            }
        }

        public int NOKIA
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                return 4;
            }
        }

        public int UP
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                return 5;
            }
        }

        public int ERICSSON
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                return 6;
            }
        }

        public int MSPIE
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                return 7;
            }
        }

        public int PALM
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(Scope, CurrentUrl);
                return 8;
            }
        }

        #endregion

        #region enum

        /// <summary>
        /// The values are distinct bits so they can be combined. CheckEventingAllowed and
        /// CheckNavigationAllowed each test one bit with &amp;.
        /// </summary>
        [Flags]
        public enum Features
        {
            None = 0,
            Eventing = 1,
            Navigation = 2,
            Others = 4,
            /// <summary>
            /// All sets the Eventing, Navigation and Others bits together with higher bits, so an
            /// instance built with All passes both feature checks.
            /// </summary>
            All = 0x0FFFFFFF
        }
        #endregion
    }
}
