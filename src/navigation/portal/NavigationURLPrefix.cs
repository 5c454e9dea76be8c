namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
    /// <summary>
    /// Holds one navigation prefix; it starts null.
    /// </summary>
    public class NavigationURLPrefix
    {
        public string NavigationPrefixMode0 { get; set; }
    }
}
