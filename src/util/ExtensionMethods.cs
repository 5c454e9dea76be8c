/*
 * Builds a cookie string from cookies: each unexpired cookie becomes "name=value; ", so a=1 and
 * b=2 give "a=1; b=2; " with a trailing separator, and null input gives an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;


namespace com.sap.nw.nwbc.httpruntime.util
{
    public static class ExtensionMethods
    {
        public static string AsCookieString(this IEnumerable<Cookie> cookies)
        {
            if (cookies == null)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            foreach (Cookie cookie in cookies)
            {
                if (!cookie.Expired)
                {
                    sb.Append(cookie.Name).Append("=").Append(cookie.Value).Append("; ");
                }
            }
            return sb.ToString();
        }
    }
}
