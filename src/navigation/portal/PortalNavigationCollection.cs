using System.Collections.Generic;
using System.Text;

namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
    /// <summary>
    /// Holds information about alternative iView representation in navigation portal, which can be used to be switched to by user if this is supported.
    /// </summary>
    public class PortalNavigationCollection
    {
        /// <summary>
        /// Type and title are set only through the constructor and read only by ToString.
        /// </summary>
        private string Type { get; set; }
        private string Title { get; set; }
        /// <summary>
        /// The constructor stores the list it is given; it may be null.
        /// </summary>
        internal List<PortalNavigationLink> Links { get; private set; }

        public PortalNavigationCollection(string type, string title, List<PortalNavigationLink> links)
        {
            Type = type;
            Title = title;
            Links = links;
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new StringBuilder(1024);
            sb.Append("Collection: ");
            sb.Append("Type=  ");
            sb.Append(Type);
            sb.Append(" ,Title = ");
            sb.Append(Title);
            // Links are listed only when there is at least one.
            if (Links != null && Links.Count > 0)
            {
                sb.Append(" ,nodes= ");

                foreach (PortalNavigationLink link in Links)
                {
                    sb.Append(link);
                    sb.Append(" ,");
                }
                // Appends the list object itself after its entries.
                sb.Append(Links);
            }

            return sb.ToString();
        }
    }
}
