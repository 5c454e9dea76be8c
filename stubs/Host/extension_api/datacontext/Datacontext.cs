// Stand-in for the host program's API (namespace com.sap.nw.nwbc.extension_api.datacontext): only what src/ uses.
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.extension_api.datacontext
{
    /// <summary>The data context facade a page reaches through window.external.DataContext.</summary>
    public interface IDataContext : IDisposable {}

    /// <summary>A read-only list handed to pages.</summary>
    public class ImmutableArrayImpl
    {
        private readonly List<object> _items;

        public ImmutableArrayImpl(IEnumerable<object> items)
        {
            _items = new List<object>(items);
        }

        public int count { get { return _items.Count; } }
        public object at(int index) { return _items[index]; }
    }
}
