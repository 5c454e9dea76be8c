/*
 * Pairs a collection identifier with the PortalNavigationCollection it names.
 */
namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
public class PortalCollectionMapEntry
    {
        public string CollectionId;
        public PortalNavigationCollection Collection;
    }
}
