/*
 * Window-external object for side panel content, holding the EPCM, LS API and data context objects
 * that script reaches through it. Construction links the EPCM object, and the LS API when it is an
 * LShapeApi, back to this instance; Dispose removes the EPCM link and releases the held objects.
 * getShellApiOnce hands out a clone of the shell API a single time and then disables itself.
 * Members marked ComVisible(false) are hidden from script, and the DispId values give the exposed
 * properties fixed dispatch ids.
 */
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SidePanelWindowExternal : SidePanelWindowExternalAbstract
    {
        [ComVisible(false)]
        private IEpcmApi _epcm;

        [ComVisible(false)]
        private ILShapeApi _lsapi;

        [ComVisible(false)]
        private IDataContext _dataContext;

        [ComVisible(false)]
        private Session _correspondingSession;

        [ComVisible(false)]
        private IShellApi _shellApi;

        [ComVisible(false)]
        private IJsConsole _console;

        /// <summary>
        /// Shared by all instances; it only gives each instance a distinct number for ToString.
        /// </summary>
        [ComVisible(false)]
        private static int _instanceCounter = 0;

        [ComVisible(false)]
        private readonly int _instanceNumber;

        internal SidePanelWindowExternal( Session correspondingSession, IEpcmApi epcm, ILShapeApi lsapi )
        {
            // Interlocked keeps the numbers distinct when instances are created on several
            // threads; the first instance gets 1.
            _instanceNumber = Interlocked.Increment( ref _instanceCounter );
            Enabled = true;

            _epcm    = epcm;
            _lsapi   = lsapi;
            _shellApi = null;

            // Only the concrete LShapeApi has the WindowExternal back-reference, so other
            // ILShapeApi implementations are left unlinked.
            if( _lsapi is LShapeApi )
                ((LShapeApi) _lsapi).WindowExternal = this;

            // epcm is dereferenced without a null check, so a null argument throws here.
            _epcm.WindowExternal = this;
            _correspondingSession = correspondingSession;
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
        public override void Dispose()
        {
            // The EPCM back-reference is cleared before that object is disposed, so it no longer
            // points at this instance during its disposal.
            using ( new Footprint() )
            {
                _epcm.WindowExternal = null;
                _epcm.Dispose();
                _epcm = null;

                _lsapi.Dispose();
                _lsapi = null;

                // A data context exists only if SetDataContext was called, hence the
                // null-conditional call.
                _dataContext?.Dispose();
                _dataContext = null;

                _correspondingSession = null;
            }
        }

        /// <summary>
        /// Returns null while disabled. While enabled and holding a shell API, it returns a clone
        /// and sets Enabled to false, so the next call gets null. With no shell API held, it
        /// returns null and stays enabled.
        /// </summary>
        public override IShellApi getShellApiOnce()
        {
            if ( !IsEnabled() )
                return null;

            IShellApi shellApi = null;

            if( _shellApi != null )
            {
                shellApi = (IShellApi) ((ICloneable) _shellApi).Clone();
                Enabled  = false;
            }

            return shellApi;
        }

        /// <summary>
        /// Gives proxies the shell API itself, not a clone, and leaves Enabled unchanged.
        /// </summary>
        [ComVisible(false)]
        public override IShellApi getPrivateShellApi()
        {
            return _shellApi;
        }

        [ComVisible( true )]
        public override IEpcmApi getPrivateEpcm()
        {
            using ( new Footprint( null, " window.external=", this.ToString() ) )
            {
                return _epcm;
            }
        }

        public override IJsConsole console
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// For example, "SidePanelWindowExternal#3" for the third instance; getPrivateEpcm writes
        /// it into its trace footprint.
        /// </summary>
        public override String ToString()
        {
            return "SidePanelWindowExternal#" + _instanceNumber;
        }

        //
        // Important for reflection, which uses upper-case names to access properties/methods in
        // JScript
        //
        [DispId(1)]
        public override IDataContext DataContext
        {
            get
            {
                return _dataContext;
            }
        }

        [DispId(100)]
        public override IEpcmApi epcm
        {
            get
            {
                return _epcm;
            }
        }

        [DispId(101)]
        public override ILShapeApi lsapi
        {
            get
            {
                return _lsapi;
            }
        }

        [DispId(102)]
        public override IInternalApi Intapi
        {
            get
            {
                // Side panels do not provide Intapi; every read logs a warning and gets null.
                Log.Warn( "Unsupported access to SidePanelWindowExternal.Intapi" );
                return null;
            }
        }

        /// <summary>
        /// Hidden from COM; this is the only setter for the value DataContext returns.
        /// </summary>
        [ComVisible(false)]
        internal void SetDataContext( IDataContext context )
        {
            _dataContext = context;
        }
    }
}
