// Stand-in for the host program's API (namespace com.sap.nw.nwbc.browser): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.browser
{
    public interface INavigationStartingEventArgs {}
    public interface IWebResourceEventArgs {}
}
