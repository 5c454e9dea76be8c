/*
 * Builds the COM-visible object that script in a hosted page reaches, grouping a shape API, an
 * event API, an internal API, a shell API and a console around one session. The constructor
 * creates the shape API first and hands it to the other APIs, then points the shape and event APIs
 * back at this object. Several script properties are gated by IsEnabled(), and getShellApiOnce
 * sets Enabled to false after cloning the shell API. Dispose releases every sub-API and drops the
 * session.
 */
using System;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.httpruntime.extension_api.utils;
using com.sap.nw.nwbc.httpruntime.session;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.httpruntime.windowexternal.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("CD3BAB9C-12A6-4136-935F-F768F3D8F50B")]
    [ComVisible(true)]
    public class HttpRuntimeWindowExternal : HttpRuntimeWindowExternalBase
    {
        private IEpcmApi _epcm;
        private IInternalApi _intapi;
        private IJsConsole _console;

        /// <summary>
        /// Handed out to script only as a clone by getShellApiOnce; the held instance itself is
        /// reachable through getPrivateShellApi.
        /// </summary>
        [ComVisible(false)]
        private IShellApi _shellApi;

        /// <summary>
        /// Shared by all instances and advanced with Interlocked.Increment, so concurrent
        /// constructions still get distinct numbers; for example, the third object built anywhere
        /// prints as #3.
        /// </summary>
        [ComVisible(false)]
        private static int _instanceCounter;

        [ComVisible(false)]
        protected readonly int _instanceNumber;

        private SapSession _correspondingSession;
        /// <summary>
        /// Set only through SetDataContext and disposed by Dispose, so a context passed in becomes
        /// owned by this object.
        /// </summary>
        private IDataContext _dataContext;
        /// <summary>
        /// Created by the field initializer even when no session is given, so lsapi is non-null
        /// from construction until Dispose.
        /// </summary>
        private MainLShapeApi _lsapi = new MainLShapeApi();

        public HttpRuntimeWindowExternal(SapSession correspondingSession)
        {
            Enabled = true;
            _instanceNumber = System.Threading.Interlocked.Increment(ref _instanceCounter);

            // can happen during initialization
            if (correspondingSession != null)
            {
                // The session's IsFlpContent flag picks the event API class; both get the shared
                // shape API and the session's script executor.
                if (correspondingSession.IsFlpContent)
                    _epcm = new FioriEpcmApi(_lsapi, EpcmApi.Features.All, correspondingSession.ScriptExecutor);
                else
                    _epcm = new MainEpcmApi(_lsapi, EpcmApi.Features.All, correspondingSession.ScriptExecutor);

                _correspondingSession = correspondingSession;
                _intapi = new InternalApi(_lsapi, correspondingSession);

                // The back references are set after every sub-API that shares _lsapi has been
                // created.
                _lsapi.WindowExternal = this;
                _epcm.WindowExternal = this;
                _shellApi = new ShellApi(_lsapi, correspondingSession);
                _console = new JsConsole();
            }
        }

        [ComVisible(false)]
        public override void Dispose()
        {
            using var footprint = new Footprint();

            // Each member is disposed and then nulled, so a second Dispose call skips them instead
            // of disposing twice.
            if (_lsapi != null)
            {
                _lsapi.Dispose();
                _lsapi = null;
            }

            if (_epcm != null)
            {
                ((IDisposable)_epcm).Dispose();
                _epcm = null;
            }

            if (_intapi != null)
            {
                ((IDisposable)_intapi).Dispose();
                _intapi = null;
            }

            if (_dataContext != null)
            {
                ((IDisposable)_dataContext).Dispose();
                _dataContext = null;
            }

            if (_shellApi != null)
            {
                ((IDisposable)_shellApi).Dispose();
                _shellApi = null;
            }

            // The session and console are only dropped, not disposed; this object does not own
            // them.
            _correspondingSession = null;
            _console = null;
        }

        /// <summary>
        /// Returns a clone, not the held shell API, and only while enabled. Example: the first call
        /// clones and sets Enabled to false. Later calls then fail IsEnabled and return null, and
        /// epcm, lsapi, Intapi and DataContext are gated by the same check.
        /// </summary>
        public override IShellApi getShellApiOnce()
        {
            using var footprint = new Footprint(null, "enabled=", Enabled, " window.external=", ToString(),
                                                " session.Node=", _correspondingSession?.Node?.ToString());

            if (!IsEnabled())
                return null;

            IShellApi newShellApi = null;
            if (_shellApi != null)
            {
                newShellApi = (IShellApi)((ICloneable)_shellApi).Clone();
                Log.Verbose("cloning IShellApi object.");

                // Can be used only once, so disable it after have been cloned.
                Enabled = false;
            }
            // When no session was given, _shellApi is null. The result is then null and Enabled
            // stays true.
            return newShellApi;
        }

        /// <summary>
        /// Skips the enabled check and returns the held instance itself; it is hidden from COM, so
        /// only managed callers get it.
        /// </summary>
        [ComVisible(false)]
        public override IShellApi getPrivateShellApi()
        {
            return _shellApi;
        }

        /// <summary>
        /// Unlike epcm, this skips the enabled check and stays COM-visible, so script can still
        /// reach the event API after getShellApiOnce has run.
        /// </summary>
        [ComVisible(true)]
        public override IEpcmApi getPrivateEpcm()
        {
            using var footprint = new Footprint(null, " window.external=", ToString());
            return _epcm;
        }

        public override IJsConsole console
        {
            get
            {
                return _console;
            }
        }

        public override String ToString()
        {
            return "HttpRuntimeWindowExternal#" + _instanceNumber;
        }

        //-----------------------------------------------------------------
        #region Properties

        [DispId(1)]
        public override String help
        {
            get
            {
                return "HttpRuntime implementation";
            }
        }

        [DispId(100)]
        public override IEpcmApi epcm
        {
            get
            {
                return IsEnabled() ? _epcm : null;
            }
        }

        [DispId(101)]
        public override ILShapeApi lsapi
        {
            get
            {
                return IsEnabled() ? _lsapi : null;
            }
        }

        [DispId(102)]
        public override IInternalApi Intapi
        {
            get
            {
                return IsEnabled() ? _intapi : null;
            }
        }

        #endregion
        //-----------------------------------------------------------------
        #region Methods

        [DispId(110)]
        public override void AddFavorite(string url, string title = null)
        {
            Log.Debug("HttpRuntimeWindowExternal: AddFavorite method with parameters url='" + (url ?? "[NULL]") + "', title='" + (title ?? "[NULL]") + "'");

            if (CurrentUrl != null)
                throw new HttpRuntimeTodoException(CurrentUrl);
            throw new HttpRuntimeTodoException();
        }

        [DispId(111)]
        public override int AddToFavoritesBar([In] String url, [In] String title, object type = null)
        {
            Log.Debug("HttpRuntimeWindowExternal: AddFavoriteBar method with parameters url='" + (url ?? "[NULL]") + "', title='" + (title ?? "[NULL]") + "', type='" + (type ?? "[NULL]") + "'");

            if (CurrentUrl != null)
                throw new HttpRuntimeTodoException(CurrentUrl);
            throw new HttpRuntimeTodoException();
        }
        #endregion

        /// <summary>
        /// Null until SetDataContext is called, and null whenever the instance is disabled.
        /// </summary>
        [DispId(112)]
        public override IDataContext DataContext
        {
            get
            {
                return IsEnabled() ? _dataContext : null;
            }
        }

        [ComVisible(false)]
        internal void SetDataContext(IDataContext context)
        {
            // Replaces the reference without disposing any earlier context.
            _dataContext = context;
        }

        [ComVisible(false)]
        public override Session Session
        {
            get
            {
                return _correspondingSession;
            }
        }

        [ComVisible(false)]
        internal String CurrentUrl
        {
            get
            {
                // Returns null if the session, its node or the node's URL is missing.
                if (_correspondingSession != null
                    && _correspondingSession.Node != null
                    && _correspondingSession.Node.Url != null)
                    return _correspondingSession.Node.Url;
                return null;
            }
        }

        [ComVisible(false)]
        public bool Dirty
        {
            get
            {
                // Reads the gated public properties, not the fields. A disabled instance, or one
                // built without a session (epcm null), therefore reports false.
                return lsapi != null && epcm != null && (lsapi.isDirty() || epcm.getLocalDirty());
            }
        }
    }
}
