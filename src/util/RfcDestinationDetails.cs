/*
 * Plain holder for one RFC destination's settings, with no logic of its own. Every property stays
 * null, false or 0 until a reader sets it. Nothing checks that the values fit together, for
 * example that LoadBalancingGroup is only set when LoadBalancing is true.
 */
namespace com.sap.nw.nwbc.httpruntime.util
{
    /// <summary>
    /// The RFC destination behind a system alias, as read from the SYSTEM_DATA / RFC_DEST answer.
    /// </summary>
    public class RfcDestinationDetails
    {
        public string RfcDestination { get; set; }
        public string User { get; set; }
        public string RfcDescription { get; set; }
        public string ServerName { get; set; }
        public string SystemId { get; set; }
        public bool LoadBalancing { get; set; }
        public string LoadBalancingGroup { get; set; }
        public bool IsSnc { get; set; }
        /// <summary>
        /// Unicode and QrfcVers are integers rather than flags, so a reader has to convert the
        /// answer's text to a number before setting them.
        /// </summary>
        public int Unicode { get; set; }
        public string KeepAliveTimeout { get; set; }
        public string SncQop { get; set; }
        public string PnameAppl { get; set; }
        public string PnameMsg { get; set; }
        public int QrfcVers { get; set; }
        public string Convert { get; set; }
        public bool SameUser { get; set; }
        public string Client { get; set; }
        public string Language { get; set; }
    }
}
