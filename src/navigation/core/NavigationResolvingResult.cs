/*
 * Abstract base for the outcome of resolving a navigation request. Its flags and settings can be
 * set only by code in the same assembly, and each subclass defines its own Postbody.
 */
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.navigation.core
{
    public abstract class NavigationResolvingResult
    {
        #region access

        public AppType AppType { get; internal set; }
        public bool Cacheable { get; internal set; }

        public bool SuspendCurrentSession { get; internal set; }
        public bool ResumeLastSession { get; internal set; }
        public bool Unresolved { get; internal set; }
        public LsapiNavMode NavigationMode { get; internal set; }

        internal Node TargetNode { get; set; }

        #endregion

        #region access strings for nwbc55 runtime
        public string ErrorText { get; protected set; }
        public abstract Postbody Postbody { get; set; }
        #endregion

        /// <summary>
        /// The internal constructor limits subclasses to this assembly. Results start cacheable
        /// with the default app type, and every other flag starts false.
        /// </summary>
        internal NavigationResolvingResult()
        {
            this.Cacheable = true;
            this.AppType = AppType.DEFAULT;
        }
    }
}
