using System;
using System.IO;
using System.Security.Principal;

namespace OutlookAgentLib
{
    /// <summary>
    /// Licence cleanup is done by the licensing service: it watches the ProgramData Contoso\DUA
    /// folder for *.olf files, each holding the SID of a user whose Office licence is reset.
    /// </summary>
    public class LicenseRoutines : ILicenseRoutines
    {
        public static string LicenseRequestFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso", "DUA");

        /// <summary>
        /// Shared computer licensing is refused; otherwise the user's SID is handed to the service.
        /// </summary>
        public OperationResult RunMSLicenseCleanup()
        {
            if (MSLicenseCleanup.isSCA())
            {
                Log.Information("Shared computer licensing is enabled, licence cleanup is not supported");
                return OperationResult.Failure("SharedComputerLicensing");
            }

            try
            {
                var sid = WindowsIdentity.GetCurrent().User.ToString();
                var requestFile = Path.Combine(LicenseRequestFolder, sid + ".olf");
                Log.Information("Requesting licence cleanup: {0}", requestFile);
                File.WriteAllText(requestFile, sid);
                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in RunMSLicenseCleanup()");
                return OperationResult.Failure(ex);
            }
        }

        /// <summary>
        /// Removes the work accounts that Windows keeps for workplace-joined devices.
        /// </summary>
        public OperationResult WorkplaceJoinedCredentialsCleanUp()
        {
            if (new ProcessRoutines().RunInCommandPrompt("/c dsregcmd /cleanupaccounts"))
                return OperationResult.Success();

            return OperationResult.Failure(TeamsConfigurationErrors.ErrorWpjCleanupFailed);
        }
    }
}
