// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.runtime.simulator): only what src/ uses.
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.model.api.runtime.simulator
{
    /// <summary>The host's test-content simulator: when on, it collects the URLs requested and can keep navigations from happening.</summary>
    public class TestContentSimulator
    {
        public static readonly TestContentSimulator Instance = new TestContentSimulator();

        public static bool UseSimulator { get; set; }

        /// <summary>A failed resolving counts as handled instead of being navigated to.</summary>
        public bool DoNotNavigate { get; set; }
        public List<string> HttpRequestUrls { get; } = new List<string>();
    }
}
