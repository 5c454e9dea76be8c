// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.windowexternal): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    public interface IEpcmApi {}
    public interface IInternalApi {}
    public interface IShellApi {}
    public interface ILShapeApi {}
    public interface IJsConfiguration {}
    public interface IJsConsole {}
    public interface IJsLocalizationInfo {}
    public interface IJsNode {}
    public interface IJsSystemInfo {}
    public interface IJsUserInfo {}
    public interface IDSM {}
    public interface IBaseLink {}
    public interface IFavorite {}
}
