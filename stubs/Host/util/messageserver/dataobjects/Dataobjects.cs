// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.messageserver.dataobjects): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.util.messageserver.dataobjects
{
    public class MsgSrvData {}
    public class SystemInfoData : MsgSrvData {}
}
