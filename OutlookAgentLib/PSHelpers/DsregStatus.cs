/*
 * Holds one nullable flag per device or user join state, where null means the value was missing or
 * unreadable.
 */
#region


#endregion

namespace OutlookAgentLib.PSHelpers
{
    public class DsregStatus
    {
        public bool? AzureAdJoined { get; set; }
        public bool? DomainJoined { get; set; }
        public bool? EnterpriseJoined { get; set; }
        public bool? WorkplaceJoined { get; set; }
        public bool? IsDeviceJoined { get; set; }
        public bool? IsUserAzureAD { get; set; }
    } // end class
} // end namespace
