// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.model.api
{
    public class BackendTheme {}
    public static class PerformanceMeasurement
    {
        public enum MeasurementScenario { InitialStartTransactionTimeout }
    }
}
