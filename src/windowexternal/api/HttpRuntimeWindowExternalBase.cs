/*
 * Declares the window-external members the HTTP runtime must supply on top of
 * WindowExternalAbstract. Each member is pinned to a fixed COM dispatch id, so late-bound callers
 * reach it by a stable number.
 */
using System;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.api
{
    /// <summary>
    /// Partial implementation of the windowExternal API in HTTP Runtime
    /// </summary>
    public abstract class HttpRuntimeWindowExternalBase : WindowExternalAbstract
    {
        [DispId(1)]
        public abstract string help { get; }
        
        [DispId(110)]
        public abstract void AddFavorite(string url, string title = null);
        
        [DispId(111)]
        public abstract int AddToFavoritesBar([In] string url, [In] string title, Object Type = null);
    }
}
