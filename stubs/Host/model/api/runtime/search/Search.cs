// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.runtime.search): only what src/ uses.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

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

        /// <summary>A provider that searches by a URL template ("{0}" stands for the search text).</summary>
        public static Task<SearchProvider> Create(Connection connection, string urlTemplate, bool fromNavigationTree, CanvasAppType canvasAppType)
        {
            return Task.FromResult<SearchProvider>(new UrlSearchProvider(connection, urlTemplate, fromNavigationTree, canvasAppType));
        }
    }
    /// <summary>A search provider given by a URL template.</summary>
    public class UrlSearchProvider : SearchProvider
    {
        public UrlSearchProvider(Connection connection, string urlTemplate, bool fromNavigationTree, CanvasAppType canvasAppType) : base(connection)
        {
            UrlTemplate = urlTemplate;
            FromNavigationTree = fromNavigationTree;
            CanvAppType = canvasAppType;
        }
        public string UrlTemplate { get; private set; }
        public bool FromNavigationTree { get; private set; }
        public CanvasAppType CanvAppType { get; private set; }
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
    public class SearchItemWithNode : SearchItem
    {
        public SearchItemWithNode(Node node) { Node = node; }
        public Node Node { get; private set; }
    }
    public class SortedMatches {}
}
