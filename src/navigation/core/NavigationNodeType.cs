/*
 * Lists the navigation node kinds, with Unknown as the default zero value.
 */
namespace com.sap.nw.nwbc.httpruntime.navigation.core
{
    public enum NavigationNodeType
    {
		Unknown,
		UserMenuTree,
		SapMenuTree,
		FavoritesTree,
	}
}
