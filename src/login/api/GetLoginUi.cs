/*
 * Delegate type that supplies a login UI for a given connection.
 */
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.login.api
{
    public delegate ILoginUi GetLoginUi(Connection connection);
}
