// Stand-in for the host program's API (namespace com.sap.nw.nwbc.browser): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.browser
{
    public interface INavigationStartingEventArgs {}
    public interface IWebResourceEventArgs {}
    /// <summary>The answer of a script the host browser ran in the page.</summary>
    public interface IJavascriptResponse
    {
        bool Success { get; }
        object Result { get; }
    }
}
