using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OutlookAgentLib
{
    // This implements the following commands from Solution 136484
    //      1. Close the Teams app using the standard close window command. Verify that it is closed
    //      2. If Teams did not close, use Task Manager to stop them. Verify that all Teams.exe processes are stopped.
    //      3. Open Control Panel > User Accounts > Credential Manager
    //      4. Click on Windows Credentials tab.
    //      5. Click any Skype entries to show rollup (Security Note:  DO NOT modify any other entries, they are used by other applications)
    //      6. Click Remove from Vault for each entry
    //      7. Reopen Teams

    public static class TeamsConfigurationErrors
    {
        /// <summary>
        /// Error strings carried in results. Callers compare against them, so the values must stay
        /// as they are.
        /// </summary>
        public const string ErrorWpjCleanupFailed = "WorkPlaceJoinedCleanupFailed";
        public const string ErrorNotInstalled = "NotInstalled";
        public const string ErrorAzureAdJoinedDevice = "LegacyTeamsAzureAdJoinedDevice";
        public const string ErrorTargetUserObjectIdNotSet = "TargetUserObjectIdNotSet";
    }

    public interface ITeamsConfiguration
    {
        /// <summary>
        /// Lets callers detect Teams running as the given user before CloseTeams is called.
        /// </summary>
        bool IsTeamsRunningAsUser(string userName);
        void CloseTeams();
        bool IsTeamsInstalledAndConfigured();
        /// <summary>
        /// Can return TeamsStopFailed or TeamsStartFailed when Teams cannot be closed or restarted
        /// around the migration.
        /// </summary>
        ProfileResults ReconfigureTeamsForNewUser(ProgramArguments programArgs, CancellationToken cancel);
        IEnumerable<string> FindAccounts();
        bool IsActive();
    }
}
