using System.Linq;

namespace OutlookAgentLib
{
    /// <summary>
    /// Privileged operations requested by the agent. Each one reports its outcome as an
    /// OperationResult rather than by throwing.
    /// </summary>
    public interface IIpcWrapper
    {
        OperationResult IsValid();
        /// <summary>
        /// Defers a file move until the next reboot, which covers files that are locked while
        /// Windows is running.
        /// </summary>
        OperationResult MoveFileAfterReboot(string existingFileName, string newFileName);
        /// <summary>
        /// Set and Delete are scoped by both tenant ID and user SID, so both values must match for
        /// a Delete to undo a Set.
        /// </summary>
        OperationResult SetDisableCustomRootValue(string tenantId, string userSID);
        OperationResult DeleteDisableCustomRootValue(string tenantId, string userSID);

        /// <summary>
        /// Run the pre or post powershell script file from the 'pre-script' or 
        /// 'post-script' directory. If there are multiple files in the directory,
        /// then the files are sorted by file name and the first one is run.
        /// </summary>
        /// <param name="executionOrder">
        /// Specify whether to run the pre or post script located in the standard directories:
        ///     Pre: %PROGRAMDATA%\...\DUA\Script\PreScript\
        ///     Post: %PROGRAMDATA%\...\DUA\Script\PostScript\
        /// </param>
        /// <param name="pa">
        /// The program arguments that are used to construct the powershell script parameters.
        /// </param>
        /// <returns></returns>
        OperationResult RunPreOrPostPowerShellScript(PowerShellPreOrPost executionOrder, ProgramArguments pa);
   }
}
