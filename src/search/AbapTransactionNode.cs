using System;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.search
{
    /// <summary>
    /// ABAP transaction node found by the search service; its id is "TR:" plus the transaction code.
    /// </summary>
    class AbapTransactionNode : MutableNode
    {
        private AbapTransactionNode(Connection connection, String displayName, String transactionCode, String url) :
            base(connection, displayName, "TR:" + transactionCode, url, CanvasAppType.TCODE)
        {
            TransactionCode = transactionCode;
        }

        /// <summary>
        /// The transaction code as the backend sent it (NAME).
        /// </summary>
        public String TransactionCode { get; private set; }

        public static AbapTransactionNode Create(Connection connection, String displayName, String transactionCode, String url)
        {
            return new AbapTransactionNode(connection, displayName, transactionCode, url);
        }
    }
}
