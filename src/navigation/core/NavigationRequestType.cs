namespace com.sap.nw.nwbc.httpruntime.navigation.core
{
    /// <summary>
    /// What a NavigationResolvingRequest asks for: a navigation target or an object-based navigation.
    /// </summary>
    public enum NavigationRequestType
    {
        NAVIGATION,
        OBJECT_NAVIGATION
    }
}
