/*
 * Describes a request to navigate to a target, built from loosely typed arguments that the
 * constructor normalises. Each missing or empty argument becomes null, 0 or false, and the rest
 * become strings, integers or a boolean. The base class keeps the post body, URL parameters,
 * session and mode. ContainsParameters is overridden so parameters can also come from a query part
 * written into the target itself, and TargetWithoutParameters gives the same target with that part
 * cut off.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.httpruntime.util;

namespace com.sap.nw.nwbc.httpruntime.navigation.core
{
    public class NavTargetResolvingRequest : NavigationResolvingRequest
    {
        #region access parameters

        public string NavigationTarget;

        public string Context;
        public int History;
        public string TargetTitle;
        public object WinFeatures;
        public string WinName;
        public bool WorkProtect;

        public int LevelsUp;
        public string PathNamesList;

        #endregion

        #region history constants

        public class HistoryMode
        {
            public const int Track = 0;
            public const int TrackNoDuplicates = 1;
            public const int DontTrack = 2;
        }
        #endregion

        public NavTargetResolvingRequest(object target, LsapiNavMode mode, object context, object history, object postBody, object urlParams, Session session, object targetTitle, object winFeatures, object winName, object workProtect, object levelsUp, object pathNamesList):base(NavigationRequestType.NAVIGATION, postBody, urlParams, session, mode)
        {
            this.NavigationTarget = (HttpRuntimeUtil.IsObjectNullOrEmpty(target)? null: target.ToString());
            this.Context = (HttpRuntimeUtil.IsObjectNullOrEmpty(context) ? null : context.ToString());
            // A missing history gives 0, which is HistoryMode.Track. A value Convert.ToInt32
            // cannot read, such as "abc", throws instead of falling back.
            this.History = (HttpRuntimeUtil.IsObjectNullOrEmpty(history) ? 0 : System.Convert.ToInt32(history));
            this.TargetTitle = (HttpRuntimeUtil.IsObjectNullOrEmpty(targetTitle) ? null : targetTitle.ToString());

            // WinFeatures keeps the original object rather than a string.
            this.WinFeatures = (HttpRuntimeUtil.IsObjectNullOrEmpty(winFeatures) ? null : winFeatures);
            this.WinName = (HttpRuntimeUtil.IsObjectNullOrEmpty(winName) ? null : winName.ToString());
            // A missing value short-circuits to false without calling Convert.ToBoolean. Otherwise
            // "true" gives true, and a string such as "yes" throws.
            this.WorkProtect = !HttpRuntimeUtil.IsObjectNullOrEmpty(workProtect) && System.Convert.ToBoolean(workProtect);
            this.LevelsUp = (HttpRuntimeUtil.IsObjectNullOrEmpty(levelsUp) ? 0 : System.Convert.ToInt32(levelsUp));
            this.PathNamesList = (HttpRuntimeUtil.IsObjectNullOrEmpty(pathNamesList) ? null : pathNamesList.ToString());
        }

        /// <summary>
        /// Separately given parameters win over a query in the target, but only while the target is
        /// non-empty. With an empty target the method returns false even if URL parameters exist.
        /// Example: target "app/x?a=1" with no separate parameters gives true and "a=1".
        /// </summary>
        public override bool ContainsParameters(out string parameters)
        {
            parameters = null;
            if (!string.IsNullOrEmpty(this.NavigationTarget)
                && base.ContainsParameters(out parameters))
            {
                return true;
            }
            else if (!string.IsNullOrEmpty(this.NavigationTarget)
                && this.NavigationTarget.Contains("?"))
            {
                // Only the first '?' splits. "x?a=1?b" yields "a=1?b", and "x?" yields an empty
                // string but still returns true.
                int index = this.NavigationTarget.IndexOf("?");
                parameters = this.NavigationTarget.Substring(index + 1);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Complements ContainsParameters: "app/x?a=1" gives "app/x". A target without '?', or a
        /// null target, is returned unchanged.
        /// </summary>
        public string TargetWithoutParameters
        {
            get
            {
                if (!string.IsNullOrEmpty(this.NavigationTarget)
                    && this.NavigationTarget.Contains("?"))
                {
                    int index = this.NavigationTarget.IndexOf("?");
                    return this.NavigationTarget.Substring(0, index);
                }
                return this.NavigationTarget;
            }
        }

    }
}
