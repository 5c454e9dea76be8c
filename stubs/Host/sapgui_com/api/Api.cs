// Stand-in for the host program's API (namespace com.sap.nw.nwbc.sapgui_com.api): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.sapgui_com.api
{
    public interface ISapGuiSso2 {}
    public class SapguiUrl {}
}
