/*
 * Serves as the search provider for transactions and backend apps of one connection, and registers
 * a type-ahead service that does the actual matching. The display name is the plain translated
 * label, or for a SubConnection that label followed by the system/client text. For an
 * HttpConnection, the name is rebuilt on the first read of DisplayName once SystemInfo is present.
 * The icon URL is composed on every read from the current theme base.
 */
using System;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.implementation;

namespace com.sap.nw.nwbc.httpruntime.search
{
    public class TransactionSearchProvider : SearchProvider
    {
        private Connection _connection;
        private string _displayName;
        /// <summary>
        /// Guards the one-time rebuild in the DisplayName getter.
        /// </summary>
        private bool _fullSystemInfoSet = false;

        public TransactionSearchProvider(Connection connection) : base(connection)
        {
            // The default label, kept unless the connection is a SubConnection.
            String displayName = Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS);

            _connection = connection;
            if (connection is SubConnection)
                displayName = _connection is SubConnection ? Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS_IN) + TransactionSystem : Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS);
            // Goes through the overridden setter, so it only stores the name in _displayName.
            DisplayName = displayName;

            ThemedImageIconUrl = "ShellElements/Transaction.png";
            // add type ahead search service
            Services.Add(new TransactionTypeAheadService());
        }

        public override string ImageUrl {
            get {
                // The getter ignores what the setter stored and concatenates the theme base URI
                // text with the relative icon path on every read.
                return ThemeImage.GetThemeBase().OriginalString + ThemedImageIconUrl;
            }
            set { base.ImageUrl = value; }
        }

        private string TransactionSystem
        {
            get => HttpRuntimeUtil.GetSystemInfo(HttpRuntimeUtil.SystemInfoString.SystemClient, _connection);
        }

        /// <summary>
        /// Also overwrites _displayName directly, bypassing the setter, so a name set earlier is
        /// replaced whenever this is called.
        /// </summary>
        public string GetTransactionSystem()
        {
            String transactionSystem = TransactionSystem;
            _displayName = _connection is SubConnection ? Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS_IN) + transactionSystem : Translation.Get(NwbcTextID.SH_TRANSACTIONS_APPLICATIONS);
            return transactionSystem;
        }

        public override String DisplayName
        {
            get
            {
                // The name is rebuilt once, on first read after SystemInfo becomes available.
                // After that, a value given through the setter is returned; no further rebuild
                // happens.
                if (!_fullSystemInfoSet && _connection is HttpConnection && (_connection as HttpConnection).SystemInfo != null)
                {
                    GetTransactionSystem();
                    _fullSystemInfoSet = true;
                }

                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }
    }
}
