// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.cache): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.util.cache
{
    public enum CacheManagerType
    {
        AUTHENTICATION_TOKEN = 0,
        Authorization = 1,
        Global = 2,
        Theme = 3,
    }
}
