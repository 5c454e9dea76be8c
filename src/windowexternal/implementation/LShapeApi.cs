/*
 * Serves script clients, through COM dispatch, as the object that pages use to reach the hosting
 * runtime: it sets titles, refreshes, opens help, tracks a dirty flag and, above all, navigates.
 * Most calls log through ShellApiLog. Navigation and eventing members first run a guard that
 * checks the window is usable and the feature flag is set. Navigation builds a
 * NavTargetResolvingRequest or OBNResolvingRequest and passes it to the active primary
 * connection's ResolveAndNavigate. Title, refresh and session calls instead raise foundation
 * events keyed by the attached session's id. The WindowExternal back reference must be set before
 * any member that reads its Session, and Dispose clears it; many other members throw
 * HttpRuntimeTodoException on every call.
 */
using com.sap.nw.nwbc.httpruntime.core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.navigation.portal;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    /// <summary>
    /// AutoDual exposes the public members as a dual interface, so late-bound script callers reach
    /// methods through the DispId values below; renumbering or reusing an id changes which member
    /// an existing caller lands on.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public abstract class LShapeApi : com.sap.nw.nwbc.model.api.windowexternal.ILShapeApi, IDisposable
    {
        /// <summary>
        /// Shared by all instances and incremented with Interlocked in the constructor, so
        /// concurrent construction still hands out distinct numbers, the first instance getting 1.
        /// </summary>
        [ComVisible(false)]
        private static int _instanceCounter;

        /// <summary>
        /// Read only by ToString, which turns the third instance created in the process into
        /// "LShapeApi#3".
        /// </summary>
        [ComVisible(false)]
        protected readonly int _instanceNumber;

        /// <summary>
        /// Bit set tested by CheckEventingAllowed and CheckNavigationAllowed. It is readonly and
        /// assigned only in the constructor, to All, so the flag tests pass for every instance and
        /// only the usability check can make those guards throw.
        /// </summary>
        [ComVisible(false)]
        private readonly Features _features;

        /// <summary>
        /// Page opened by callHelpCenter; null until setCurrentHelpPage stores a value, and while
        /// it is null callHelpCenter only logs.
        /// </summary>
        private string _helpPage;
        /// <summary>
        /// Starts false; setDirty and clearDirty toggle it and isDirty reports it.
        /// </summary>
        [ComVisible(false)]
        private bool _dirtyState;
        /// <summary>
        /// Backing store for tmpval; holds whatever object a script assigns, with no conversion or
        /// validation.
        /// </summary>
        private object _intTmpVal;

        /// <summary>
        /// The setter is internal and the getter private, so the owning code attaches the window
        /// from outside. Event-raising members test it for null and skip the event, while request
        /// builders read WindowExternal.Session directly and throw a NullReferenceException when
        /// nothing is attached or after Dispose.
        /// </summary>
        [ComVisible(false)]
        internal WindowExternalAbstract WindowExternal { private get; set; }

        [Flags]
        private enum Features
        {
            None = 0,
            Eventing = 1 << 0,
            Navigation = 1 << 1,
            Others = 1 << 2,
            /// <summary>
            /// All sets every bit below bit 28, so it contains Eventing, Navigation and Others and
            /// passes both flag tests.
            /// </summary>
            All = 0x0FFFFFFF,
        }

        internal LShapeApi()
        {
            _instanceNumber = Interlocked.Increment(ref _instanceCounter);
            // Every instance starts with all features enabled; nothing later narrows the set.
            _features = Features.All;
        }

        [ComVisible(false)]
        private string CurrentUrl
        {
            // Only the HttpRuntimeWindowExternal subtype carries a URL. Any other wrapper, or none
            // at all, yields null, which is why the throwing members test CurrentUrl before
            // choosing the exception constructor.
            get { return WindowExternal is HttpRuntimeWindowExternal ? ((HttpRuntimeWindowExternal)WindowExternal).CurrentUrl : null; }
        }

        /// <summary>
        /// Inlining is blocked so this helper always keeps its own stack frame, and the offset 1
        /// handed to Scope.Current is counted from that fixed stack shape whichever public method
        /// calls it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [ComVisible(false)]
        private static string GetScope()
        {
            return Scope.Current(1);
        }

        [ComVisible(false)]
        public void Dispose()
        {
            // After this, CurrentUrl is null and the event-raising members stop raising but still
            // log. Members that read WindowExternal.Session throw instead.
            WindowExternal = null; //release the backref
        }

        public override string ToString()
        {
            return "LShapeApi#" + _instanceNumber;
        }

        [ComVisible(false)]
        private void CheckEventingAllowed()
        {
            // The usability check runs before the flag test, so an unusable window reports its own
            // exception even when the feature bit is set.
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();

            if ((_features & Features.Eventing) == Features.None)
            {
                throw new UnauthorizedAccessException("Eventing is not supported by this instance");
            }
        }

        [ComVisible(false)]
        private void CheckNavigationAllowed()
        {
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();

            if ((_features & Features.Navigation) == Features.None)
            {
                throw new UnauthorizedAccessException("Navigation is not supported by this instance");
            }
        }

        [ComVisible(true)]
        [DispId(1)]
        public string getVersion()
        {
            Log.Verbose("HttpRuntime.LSAPI:   JSWrapper:           get Version");
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            // A constant handed to script callers; it does not depend on any instance state.
            return "1.1";
        }

        [DispId(2)]
        public object getImplementor()
        {
            // Every path throws HttpRuntimeTodoException. The URL is passed only when one is
            // known, so the exception records which page made the call; the same pattern recurs in
            // many members below.
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(3)]
        public object getVisualPlugin()
        {
            if (CurrentUrl != null)
            {
                ShellApiLog.Instance.LogMethodCall(GetScope());
            }
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            // The plugin getters hand back this very object, so calls a script makes on the
            // visual, help center, session or navigation plugin run the methods of this class.
            return this;
        }

        [DispId(4)]
        public object getHelpCenterPlugin()
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

            return this;
        }

        [DispId(5)]
        public object getSessionPlugin()
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

            return this;
        }

        [DispId(6)]
        public object getNavigationPlugin()
        {
            // The navigation plugin is guarded: a disallowed or unusable window throws here,
            // before anything is logged.
            CheckNavigationAllowed();

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            return this;
        }

        [DispId(7)]
        public object getEventingPlugin()
        {
            // The guard runs first, so an unusable window surfaces as its own exception rather
            // than as HttpRuntimeTodoException.
            CheckEventingAllowed();

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(8)]
        public object getTraceLogPlugin()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(9)]
        public object getMenuPlugin()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(10)]
        public object getHistoryPlugin()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(11)]
        public object getPrintingPlugin()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(12)]
        public object getScreenCapturingPlugin()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(13)]
        public object getContextPlugin()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(20)]
        public void setCanvasTitle(string title)
        {
            var events = HttpRuntime.INSTANCE.GetFoundationEvents();
            // The event is keyed by the attached session's id; with no WindowExternal the title
            // change is dropped and only the call is logged.
            if (WindowExternal != null) events.EvTitleChanged(WindowExternal.Session.Id, title);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(21)]
        public object showModalDialog(object type, string title, string message, object buttons)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(22)]
        public void refreshLShape()
        {
            var events = HttpRuntime.INSTANCE.GetFoundationEvents();
            // Same pattern as setCanvasTitle: without an attached window no refresh event is
            // raised.
            if (WindowExternal != null) events.EvRefreshLShape(WindowExternal.Session.Id);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(23)]
        public void refreshCollection(string location, string collection)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(24)]
        public void refreshNavigationTree()
        {
            Log.Verbose("HttpRuntime.LSAPI:   RefreshNavigationTree call>> start");

            // Reloads the tree of the active primary connection, independent of this instance's
            // window; the reload is called synchronously, so the end log marks when it returned.
            HttpRuntimeUtil.ActivePrimaryConnection.ReloadNavigationTree();

            Log.Verbose("HttpRuntime.LSAPI:   RefreshNavigationTree call>> end");

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(30)]
        public void setCurrentHelpPage(string value)
        {
            // Stored without validation; passing null clears the page, so a later callHelpCenter
            // only logs.
            _helpPage = value;
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(31)]
        public void callHelpCenter(string target)
        {
            // Help opens only through the navigation path, so this guard applies even though it is
            // a help call.
            CheckNavigationAllowed();

            if (_helpPage != null)
            {
                var toHistory = false;
                var context = "";
                var postdata = "";

                // Opens the stored page in NewHeaderless mode, not added to history, with empty
                // context and post data. WindowExternal.Session is read without a null test, so a
                // window must be attached.
                var data = new NavTargetResolvingRequest(_helpPage, LsapiNavMode.NewHeaderless, context, toHistory, postdata, null, WindowExternal.Session, null, null, null, null, null, null);

                HttpRuntimeUtil.ActivePrimaryConnection.ResolveAndNavigate(data);
            }

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(32)]
        public void changePrimaryHelpActivation(bool state)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(33)]
        public void registerOpenHelpCenterCallback(string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(34)]
        public void unregisterOpenHelpCenterCallback(string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }


        [DispId(35)]
        public void registerPrimaryHelpActivationCallback(string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }


        [DispId(36)]
        public void unregisterPrimaryHelpActivationCallback(string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }


        [DispId(40)]
        public void setDirty()
        {
            _dirtyState = true;
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(41)]
        public void clearDirty()
        {
            _dirtyState = false;
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }


        [DispId(42)]
        public void closeSession()
        {
            Log.Verbose("HttpRuntime.JSWrapper:           closeSession");

            var events = HttpRuntime.INSTANCE.GetFoundationEvents();
            // Like the other session calls, the close event goes only to the attached session; a
            // detached instance just logs.
            if (WindowExternal != null) events.EvCloseSession(WindowExternal.Session.Id);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }


        [DispId(43)]
        public void refreshSession()
        {
            Log.Verbose("HttpRuntime.JSWrapper:           refreshSession");

            var events = HttpRuntime.INSTANCE.GetFoundationEvents();
            // Same pattern as closeSession, raising the refresh event for the attached session
            // only.
            if (WindowExternal != null) events.EvRefreshSession(WindowExternal.Session.Id);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(44)]
        public void registerDirtyCheckCallback(string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(45)]
        public void unregisterDirtyCheckCallback(string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(46)]
        public void registerBeforeSessionClosureCallback(string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(47)]
        public void unregisterBeforeSessionClosureCallback(string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(48)]
        public bool isDirty()
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            // Returns the flag from the last setDirty or clearDirty, or false if neither has run.
            return _dirtyState;
        }

        [DispId(50)]
        public void navigate([In]string location, [In] object title = null, [In] object mode = null,
                             [In] object windowAttributes = null, [In] object windowId = null,
                             [In] object workProtect = null, [In] object toHistory = null,
                             [In] object getParamsObj = null, [In] object postBodyObj = null)
        {
            // The Footprint is built from the call's parameters and disposed when the block ends,
            // whether the body returns or throws.
            using (new Footprint(null, "(location='", location, "',title=[", title, "],mode=", mode,
                                     ", windowID=", windowId, ", getParams=", getParamsObj,
                          ", postBody=", postBodyObj, ")"))
            {
                try
                {
                    // Mode defaults to LsapiNavMode.New. Because parsing sits inside the try, a
                    // mode that fails to parse is logged like any other failure instead of
                    // reaching the script.
                    LsapiNavMode navMode = EnumExtensionMethods.Parse(LsapiNavMode.New, mode);

                    // The guard is inside the try as well, so a disallowed or unusable window is
                    // only logged and navigate never throws to its caller.
                    CheckNavigationAllowed();

                    // Unlike the other navigation builders, navigate tolerates a detached window
                    // and passes a null session into the request.
                    Session session = WindowExternal == null ? null : WindowExternal.Session;

                    NavTargetResolvingRequest data = new NavTargetResolvingRequest(location, navMode, null, toHistory, postBodyObj,
                                                     getParamsObj, session, title, windowAttributes, windowId, workProtect, null, null);

                    HttpRuntimeUtil.ActivePrimaryConnection.ResolveAndNavigate(data);
                }
                catch (Exception ex)
                {
                    // The exception is logged with the requested location and then dropped; the
                    // caller gets no signal that navigation failed.
                    Log.LogException(ex, "Navigation to: " + location + " not possible");
                }
            }
        }


        [DispId(51)]
        public void navigateAbsolute([In] String target, Object title = null, Object mode = null, Object windowAttributes = null,
                                     Object windowId = null, Object workProtect = null, Object toHistory = null, Object location = null,
                                     Object getParams = null, Object postBodyObj = null)
        {
            // The call is logged before the guard, and after the guard every path throws
            // HttpRuntimeTodoException.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

            CheckNavigationAllowed();
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(52)]
        public void navigateObjectBased([In] string systemAlias, [In] string objectName,
                                        [In] string obnParameters, [In] String operation, Object resolvingMode = null,
                                        Object mode = null, Object windowAttributes = null, Object windowId = null,
                                        Object postBodyObj = null)
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

            CheckNavigationAllowed();
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(53)]
        public void navigateRelative([In] Object levelsUp, Object nodesToDescendInto = null, Object title = null,
                                     Object mode = null, Object windowAttributes = null, Object windowId = null,
                                     Object workProtect = null, Object toHistory = null, Object getParams = null,
                                     Object postBodyObj = null)
        {
            CheckNavigationAllowed();
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(54)]
        public void setHierarchyPosition([In] string location)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(55)]
        public void registerTargetUrlCalculationCallback([In] string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(56)]
        public void unregisterTargetUrlCalculationCallback([In] string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }
        [DispId(57)]
        public void resumeURL([In] String url, Object toHistory = null, Object encodedPostBody = null)
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

            CheckNavigationAllowed();

            // A null toHistory means false. Any other value must be a boxed bool, because the cast
            // throws InvalidCastException for other types, such as the string "true".
            bool bToHistory = toHistory != null ? (bool)toHistory : false;
            // The post body is taken as the text of encodedPostBody; null is passed on as a null
            // string.
            Postbody postbody = new Postbody(ObjectToString(encodedPostBody, null));
            IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();
            // Events and the session id are captured now, on the calling thread, so the queued
            // task still uses them if WindowExternal is cleared before it runs.
            SessionId currentSessionId = (WindowExternal != null) ? WindowExternal.Session.Id : null;
            com.sap.nw.nwbc.uiutil.api.Task task = new com.sap.nw.nwbc.uiutil.api.Task(delegate(com.sap.nw.nwbc.uiutil.api.TaskState ts, Object[] _param)
            {
                using (new Footprint("HttpRuntime -> LSApi.resumeURL: Resume suspended application i.e. navigate to url!"))
                {
                    events.EvResumeSuspendedURL(HttpRuntimeUtil.ActivePrimaryConnection, currentSessionId, url, bToHistory, postbody);
                }
            });

            // BeginRun hands the task to the UI thread and resumeURL returns without waiting for
            // the resume event.
            com.sap.nw.nwbc.uiutil.api.UI.Thread.BeginRun(task, new Object[0]);
        }

        [DispId(60)]
        public string subscribeEvent([In] string nameSpace, [In] string name,
                                     [In, Optional] Object predefinedEventId)
        {
            // As with the eventing plugin, the guard fires before the unconditional
            // HttpRuntimeTodoException.
            CheckEventingAllowed();

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(61)]
        public void raiseEvent([In] string nameSpace, [In] string name,
                               [In] string parameters)
        {
            CheckEventingAllowed();

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(62)]
        public void unsubscribeEvent([In] string eventId)
        {
            CheckEventingAllowed();

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(63)]
        public void registerReceiveEventCallback([In] string functionName)
        {
            CheckEventingAllowed();

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(64)]
        public void unregisterReceiveEventCallback([In] string functionName)
        {
            CheckEventingAllowed();

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(65)]
        public void raiseOpenerEvent(String nameSpace, String name, Object parameters,
                                     Object sourceId = null)
        {
            CheckEventingAllowed();

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(70)]
        public void trace([In] object level, [In] string message)
        {
            // Only non-empty messages are written, at debug level; the call itself is logged
            // either way.
            if (!string.IsNullOrEmpty(message))
                Log.Debug(message);
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(71)]
        public void log([In] object level, [In] string message)
        {
            // Same handling as trace: the message goes to the debug log only when non-empty.
            if (!string.IsNullOrEmpty(message))
                Log.Debug(message);
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        }

        [DispId(80)]
        public void addMenuEntry([In] string menuId, [In] string entryId, [In] object type,
                                 [In] string text, [In] bool @checked, [In] bool enabled,
                                 [In] object sortIndex)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(81)]
        public void xAbleMenuEntry([In] string menuId, [In] string entryId, [In] bool enabled)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }


        [DispId(82)]
        public void xCheckMenuEntry([In] string menuId, [In] string entryId, [In] bool @checked)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(83)]
        public bool getMenuEntryState([In] string menuId, [In] string entryId)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(84)]
        public void removeMenuEntry([In] string menuId, [In] string entryId)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(85)]
        public void registerMenuSelectionCallback([In] string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(86)]
        public void unregisterMenuSelectionCallback([In] string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(90)]
        public void getCurrentHistoryEntry(out string url, out string title, out string location,
                                           out string obnParameters, out string postBody)
        {
            url = "";
            title = "";
            location = "";
            obnParameters = "";
            postBody = "";

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(91)]
        public object getHistoryListSize()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(92)]
        public void getHistoryEntry([In] object index, out string url, out string title,
                                    out string location, out string obnParameters, out string postBody)
        {
            url = "";
            title = "";
            location = "";
            obnParameters = "";
            postBody = "";

            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(99)]
        public Boolean doObjBasedNavigate(object systemAlias = null, object objectName = null,
                                  object obnParms = null, object methodName = null,
                                  object postBodyObj = null, object resolvingMode = null)
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();
            // Builds an object-based request in New mode from the script arguments as given;
            // WindowExternal must be attached because Session is read directly.
            OBNResolvingRequest data = new OBNResolvingRequest(systemAlias, objectName, obnParms, methodName,
                                                               postBodyObj, resolvingMode, LsapiNavMode.New, WindowExternal.Session);
            // Falls back to the remote connection when there is no active primary connection.
            HttpConnection connection = HttpRuntimeUtil.ActivePrimaryConnection ?? HttpRuntimeUtil.ActiveRemoteConnection;
            connection.ResolveAndNavigate(data);
            // Returns true once ResolveAndNavigate returns; a failure surfaces as an exception,
            // not as false.
            return true;
        }


        [DispId(100)]
        public int registerPrintCallback([In] string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(101)]
        public int unregisterPrintCallback([In] string functionName)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(105)]
        public bool isScreenCapturingEnabled()
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(106)]
        public void captureScreen([In, Optional] object silent)
        {
            if (CurrentUrl != null)
            {
                throw new HttpRuntimeTodoException(CurrentUrl);
            }
            throw new HttpRuntimeTodoException();
        }

        [DispId(110)]
        public void doNavigateEPCM(string target, object mode = null, object winFeatures = null, object winName = null, object history = null, object targetTitle = null, object context = null, object postBodyObj = null, object canvAppType = null)
        {
            using (new Footprint())
            {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

            CheckNavigationAllowed();

            // The post body's format depends on whether the active primary connection is remote,
            // so an active primary connection is needed even before the request is built.
            Postbody postbody = JsHelper.GetJsPostBodyForDoNavigate(postBodyObj, HttpRuntimeUtil.ActivePrimaryConnection.Type == ConnectionType.Remote);
            // Convert.ToInt32 accepts numbers and numeric strings, so a mode of "2" or 2 casts to
            // the same EpcmNavMode; null selects New.
            EpcmNavMode epcmNavMode = mode != null ? (EpcmNavMode)Convert.ToInt32(mode) : EpcmNavMode.New;
    
            NavigationResolvingRequest navRequestData = null;
            // CreateNavRequestData fills navRequestData through the ref argument; it stays null
            // when nothing is assigned.
            CreateNavRequestData(winName, target, postbody, epcmNavMode, context, history, targetTitle,
                                 winFeatures, ref navRequestData);

            var connection = HttpRuntimeUtil.ActivePrimaryConnection;
            
                connection.ResolveAndNavigate(navRequestData);
            }
        }

        private void CreateNavRequestData(object winName, string target, object postBodyObj, EpcmNavMode epcmNavMode, object context, object history, object targetTitle, object winFeatures, ref NavigationResolvingRequest navRequestData)
        {
            // A post body naming dynamic parameters sends even an OBN target down the generic
            // NavTargetResolvingRequest path below.
            bool isDynamicParamNavigation = IsDynamicParameterNavigation(postBodyObj);

            if (target.StartsWith("OBN://") && !isDynamicParamNavigation)
            {
                string[] parts;
                string query = null;

                if (target.Contains("?"))
                {
                    // The query after '?' becomes the OBN parameters, and only the text before it
                    // is split into path segments.
                    String[] pathAndQuery = target.Split(new[] { '?' });
                    parts = pathAndQuery[0].Split(new[] { '/' });
                    query = pathAndQuery[1];
                }
                else
                    parts = target.Split(new[] { '/' });

                if (parts.Length == 5)
                {
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (string.IsNullOrEmpty(parts[i]))
                            continue;

                        int pos = parts[i].IndexOf('=');

                        // Each segment is cut to the text after its first '='. "OBN:" has no '='
                        // and becomes "", and so does a segment beginning with '=', since pos must
                        // be above 0; the example leaves A, B and C in segments 2 to 4.
                        parts[i] = pos > 0 ? parts[i].Substring(pos + 1) : "";
                    }

                    // Segments map to the constructor as system alias = parts[3], object name =
                    // parts[2], OBN parameters = query, method = parts[4]; for the example that is
                    // alias B, object A, method C.
                    navRequestData = new OBNResolvingRequest(parts[3], parts[2],
                                                             query, parts[4], postBodyObj,
                                                             null, LsapiNavMode.New,
                                                             WindowExternal.Session);
                }
            }
            else
            {
                // Non-OBN and dynamic-parameter targets keep the whole target string, with the
                // EpcmNavMode value mapped through ToLsapiNavMode.
                navRequestData = new NavTargetResolvingRequest(target, epcmNavMode.ToLsapiNavMode(),
                                                               context, history,
                                                               postBodyObj, null,
                                                               WindowExternal.Session, targetTitle, winFeatures,
                                                               winName, null, null, null);
            }
        }

        private static bool IsDynamicParameterNavigation(object postBodyObj)
        {
            try
            {
                Log.Verbose(
                    "Try to recognize whether it is dynamicparameter navigation, means post body contains string 'dynamicparameter', post body = " +
                    postBodyObj);

                // Null or empty bodies yield false. Otherwise the text is lowercased before the
                // search, so "DynamicParameter=1" and "dynamicparameter" both count.
                var body = !postBodyObj.IsObjectNullOrEmpty() ? postBodyObj.ToString() : null;
                var containsDynamicParameter = body?.ToLower().Contains("dynamicparameter");
                return containsDynamicParameter ?? false;
            }
            catch (Exception ex)
            {
                // Any exception while reading the body is logged at verbose level and the method
                // answers false.
                Log.Verbose("Not possible to recognize whether it is dynamic parameter navigation: " + ex);
            }
            return false;
        }

        [DispId(111)]
        public Boolean doRelativeNavigateEPCM(object basenodename = null, object levelsUp = null, object pnameslist = null, object mode = null, object winFeat = null,
                                      object winName = null, object history = null, object addParams = null, object targetTitle = null,
                                      object context = null, object postBody = null)
        {
            using (new Footprint())
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                CheckNavigationAllowed();

                // internalRelativeNavigateEPCM is async void and is not awaited, so this returns
                // true as soon as the first await is reached; later failures never change the
                // result.
                internalRelativeNavigateEPCM(basenodename, levelsUp, pnameslist, mode, winFeat, winName, history, addParams, targetTitle, context, postBody);
                return true;
            }
        }

        private async void internalRelativeNavigateEPCM(object basenodename, object levelsUp, object pnameslist, object mode, object winFeat, 
                                                            object winName, object history, object addParams, object targetTitle, object context, object postBody)
        {
            using (new Footprint())
            {
            // An empty basenodename makes the navigation relative to the calling session's node,
            // as returned by getBaseNodeName.
            string target = basenodename.IsObjectNullOrEmpty() ? getBaseNodeName() : (basenodename as string) ;

            string nodeId = target;
            model.api.runtime.Node theNode = await HttpRuntimeUtil.ActivePrimaryConnection.FindNode(nodeId);
            // Convert.ToInt32 turns null into 0, so a missing levelsUp skips the relative walk and
            // navigates to the base node itself.
            int levelsUpInt = Convert.ToInt32(levelsUp);

            // isOk stays null when no walk happens, so only an explicit walk failure sets it to
            // false.
            bool? isOk = null;
            if (levelsUpInt > 0 && theNode != null)
            {
                // pnameslist is cast to String, so it must be a string or null.
                KeyValuePair<bool, model.api.runtime.Node> result = await GetRelativeNavigationNode(theNode, levelsUpInt, (String)pnameslist);
                isOk = result.Key;
                theNode = result.Value;
            }

            EpcmNavMode epcmNavMode = mode != null ? (EpcmNavMode)Convert.ToInt32(mode) : EpcmNavMode.New;

            // Fallback when the base node was not found or the walk failed: a node is built whose
            // URL carries the relative-navigation parameters in its query.
            if (theNode == null || isOk == false)
            {
                NavTargetResolvingRequest navRequestData =
                    new NavTargetResolvingRequest(string.IsNullOrEmpty((string)basenodename) ? target : basenodename, epcmNavMode.ToLsapiNavMode(),
                                                                 context, history,
                                                                 postBody, addParams,
                                                                 WindowExternal.Session, targetTitle, winFeat,
                                                                 winName, null, levelsUp, pnameslist);

                theNode = CreateNavigationNodeWithoutResolving(navRequestData);
            }

            bool putToHistory = false;
            // history is read through bool.TryParse of its text, so "true" or "True" gives true
            // and anything else leaves false.
            if (history != null) bool.TryParse(history.ToString(), out putToHistory);

            Postbody postBodyParams = JsHelper.GetJsPostBodyForDoNavigate(postBody, HttpRuntimeUtil.ActivePrimaryConnection.Type == ConnectionType.Remote);

            if (theNode != null)
            {
                // A node whose own mode is New is opened with Hidden mode instead of the requested
                // one.
                if (theNode.NavigationMode == model.api.runtime.LsapiNavMode.New)
                    epcmNavMode = EpcmNavMode.Hidden;
            }
            else
            {
                if (target != null)
                {
                    // check if target contains query, extract it and append it to target
                    int posX = target.IndexOf('?');
                    string extraApplicationParams = null;
                    // A '?' at index 0 is not treated as a query separator because posX must be
                    // above 0.
                    if (posX > 0 && target.Length > posX)
                    {
                        extraApplicationParams = target.Substring(posX + 1);
                        target = target.Substring(0, posX);
                    }

                    string url = HttpRuntimeUtil.ActivePrimaryConnection.GetSysParamValue(SystemInfoParamT.PortalUrl) +
                                 HttpRuntimeUtil.ActivePrimaryConnection.GetSysParamValue(SystemInfoParamT.PortalNavigationPath) +
                                 "?NavigationTarget=" + target;

                    if (extraApplicationParams != null) url = url + "&" + extraApplicationParams;

                    NavigationNode theNavigationNode = new NavigationLeaf(HttpRuntimeUtil.ActivePrimaryConnection, target);
                    theNavigationNode.SetUrl(url);
                    theNavigationNode.SetDisplayName(targetTitle == null ? "" : targetTitle.ToString());
                    theNavigationNode.AppType = model.api.runtime.AppType.Bsp;
                    // The app type becomes WebGui when the URL contains "/webgui/" and Bsp
                    // otherwise.
                    theNavigationNode.AppType = url.Contains("/webgui/")?model.api.runtime.AppType.WebGui:model.api.runtime.AppType.Bsp;

                    theNode = theNavigationNode;
                }
            }

            // Read after the awaits, so a window detached meanwhile yields a null calling session
            // id.
            var sessionId = WindowExternal != null ? WindowExternal.Session.Id : null;
            IRuntimeEvents events = HttpRuntime.INSTANCE.GetFoundationEvents();

            try
            {
                // Protected work and session suspension are off; window attributes are parsed from
                // winFeat's text, or from "" when it is null.
                model.api.runtime.NavigationContext navContext = new model.api.runtime.NavigationContext(theNode)
                                                                 {
                                                                     CallingSessionId = sessionId,
                                                                     Title = ObjectToString(targetTitle, null),
                                                                     NavigationMode = epcmNavMode.ToLsapiNavMode(),
                                                                     WindowAttributes = model.api.runtime.WindowOpenAttributes.Parse(ObjectToString(winFeat, "")),
                                                                     ProtectedWork = false,
                                                                     PutToHistory = putToHistory,
                                                                     Postbody = postBodyParams,

                                                                     SuspendCurrentSession = false,
                                                                     TerminationAttrKey = null
                                                                 };
                events.OnNavigate(navContext);
            }
            catch (Exception ex)
            {
                // Exceptions from building the context or from OnNavigate are swallowed here, so
                // none leave the async method.
                DebugUtil.IgnoreException(ex, "?");
            }
            }
        }

        private string getBaseNodeName()
        {
            // get id of current node
            string basenodename = null;
            // Reads the attached window's session directly, so WindowExternal must be set.
            model.api.runtime.Node currNode = WindowExternal.Session.Node;
            if (currNode != null)
            {

                string id = currNode.Id;
                // Only ids containing "navurl:" are rewritten; any other id of the current node is
                // returned unchanged.
                if (id != null && id.Contains("navurl:"))
                {
                    try
                    {
                        // Get originId from naviagation report, in Portal case the navurl is already resoved, left the trace here to indentify whether the 
                        // entry has right origin id
                        id = (currNode as NavigationNode)?.OriginId ?? (currNode as PortalNode)?.TargetId; // see CSN#1419
                        if (id != null && !id.Contains("ROLES:") && !id.Contains("pcd:"))
                        {
                            id = "ROLES://" + id;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and id keeps whatever value it held when the
                        // exception occurred.
                        Log.Error("Not possible to identify the id of base node: " + currNode + ". Exception: " + ex);
                    }
                }
                basenodename = id;
            }
            return basenodename;
        }


        private async Task<KeyValuePair<bool, model.api.runtime.Node>> GetRelativeNavigationNode(model.api.runtime.Node currentNode, int levelsUp, string pnamesList)
        {
            // Key is false only when a path list was given and no matching descendant exists.
            // Value is the descendant the list leads to, so without a list it is null even when
            // the ancestor exists.
            model.api.runtime.Node ancestor = getAncestor(currentNode, levelsUp);
            model.api.runtime.Node descendant = null;

            if (ancestor != null)
            {
                if (pnamesList.IsSet())
                {
                    descendant = await findDescendant(pnamesList, ancestor);
                    if (descendant == null)
                    {
                        Log.Warn("findDescendant failed");
                        return new KeyValuePair<bool, model.api.runtime.Node>(false, null);
                    }
                }
            }
            return new KeyValuePair<bool, model.api.runtime.Node>(true, descendant);
        }


        private model.api.runtime.Node getAncestor(model.api.runtime.Node currentNode, int nLevelsUp)
        {
            // A negative count throws, and zero returns currentNode itself.
            if (nLevelsUp < 0) throw new Exception("Exception: levelsUp parameter cann't be less null");
            
            model.api.runtime.Node theResult = currentNode;
            int i = 0;
            // For levelsUp 2 from a node whose parent is the root, the first step reaches the
            // root, root.Parent is null, the loop stops at i = 1, and 1 < 2 gives null.
            for (; i < nLevelsUp && theResult.Parent != null; ++i)
            {
                theResult = theResult.Parent;
            }           
            // The walk stops at a node without parent, so a count above the node's depth ends
            // below with null.
            if (i >= nLevelsUp)
            {
                Log.Verbose("getAncestor: found ancestor node:" + theResult);
                return theResult;
            }
            theResult = null;
            Log.Warn("ancestor not found (nLevelsUp %i too big!)");
            return theResult;
        }

        /// <summary>
        /// Each path name searches the children of the previous match, so "a/b" returns the
        /// grandchild matching "b" below the child matching "a", and null when a name matches none.
        /// </summary>
        private async Task<model.api.runtime.Node> findDescendant(string pnamesListString, model.api.runtime.Node baseNode)
        {
            // pnameslist may contain several keywords separated by line separator
            string[] pathNames = pnamesListString.Split(new[] { '\n', '\r', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Stays null when the list yields no names.
            model.api.runtime.Node descendant = null;
            foreach (string pathName in pathNames)
            {
                string pathNameTrimmed = pathName.Trim();
                if (pathNameTrimmed.IsSet() && baseNode != null)
                {
                    // find node matching "path"
                    baseNode = descendant = await findChildByPath(baseNode, pathName);
                }
            }
            return descendant;
        }

        private async Task<model.api.runtime.Node> findChildByPath(model.api.runtime.Node baseNode, String pathName)
        {
            IList<model.api.runtime.Node> nodes = await baseNode.GetChildren();
            // Picks the first child, in GetChildren order, whose Url contains the name as a
            // case-sensitive substring, so "ord" matches a child whose Url contains "/orders/".
            return nodes.FirstOrDefault(child => child.Url.Contains(pathName));
        }

        private NavigationNode CreateNavigationNodeWithoutResolving(NavTargetResolvingRequest requestData)
        {
            // GetNavigationUrl may return null; string concatenation treats null as "", so the URL
            // then starts with "?RelativeLevelsup=".
            string navUrl = GetNavigationUrl();

            navUrl = navUrl + "?RelativeLevelsup=" + requestData.LevelsUp;

            // relative path list (if any)
            String relativePathList = requestData.PathNamesList;
            if (relativePathList.IsSet())
            {
                // The path list and title are URL-encoded, while context and unescaped parameters
                // below are appended exactly as given.
                navUrl = navUrl + "&RelativePathlist=" + ConvertUtils.UrlEncode(relativePathList);
            }

            navUrl = navUrl + "&HistoryMode=" + requestData.History;

            // target canvas title (if set)
            String targetTitle = requestData.TargetTitle;
            if (targetTitle.IsSet())
            {
                navUrl = navUrl + "&TarTitle=" + ConvertUtils.UrlEncode(targetTitle);
            }

            // context (if set) format {n0=v0;n1=v1; ... }
            String context = requestData.Context; 
            if (context.IsSet()) 
            {
                navUrl = navUrl + "&NavigationContext=" + context;
            }

            // additional Application parameter (if set) 
            if (requestData.UnescapedParameters.IsSet())
            {
                navUrl = navUrl + "&" + requestData.UnescapedParameters;
            }

            // Parameters always appear in the same order: levels, optional path list, history,
            // optional title, context and extra parameters, mode, then the optional base node.
            navUrl = navUrl + "&NavMode=" + requestData.Mode;

            // NavigationBaseNode Id
            string navTarget = requestData.NavigationTarget;
            if (navTarget.IsSet())
            {
                navUrl = navUrl + "&RelativeNavBase=" + navTarget;
            }

            // Without a navigation target a fresh GUID is used as id, so every such fallback node
            // is distinct.
            string id = navTarget ?? Guid.NewGuid().ToString();
            var theNavigationNode = new NavigationLeaf(HttpRuntimeUtil.ActivePrimaryConnection, id);
            theNavigationNode.SetUrl(navUrl);
            theNavigationNode.SetDisplayName(targetTitle ?? "");
            theNavigationNode.SetNavigationMode(requestData.Mode);
            theNavigationNode.AppType = model.api.runtime.AppType.Bsp;
            theNavigationNode.AppType = navUrl.Contains("/webgui/")?model.api.runtime.AppType.WebGui:model.api.runtime.AppType.Bsp;

            return theNavigationNode;
        }


        private string GetNavigationUrl()
        {
            HttpConnection connection = HttpRuntimeUtil.ActivePrimaryConnection;
            string navUrl = null;
            // Both system parameters must be set; if either is missing the method returns null
            // rather than a partial URL.
            if (connection.GetSysParamValue(SystemInfoParamT.PortalUrl).IsSet() &&
                connection.GetSysParamValue(SystemInfoParamT.PortalNavigationPath).IsSet())
            {
                navUrl = connection.GetSysParamValue(SystemInfoParamT.PortalUrl) +
                         connection.GetSysParamValue(SystemInfoParamT.PortalNavigationPath);
            }
            return navUrl;
        }

        private string ConvertPathnamesList(string pathNamesList)
        {
            // pnameslist may contain several keywords separated by line separator
            string[] pathnames = pathNamesList.Split(new[] { '\n', '\r', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);

            // create list of target paths for e.g. automatic node expansion
            string pnameslist = pathnames.Length > 0 ? "{" : null;
            foreach (string pathname in pathnames)
            {
                string pathnameTrimmed = pathname.Trim();
                if (pathnameTrimmed.IsSet())
                {
                    pnameslist = pnameslist + ";" + pathnameTrimmed;
                }
            }
            // For "a/b c" the names a, b and c give "{;a;b;c}", which is then URL-encoded; each
            // name, the first included, is preceded by ';'.
            pnameslist = pnameslist == null ? null : ConvertUtils.UrlEncode(pnameslist + "}");
            return pnameslist;
        }

        [DispId(112)]
        public Boolean doObjBasedNavigateEPCM(object systemAlias = null, object objectName = null,
                                      object obnParms = null, object methodName = null,
                                      object postBodyObj = null, object resolvingMode = null)
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();

            using (new Footprint())
            {
                CheckNavigationAllowed();
                
                // Same request shape as doObjBasedNavigate: New mode and the attached session,
                // which must not be null.
                OBNResolvingRequest requestData = new OBNResolvingRequest(systemAlias, objectName, obnParms, methodName,
                                                                          postBodyObj, resolvingMode,
                                                                          LsapiNavMode.New, WindowExternal.Session);

                var connection = HttpRuntimeUtil.ActivePrimaryConnection;

                
                    // Unlike doObjBasedNavigate, there is no fallback to the remote connection
                    // here.
                    connection.ResolveAndNavigate(requestData);
                

                return true;
            }
        }

        [DispId(133)]
        public object tmpval
        {
            get
            {
                Log.Verbose("HttpRuntime.JSWrapper:           get tmpval");
                // Returns the object last assigned by a script, or null before any assignment.
                return _intTmpVal;
            }
            set
            {
                Log.Verbose("HttpRuntime.JSWrapper:           set tmpval");
                _intTmpVal = value;
            }
        }

        [ComVisible(false)]
        private static string ObjectToString(object value, string defaultValue)
        {
            // Null maps to defaultValue, and anything else to its ToString text, so a boxed bool
            // becomes "True" or "False".
            return value != null ? value.ToString() : defaultValue;
        }
    }
}
