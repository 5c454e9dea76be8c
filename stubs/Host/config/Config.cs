// Stand-in for the host program's API (namespace com.sap.nw.nwbc.config): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.config
{
    public class NwbcConfiguration {}
    public class ConfigurationObject {}
}
