// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.messageserver.dataobjects): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.util.messageserver.dataobjects
{
    public class MsgSrvData {}

    /// <summary>A system's identity as its system information gives it.</summary>
    public class SystemInfoData : MsgSrvData
    {
        public SystemInfoData(string client, string systemId, string language, string user, string server)
        {
            Client = client;
            SystemId = systemId;
            Language = language;
            User = user;
            Server = server;
        }

        public string Client { get; private set; }
        public string SystemId { get; private set; }
        public string Language { get; private set; }
        public string User { get; private set; }
        public string Server { get; private set; }
    }
}
