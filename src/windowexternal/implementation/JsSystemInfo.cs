/*
 * Creates one configuration object and one user-info object in its constructor and returns those
 * same instances, as plain object references, on every getter call.
 */
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.model.api.windowexternal;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsSystemInfo : IJsSystemInfo
    {
        private readonly IJsConfiguration _config;
        private readonly IJsUserInfo _userInfo;

        public JsSystemInfo()
        {
            _config = new JsConfiguration();
            _userInfo = new JsUserInfo();
        }

        public object getConfiguration()
        {
            return _config;
        }

        public object getUserInfo()
        {
            return _userInfo;
        }
    }
}
