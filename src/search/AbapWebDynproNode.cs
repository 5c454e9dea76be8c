using System;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.search
{
    /// <summary>
    /// ABAP webdynpro node with special node ID for search service
    /// </summary>
    class AbapWebDynproNode : MutableNode
    {
        /// <summary>
        /// The node type is always WEB_DYNPRO; only the display name, ID and URL vary.
        /// </summary>
        public AbapWebDynproNode(Connection connection, String displayName, String id, String url) :
            base(connection, displayName, id, url, CanvasAppType.WEB_DYNPRO)
        {
        }
    }
}
