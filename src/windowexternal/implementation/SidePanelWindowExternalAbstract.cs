/*
 * Gives side panel window-external implementations a common abstract base with a protected
 * constructor, adding nothing else to WindowExternalAbstract.
 */
namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    public abstract class SidePanelWindowExternalAbstract : com.sap.nw.nwbc.model.api.runtime.WindowExternalAbstract
    {
        protected SidePanelWindowExternalAbstract()
        {
        }
    }
}
