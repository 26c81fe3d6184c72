/*
 * Error strings and the contract for moving a OneDrive for Business setup to a new user.
 * ReconfigureODBForNewUser takes the program arguments and a cancellation token and returns an
 * OperationResult. The other members check a cid, count, close or start OneDrive, enable user
 * folder choice for a tenant, list accounts and clear cached credentials.
 */
using System.Collections.Generic;
using System.Threading;

namespace OutlookAgentLib
{
    /// <summary>
    /// These are plain strings, so match on the value; ErrorUnlinkingAccount, for example, holds
    /// the text UnlinkAccountFailed.
    /// </summary>
    public static class ODBConfigurationErrors
    {
        public const string ErrorAlreadyExists = "AlreadyExists";
        public const string ErrorRebootRequired = "RebootRequired";
        public const string ErrorNotRenamed = "NotRenamed";
        public const string ErrorCancelled = "Cancelled";
        public const string ErrorServiceIsNotRunning = "ServiceIsNotRunning";
        public const string ErrorRegistryAccountNotFound = "RegistryAccountNotFound";
        public const string ErrorUnlinkingAccount = "UnlinkAccountFailed";
        public const string ErrorNotConfigured = "NotConfigured";
        public const string ErrorDirectoryNotFound = "DirectoryNotFound";
        public const string ErrorNotInstalled = "NotInstalled";
        public const string ErrorTargetInfoIncomplete = "TargetInfoIncomplete";
    }

    public interface IODBConfiguration
    {
        bool IsODBConfiguredForThisCID(string cid);
        /// <summary>
        /// The CancellationToken lets a caller stop a reconfiguration that is already in progress.
        /// </summary>
        OperationResult ReconfigureODBForNewUser(ProgramArguments programArgs, CancellationToken cancellationToken);

        // Controlling OneDrive for a Business processes
        int CountOneDrivesRunning();
        void CloseOneDrive();
        void RunOneDrive();

        void EnableUserFolderChoice(string targetTenantId);
        IEnumerable<string> FindAccounts();
        void ClearCredentialsCache();
    }
}
