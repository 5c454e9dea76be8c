namespace com.sap.nw.nwbc.httpruntime.simulator
{
    /// <summary>
    /// Specifies the SimulationType
    /// </summary>
    public enum SimulationType{
        /// <summary>
        /// Specifies no simulation type
        /// </summary>
        None,

        /// <summary>
        /// Specifies the GetSystemInfo SimulationType
        /// </summary>
        GetSystemInfo=1,

        /// <summary>
        /// Specifies the GetNavigationTree SimulationType
        /// </summary>
        GetNavigationTree=2,

        /// <summary>
        /// Specifies the GetNavigationTrees SimulationType
        /// </summary>
        GetNavigationTrees=4,

        /// <summary>
        /// Specifies the ResolveSystemAlias SimulationType
        /// </summary>
        ResolveSystemAlias=5,

        /// <summary>
        /// Specifies the All SimulationType
        /// </summary>
        All = 512
    }
}
