/*
 * Marks nodes reached by object-based navigation; NavigateToTarget checks for this type to keep
 * such targets out of history.
 */
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.navigation.core {
   public class ObnNode : MutableNode {
      public ObnNode(Connection connection, string id)
         : base(connection, id) {
      }

      public ObnNode(Node node)
         : base(node) {
      }
   }
}
