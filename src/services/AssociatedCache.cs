using com.sap.nw.nwbc.model.api.runtime;
using System.Collections.Generic;

using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.util;

namespace com.sap.nw.nwbc.httpruntime.services
{
    /// <summary>
    /// Struct is for creating structured query data for calling AssociatedCanvas web service
    /// </summary>
    public struct SearchParams
    {        
        public string Service;

        public string Role;

        public string NodeId;

        public string Wda;

        public string Transaction;

        public string Url;

        public bool Expand;

        public Connection Connection;

        //Is any condition defined and fill correctly
        public bool IsSet
        {
            get
            {
                // Service and Expand are not counted here; at least one of Role, NodeId, Wda,
                // Transaction or Url must be set.
                if (Role.IsSet() == false && NodeId.IsSet() == false && Wda.IsSet() == false && Transaction.IsSet() == false && Url.IsSet() == false)
                {                    
                    return false;
                }

                return true;
            }
        }

        public override bool Equals(object obj)
        {
            // Throws when obj is null or of another type; Expand and Connection are not compared.
            SearchParams searchParams=(SearchParams)obj; 
            if(searchParams.Wda == Wda && searchParams.Url == Url && searchParams.Transaction == Transaction && searchParams.Role == Role && searchParams.NodeId == NodeId && searchParams.Service == Service)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Generates key based on search params(Url may be different between two calls, but actually it is the same;        
        /// </summary>
        /// <returns></returns>
        public string GenerateKey()
        {
            // Empty parts are left out and each part names its field, so "S" with Role "R" and Wda
            // "W" starts "S-role=R-wda=W"; the expand flag and the GUID of the connection's
            // landscape entry follow.
            return this.Service +  
                (this.Role.IsSet() ? "-role=" + this.Role : "") +
                (this.NodeId.IsSet() ? "-nodeid=" + this.NodeId : "") +
                (this.Wda.IsSet() ? "-wda=" + this.Wda : "") +
                (this.Transaction.IsSet() ? "-tr=" + this.Transaction : "") +
                (this.Url.IsSet() ? "-url=" + this.Url : "") +
                (this.Expand ? "-expand" : "") +
                "-" + this.Connection?.LandscapeService?.GUID;
        }
    }

    /// <summary>
    /// Class for caching information for associated canvases for interal life time of runtime only
    /// </summary>
    public static class AssociatedCache
    {
        private static Dictionary<string, List<Node>> _cache = new Dictionary<string, List<Node>>(); 
        
        /// <summary>
        /// Add given nodes for given search query to cache;
        /// </summary>
        /// <param name="query"></param>
        /// <param name="nodes"></param>
        public static void AddToCache(SearchParams query, List<Node> nodes)
        {
            var queryKey = query.GenerateKey();
            // Adding, reading, checking and clearing all take the same lock.
            lock(_cache)
            {
                if (!_cache.ContainsKey(queryKey))
                    _cache.Add(queryKey, nodes);
                else
                    _cache[queryKey] = nodes;
            }
        }

        /// <summary>
        /// Get nodes from cache for given query
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static List<Node> GetFromCache(SearchParams query)
        {
            List<Node> nodes;
            // Gives null when the key is not in the cache.
            lock(_cache)
                _cache.TryGetValue(query.GenerateKey(), out nodes);
            return nodes;
        }

        /// <summary>
        /// Delete all cache;
        /// </summary>
        public static void DeleteCache()
        {
            lock(_cache)
                _cache.Clear();
        }

        public static bool IsQueryInCache(SearchParams query)
        {
            lock(_cache)
                return _cache.ContainsKey(query.GenerateKey());
        }
    }
}
