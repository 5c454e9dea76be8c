// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.windowexternal): only what src/ uses.
using System;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    public interface IEpcmApi
    {
        WindowExternalAbstract WindowExternal { get; set; }
        void Dispose();
        bool getLocalDirty();
        void receiveOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null);
        void receiveOriginalOpenerEvent(string nameSpace, string name, object parameters, object sourceId = null);
    }
    public interface IInternalApi {}
    public interface IShellApi
    {
        object getNodeById(string id);
        object getLocalizationInfo();
        object getObjectFromId(string id);
    }
    public interface ILShapeApi
    {
        void Dispose();
        bool isDirty();
    }
    public interface IJsConfiguration {}
    public interface IJsConsole {}
    public interface IJsLocalizationInfo {}
    public interface IJsNode {}
    public interface IJsSystemInfo {}
    public interface IJsUserInfo {}
    public interface IDSM {}
    /// <summary>The page's data state manager object (window.external.epcm.dsm).</summary>
    public class Dsm : IDSM {}
    public interface IBaseLink
    {
        string NodeId { get; }
        string DisplayName { get; }
        string Url { get; }
    }
    /// <summary>An entry of the host's recently used lists.</summary>
    public interface IRecent : IBaseLink {}
    public interface IFavorite
    {
        string NodeId { get; }
        string Name { get; }
        string Url { get; }
    }
}
