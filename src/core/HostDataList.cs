using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.sapgui_com.api;

namespace com.sap.nw.nwbc.httpruntime.core
{
    /// <summary>
    /// What a GUI client host is known to support for logon tickets.
    /// </summary>
    public class HostData
    {
        public HostData(string host) { Host = host; }

        public string Host { get; private set; }
        public bool MatchingLogonTicketInCookieStore { get; set; }
        public bool SupportsReentranceTicket { get; set; }

        public override string ToString()
        {
            return "Host=" + Host + ", MatchingLogonTicketInCookieStore=" + MatchingLogonTicketInCookieStore + ", SupportsReentranceTicket=" + SupportsReentranceTicket;
        }
    }

    /// <summary>
    /// The hosts whose logon-ticket capabilities have been found out, one entry per host.
    /// </summary>
    public class HostDataList
    {
        private readonly List<HostData> _items = new List<HostData>();

        public HostData Find(SapguiUrl url)
        {
            lock (_items)
                return _items.Find(item => string.Equals(item.Host, url.Host, StringComparison.OrdinalIgnoreCase));
        }

        public HostData AddNew(SapguiUrl url)
        {
            HostData item = new HostData(url.Host);
            lock (_items)
                _items.Add(item);
            return item;
        }
    }
}
