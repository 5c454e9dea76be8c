namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
    /// <summary>
    /// Holds one navigation prefix. The shown code gives it no default, so it starts null.
    /// </summary>
    public class NavigationURLPrefix
    {
        public string NavigationPrefixMode0 { get; set; }
    }
}
