/*
 * Holds one link of a PortalNavigationCollection in public fields that default to null or zero,
 * and renders it as a single text line that PortalNavigationCollection.ToString appends for each
 * link.
 */
using System.Collections.Generic;
using System.Text;

namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
    public class PortalNavigationLink
    {
        public string Id = null;
        public string Title = null;
        public string NodeUri = null;
        public List<PortalKeyValueEntry> AdditionalAttributes = null;
        public int ShowType = 0;

        public override string ToString()
        {
            System.Text.StringBuilder sb = new StringBuilder(256);
            sb.Append("nodeId = ");
            sb.Append(Id);
            sb.Append("  ,  ");
            sb.Append("nodeURI = ");
            sb.Append(NodeUri);
            sb.Append("  ,  ");
            sb.Append("title = ");
            sb.Append(Title);
            sb.Append("  ,  ");
            sb.Append("type = ");
            // ShowType is written as a plain integer, and AdditionalAttributes is left out of the
            // text.
            sb.Append(ShowType);
            return sb.ToString();
        }
    }
}
