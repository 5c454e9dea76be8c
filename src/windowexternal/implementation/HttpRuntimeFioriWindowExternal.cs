/*
 * Variant of the window-external object that keeps the base constructor's wiring but hides the
 * event, shape and internal APIs from script. Each of the three overridden properties is hidden
 * from COM and returns null whatever the enabled state is.
 */
using System;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.httpruntime.session;
using com.sap.nw.nwbc.model.api.windowexternal;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class HttpRuntimeFioriWindowExternal : HttpRuntimeWindowExternal
    {
        public HttpRuntimeFioriWindowExternal(SapSession correspondingSession) : base( correspondingSession) { }

        [ComVisible(false)]
        public override IEpcmApi epcm
        {
            get
            {
                return null;
            }
        }

        [ComVisible(false)]
        public override ILShapeApi lsapi
        {
            get
            {
                return null;
            }
        }

        [ComVisible(false)]
        public override IInternalApi Intapi
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The prefix differs from the base class's, but the number comes from the same shared
        /// counter, so traces of both kinds never repeat a number.
        /// </summary>
        public override String ToString()
        {
            return "HttpRuntimeFioriWindowExternal#" + _instanceNumber;
        }
    }
}
