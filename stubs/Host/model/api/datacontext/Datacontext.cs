// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.datacontext): only what src/ uses.
using System;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.model.api.datacontext
{
    /// <summary>The host's data context as a session sees it; it hands out a facade per author.</summary>
    public interface IDataContextInternal
    {
        IDataContext GetComFacade(Author author, CallbackExecutor callbackExecutor);
    }

    /// <summary>Who writes to the data context: the canvas page of a node or a side panel of it.</summary>
    public class Author
    {
        private Author(Node node, bool isSidepanel)
        {
            Node = node;
            IsSidepanel = isSidepanel;
        }

        public Node Node { get; private set; }
        public bool IsSidepanel { get; private set; }

        public static Author ForCanvas(Node node) { return new Author(node, false); }
        public static Author ForSidepanel(Node node) { return new Author(node, true); }

        public override string ToString() { return (IsSidepanel ? "sidepanel:" : "canvas:") + (Node != null ? Node.Id : null); }
    }
}
