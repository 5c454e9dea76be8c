/*
 * Represents an end node of the navigation tree. Both constructors pass straight to
 * NavigationNode, and the HomePage override always gives null, so a leaf never carries a home
 * page.
 */
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.navigation.core {
   /// <summary>
   /// Implements leaf nodes of navigation tree.
   /// </summary>
   public class NavigationLeaf : NavigationNode {
      public NavigationLeaf(Connection connection, string id, NavigationNodeType type)
         : base(connection, id, type) {
      }

      public NavigationLeaf(Connection connection, string id)
         : base(connection, id) {
      }

      /// <inheritdoc />
      protected override NavigationNode HomePage {
         get { return null; }
      }
   }
}
