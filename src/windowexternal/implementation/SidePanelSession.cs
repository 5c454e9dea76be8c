/*
 * Ties a side panel app node to its own window-external object and keeps the data context handed
 * to it. A non-null context is stored, and a COM facade authored for the side panel node is
 * forwarded to the window external. A null context disposes the window external for good, and the
 * stored context stays unchanged. After that, later contexts are still stored but are no longer
 * forwarded.
 */
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    public sealed class SidePanelSession : Session
    {
        private SidePanelWindowExternal _windowExternal;
        private IDataContextInternal _dataContextInternal;
        
        public SidePanelSession(Node sidepanelApp, IEpcmApi epcm, ILShapeApi lsapi)
            : base(sidepanelApp)
        {
            _windowExternal = new SidePanelWindowExternal(this, epcm, lsapi);
        }
        
        public IWindowExternal WindowExternal
        {
            get { return _windowExternal; }
        }

        public override IDataContextInternal DataContextInternal
        {
            get { return _dataContextInternal; }
        }
        
        public override void SetDataContext(IDataContextInternal dataContextInternal, CallbackExecutor callbackExecutor)
        {
            using (new Footprint(null, "dataContext=", dataContextInternal, ", CallbackExecutor=", callbackExecutor))
            {
                if (null != dataContextInternal)
                {
                    _dataContextInternal = dataContextInternal;
                    
                    Author author = Author.ForSidepanel(Node);
                    // The null-conditional covers a window external already disposed by an earlier
                    // null context.
                    _windowExternal?.SetDataContext(dataContextInternal.GetComFacade(author, callbackExecutor));
                }
                else if (null != _windowExternal)
                {
                    _windowExternal.Dispose();
                    _windowExternal = null;
                }
            }
        }

    }
}
