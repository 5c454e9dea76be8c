using System;
using System.Runtime.CompilerServices;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.api
{
    /// <summary>
    /// Conforms with IF_EPCM_EXPORT
    /// </summary>
    #region interface IF_EPCM_EXPORT
    public interface IEpcmEvent
    {

        /// <summary> Event namespace</summary>
        String eventNameSpace { get; }

        /// <summary>Event name</summary>
        String eventName { get; }

        /// <summary> The data object. This could be anything from a single value or string or object</summary>
        Object dataObject { get; }
    }
    #endregion
}
