namespace com.sap.nw.nwbc.csruntime.implementation.simulator
{
    /// <summary>
    /// Specifies the NavigationSimulationType
    /// </summary>
    public enum NavigationSimulationType
    {
        /// <summary>
        /// Specifies the ResolveSystemAlias NavigationSimulationType
        /// </summary>
        ResolveSystemAlias
    }
}
