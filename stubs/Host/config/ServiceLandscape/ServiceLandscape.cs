// Stand-in for the host program's API (namespace com.sap.nw.nwbc.config.ServiceLandscape): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.config.ServiceLandscape
{
    public interface ILandscapeItem {}
    public class LandscapeService : ILandscapeItem
    {
        public string Name { get; set; }
    }
}
