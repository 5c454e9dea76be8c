/*
 * Request for object-based navigation. The base class keeps the post body, the object parameters
 * (as unescaped URL parameters), the session and the mode. This class adds the system alias,
 * object, method and resolving mode as strings, plus a context value decoded from the URL of the
 * session's current node.
 */
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.navigation.core
{
    internal class OBNResolvingRequest : NavigationResolvingRequest
    {
        #region OBN members

        public string SystemAlias;
        public string ObjectName;
        public string MethodName;
        public string ResolvingMode;
        /// <summary>
        /// ResolvingMode value that asks to resolve in the source system (compared without case).
        /// </summary>
        public const string ResolvingModeSource = "source";

        public string DecodedNwbcContext;
        #endregion

        #region init
        internal OBNResolvingRequest(object systemAlias, object objectName, object obnParms, object methodName, object postBodyObj,
                object resolvingMode, LsapiNavMode navMode, Session session)
            : base(NavigationRequestType.OBJECT_NAVIGATION, postBodyObj, obnParms, session, navMode)
        {
            this.SystemAlias = (HttpRuntimeUtil.IsObjectNullOrEmpty(systemAlias) ? null : systemAlias.ToString());
            this.ObjectName = (HttpRuntimeUtil.IsObjectNullOrEmpty(objectName) ? null : objectName.ToString());
            this.MethodName = (HttpRuntimeUtil.IsObjectNullOrEmpty(methodName) ? null : methodName.ToString());
            this.ResolvingMode = (HttpRuntimeUtil.IsObjectNullOrEmpty(resolvingMode) ? null : resolvingMode.ToString());

            // session is dereferenced here, so it must not be null. Without a current node, the
            // decoded context stays null.
            this.DecodedNwbcContext = session.Node != null ? HttpRuntimeUtil.DecodedNwbcContextValueFromUrl(session.Node.Url) : null;
        }
        #endregion Obn
    }
}
