/*
 * Results for one user and host, with a status and message pair per app and per PowerShell step
 * before and after, plus the agent version.
 */
namespace ObvaTro.DUA.Common.Api.Models
{
    public class SwitchAppsResults
    {
        public string AgentVersion { get; set; }
        /// <summary>
        /// Each status and message field is copied by name in SwitchAppsResultsWithOrgId.Create.
        /// </summary>
        public string DuaPowershellBeforeStatus { get; set; }
        public string DuaPowershellBeforeMessage { get; set; }
        public string DuaPowershellAfterStatus { get; set; }
        public string DuaPowershellAfterMessage { get; set; }
        public string DuaOfficeMessage { get; set; }
        public string DuaOfficeStatus { get; set; }
        public string DuaOneDriveMessage { get; set; }
        public string DuaOneDriveStatus { get; set; }
        public string DuaOutlookMessage { get; set; }
        public string DuaOutlookStatus { get; set; }
        public string DuaTeamsMessage { get; set; }
        public string DuaTeamsStatus { get; set; }
        public string Hostname { get; set; }
        public string UserId { get; set; }
    }
}
