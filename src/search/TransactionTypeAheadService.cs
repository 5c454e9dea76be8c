using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using System.Threading;

namespace com.sap.nw.nwbc.httpruntime.search
{
    public class AbapNodes : List<Node>
    {
        /// <summary>
        /// Starts as "\0" so that no real search text can equal the initial value.
        /// </summary>
        public volatile string Query = "\0";
        public Connection Connection;
        public volatile bool HasMoreItems;


        public override string ToString()
        {
            // For example, "ab -> 100+ matches" when more items exist than were returned.
            return Query + " -> " + Count + (HasMoreItems ? "+" : "") + " matches";
        }
    }

    /// <summary>
    /// Interactive search service for ABAP transcations and backend apps
    /// </summary>
    public class TransactionTypeAheadService : TypeAheadSearchService
    {
        /// <summary>
        /// Creates the type-ahead search service for transactions
        /// </summary>
        public TransactionTypeAheadService()
        {
        }

        /// <summary>
        /// Returns the transaction and apps matching the input string.
        /// </summary>
        /// <param name="searchProvider">search provider holding the connection</param>
        /// <param name="searchText">string input entered in the search box</param>
        /// <param name="matchedResults">not used</param>
        /// <param name="ct">cancellation token</param>
        /// <returns>A list of app transactions</returns>
        public override async Task<List<SearchItem>> GetSearchItems(SearchProvider searchProvider, String searchText, SortedMatches matchedResults, CancellationToken ct)
        {
            Connection connection = searchProvider.Connection;
            var transactions = await TransactionWebservice.MatchAbapTransactions(searchText, connection, ct);

            // Each transaction node is wrapped in a SearchItemWithNode. The ToList here
            // materialises the list once, so GetRange can be used on it.
            var searchItems = transactions.Select(transaction => new SearchItemWithNode(transaction)).Cast<SearchItem>().ToList();
            // It has been decided which 100 hits will be displayed.
            // We are not using Take() here to prevent a LINQ execution (NWBC-7023)
            // Keeping the search limited to max 100 items since there is no auto scroll feature implemented yet.
            return searchItems.GetRange(0, Math.Min(100, searchItems.Count));
        }
    }
}
