using System.Collections.Generic;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.navigation.core {
   /// <summary>
   /// Necessary to create new instances of the navigation model via the Nwbc.Browser observers.
   /// </summary>
   public class NavigationMenu : NavigationNode {
      private readonly NavigationNode _originalNode;

      public NavigationMenu(NavigationNode node)
         : base(node.Connection, node.Id) {
         // Captured here so the wrapper keeps following the wrapped node's current values instead
         // of a snapshot.
         _originalNode = node;
         // Navigation mode is copied once at construction and is not passed through later.
         SetNavigationMode(node.NavigationMode);
      }

      /// <inheritdoc />
      public override bool ChildrenLoaded {
         get { return _originalNode.ChildrenLoaded; }
      }

      /// <inheritdoc />
      public override Task<IList<Node>> GetChildren() {
         return _originalNode.GetChildren();
      }

      /// <inheritdoc />
      public override CanvasAppType CanvAppType {
         get { return _originalNode.CanvAppType; }
      }

      /// <inheritdoc />
      public override bool IsHidden {
         get { return _originalNode.IsHidden; }
      }

      /// <inheritdoc />
      public override string DisplayName {
         get { return _originalNode.DisplayName; }
      }

      /// <inheritdoc />
      public override string Url {
         get { return _originalNode.Url; }
      }

      /// <inheritdoc />
      public override bool IsDisabled {
         get { return _originalNode.IsDisabled; }
      }

      /// <inheritdoc />
      public override string Description {
         get { return _originalNode.Description; }
      }

      /// <inheritdoc />
      protected override NavigationNode HomePage {
         get { return null; }
      }

      /// <summary>
      /// For menu nodes, there is no parent node.
      /// </summary>
      public override Node Parent {
         get { return null; }
      }
   }
}
