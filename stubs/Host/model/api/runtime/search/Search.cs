// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.runtime.search): only what src/ uses.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.model.api.runtime.search
{
    public abstract class SearchProvider
    {
        protected SearchProvider(Connection connection) { Connection = connection; Services = new List<SearchService>(); }
        public Connection Connection { get; private set; }
        public virtual string DisplayName { get; set; }
        public virtual string ImageUrl { get; set; }
        public string ThemedImageIconUrl { get; set; }
        public List<SearchService> Services { get; private set; }
    }
    public abstract class SearchService
    {
        public SearchProvider SearchProvider { get; set; }
    }
    public abstract class TypeAheadSearchService : SearchService
    {
        public abstract Task<List<SearchItem>> GetSearchItems(SearchProvider searchProvider, String searchText, SortedMatches matchedResults, CancellationToken ct);
    }
    public abstract class SearchItem {}
    public class SearchItemWithNode : SearchItem {}
    public class SortedMatches {}
}
