/*
 * Wraps switch apps results with the organization id they belong to.
 */
namespace ObvaTro.DUA.Common.Api.Models
{
    public class SwitchAppsResultsWithOrgId : SwitchAppsResults
    {
        public string OrgId { get; set; }

        /// <summary>
        /// Copies all fifteen properties of the given results one by one and sets OrgId from the
        /// argument. A property added to SwitchAppsResults must also be listed here, or it is left
        /// at its default in the copy. A null argument throws NullReferenceException.
        /// </summary>
        public static SwitchAppsResultsWithOrgId Create(
            string orgId,
            SwitchAppsResults switchAppsResults)
        {
            return new SwitchAppsResultsWithOrgId
            {
                AgentVersion = switchAppsResults.AgentVersion,
                DuaOfficeMessage = switchAppsResults.DuaOfficeMessage,
                DuaOfficeStatus = switchAppsResults.DuaOfficeStatus,
                DuaOneDriveMessage = switchAppsResults.DuaOneDriveMessage,
                DuaOneDriveStatus = switchAppsResults.DuaOneDriveStatus,
                DuaOutlookMessage = switchAppsResults.DuaOutlookMessage,
                DuaOutlookStatus = switchAppsResults.DuaOutlookStatus,
                DuaTeamsMessage = switchAppsResults.DuaTeamsMessage,
                DuaTeamsStatus = switchAppsResults.DuaTeamsStatus,
                Hostname = switchAppsResults.Hostname,
                OrgId = orgId,
                UserId = switchAppsResults.UserId,
                DuaPowershellBeforeStatus = switchAppsResults.DuaPowershellBeforeStatus,
                DuaPowershellBeforeMessage = switchAppsResults.DuaPowershellBeforeMessage,
                DuaPowershellAfterStatus = switchAppsResults.DuaPowershellAfterStatus,
                DuaPowershellAfterMessage = switchAppsResults.DuaPowershellAfterMessage,
            };
        }
    }
}
