/*
 * Settings for one switch apps task, pairing source and target tenant and user identities with
 * flags that pick which apps and PowerShell steps apply. Plain bool flags become false when absent
 * from the JSON, while the nullable ones stay null, so a missing value can be told apart from an
 * explicit false. Property names bind case-insensitively through GetSerializerOptions, and null
 * properties are left out when the object is written back.
 */
namespace ObvaTro.DUA.Common.Api.Models
{
    public class SwitchAppsOptions
    {
        public string AadAuthority { get; set; }
        public bool ADAL { get; set; }
        public string DataSource { get; set; }
        public bool DuaMigrateSignature { get; set; }
        public bool DuaOfficeActivation { get; set; }
        public bool DuaOneDriveApp { get; set; }
        public string DuaOneDriveLocalFolderLocation { get; set; }
        public bool DuaOutlookApp { get; set; }
        /// <summary>
        /// Null when not given. With GetSerializerOptions it is read and written as the enum name,
        /// e.g. LoggedInUser, and it is omitted from output while null.
        /// </summary>
        public PowershellExecutionType? DuaPowershellAfterExecutionType { get; set; }
        public bool? DuaPowershellAfterStop { get; set; }
        public PowershellExecutionType? DuaPowershellBeforeExecutionType { get; set; }
        public bool? DuaPowershellBeforeStop { get; set; }
        public bool? DuaPowershellExecuteAfter { get; set; }
        public bool? DuaPowershellExecuteAfterEveryRun { get; set; }
        public bool? DuaPowershellExecuteBefore { get; set; }
        public bool? DuaPowershellExecuteBeforeEveryRun { get; set; }
        public bool DuaRemoveSourceOutlookProfile { get; set; }
        public bool DuaTeamsApp { get; set; }
        public string ExchangeEndpoint { get; set; }
        public bool OneDriveDropConnection { get; set; }
        public string OrgId { get; set; }
        public string SourceEmail { get; set; }
        public string SourceTenantId { get; set; }
        public string SourceTenantName { get; set; }
        public string SourceTenantType { get; set; }
        public string SourceUserObjectId { get; set; }
        public string SourceUserPrincipalName { get; set; }
        public string TargetEmail { get; set; }
        public string TargetTenantId { get; set; }
        public string TargetTenantName { get; set; }
        public string TargetTenantType { get; set; }
        public string TargetUserObjectId { get; set; }
        public string TargetUserPrincipalName { get; set; }
        public string TaskId { get; set; }
        public string UserId { get; set; }
    }
}
