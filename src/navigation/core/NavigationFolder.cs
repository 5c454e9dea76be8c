using System.Collections.Generic;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using Log = com.sap.nw.nwbc.util.trace.Log;

namespace com.sap.nw.nwbc.httpruntime.navigation.core {
   /// <summary>
   /// Implements navigation item of Folder type.
   /// </summary>
   public class NavigationFolder : NavigationNode {
      private NavigationNode _homePage;

      public NavigationFolder(Connection connection, string id, NavigationNodeType type)
         : base(connection, id, type) {
      }

      /// <summary>
      /// Identifies if this node is a Folder and if a Homepage exists.
      /// Returns this Homepage.
      /// This has to be encapsulated in a HomePage node with the Folder data.
      /// </summary>
      /// <returns> The Node or null</returns>
      protected override NavigationNode HomePage {
         get {
            // Cached after the first lookup that finds one. If none is found the children are
            // filtered again on every access.
            if (_homePage != null) return _homePage;

            IList<Node> homePageNodes = GetChildren(
                                            new ChildrenFilter(ChildrenFilterDelegate.onlyHomePage));
            if (homePageNodes != null && homePageNodes.Count > 0) {
               // With several home pages the first one wins and the rest are only logged.
               _homePage = (NavigationNode) homePageNodes[0];
               if (homePageNodes.Count > 1) {
                  Log.Warn("HttpRuntime.HomePage:  The Node with ID=[" + Id + "] contains " +
                           homePageNodes.Count + " home pages inside.");
               }
            }
            return _homePage;
         }
      }

      /// <summary>
      /// Returns this Homepage's display name.
      /// </summary>
      public string HomePageDisplayName {
         get { return HomePage != null ? HomePage.DisplayName : null; }
      }

      /// <summary>
      /// Identifies actual icon URIs for service links and folders.
      /// Remark: We are only interested in the Icon URI with NodeIconType.CLIENT, which
      ///         is expected to be the last in the <ServiceMapHeaders>. Other (standard) icons
      ///         will only be used if no CLIENT icon is available.
      /// Remark: Folders are not only Link and TCode set nodes respectively.
      ///         Folders may also have <ServiceMap>s and/or <Link>s as children!
      ///         Hence in particular relativeUrl is checked in all <ServiceMapHeaders>
      ///         and only applied to Url (= <Link> without TCode).
      /// </summary>
      internal void IdentifyIconUris() {
         // For service-map folders a user-defined icon for the folder's own URL has priority, then
         // one for the home page URL.
         if (_serviceMap && TryToAddLocallyDefinedIconForUrl(Url, this)) return;

         NavigationNode homepage = HomePage;

         if (homepage != null && TryToAddLocallyDefinedIconForUrl(homepage.Url, this)) return;

         NodeIconUri mostQualifiedIconUri = IconUris.BestValidIconUri;

         // A CLIENT icon already wins, so nothing else is added.
         if (mostQualifiedIconUri != null && mostQualifiedIconUri.Type.Equals(NodeIconType.CLIENT)) return;

         // The home page's icon is borrowed only when the folder has no valid icon at all, and
         // never one of UNSPECIFIED type.
         if (mostQualifiedIconUri == null && homepage != null) {
            NodeIconUri defaultUri = homepage.IconUris.BestValidIconUri;
            if (defaultUri != null && !defaultUri.Type.Equals(NodeIconType.UNSPECIFIED)) IconUris.Add(defaultUri.Type, defaultUri);
         }
      }

      private static bool TryToAddLocallyDefinedIconForUrl(string currentUrl, Node currentNode) {

         if (currentUrl.IsSet()) {
            // The theme parameter is removed and the URL lower-cased so settings keys match
            // regardless of theme and case.
            currentUrl = currentUrl.RemovePattern("&sap-theme=").ToLowerInvariant();
            string scope = HttpRuntimeUtil.GetSettingsScope();
            var locallyDefinedIconKey = Settings.INSTANCE.Fetch(currentUrl, "", scope);
            // Adds the icon only if the key resolves locally and is not already a USER icon, so
            // repeated calls do not add it twice.
            if (locallyDefinedIconKey.IsSet() &&
                HttpRuntimeUtil.TryToGetCorrespondingIconKeyLocally(ref locallyDefinedIconKey) &&
                // to get rid of service URL usages for non-service nodes:
                !currentNode.IconUris.ContainsIconUrisThisUrl(NodeIconType.USER, locallyDefinedIconKey)) {
               currentNode.IconUris.AddOrReplaceIconUri(new NodeIconUri(locallyDefinedIconKey, NodeIconType.USER));
               return true;
            }
         }

         return false;
      }
   }
}
