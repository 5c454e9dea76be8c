/*
 * Base for navigation requests. It records the request type, session and navigation mode, wraps a
 * non-empty post body in a Postbody, and keeps the URL parameters as an unescaped string.
 * ContainsParameters reports those parameters. Its two-argument form adds optional escaping on top
 * of whichever override a subclass supplies.
 */
using System;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.httpruntime.util;


namespace com.sap.nw.nwbc.httpruntime.navigation.core
{
    public class NavigationResolvingRequest
    {
        #region Request types

        private readonly NavigationRequestType _requestType;

        public NavigationRequestType RequestType
        {
            get
            {
                return _requestType;
            }
        }
        #endregion

        #region access members

        public Session Session;
        public LsapiNavMode Mode;

        public Postbody PostBody;

        public string UnescapedParameters;

        #endregion

        public NavigationResolvingRequest(NavigationRequestType type, Object postBody, Object parameters, Session session, LsapiNavMode navMode)
        {
            this._requestType = type;
            // Empty or missing input leaves PostBody and UnescapedParameters null, and
            // ContainsParameters treats that as no parameters.
            this.PostBody = (HttpRuntimeUtil.IsObjectNullOrEmpty(postBody) ? null : new Postbody(postBody.ToString()));
            this.UnescapedParameters = (HttpRuntimeUtil.IsObjectNullOrEmpty(parameters) ? null : parameters.ToString());
            this.Session = session;

            this.Mode = navMode;
        }

        public virtual bool ContainsParameters(out string parameters)
        {
            parameters = null;

            if (!string.IsNullOrEmpty(this.UnescapedParameters))
            {
                parameters = this.UnescapedParameters;
                return true;
            }
            return false;
        }
        public virtual bool ContainsParameters(out string parameters, bool shouldBeEscaped)
        {
            // This calls the virtual one-argument form, so a subclass that reads a query from its
            // target is escaped the same way. Example: "a=1&b=2" becomes "a%3D1%26b%3D2", and a
            // null result stays null.
            var ret = this.ContainsParameters(out parameters);
            parameters = shouldBeEscaped && parameters != null ? System.Uri.EscapeDataString(parameters) : parameters;
            return ret;
        }
    }
}
