using System;
using System.ServiceProcess;

namespace OutlookAgentLib
{
    /// <summary>
    /// Maps the helper programs' results to exit codes and operation results.
    /// </summary>
    public static class AgentLibUtils
    {
        /// <summary>
        /// Success (1) becomes ExitCodes.Success (0) and Fail (0) becomes ExitCodes.Fail (1); every
        /// other result is passed on as its own value (4, 10 and 20 line up with ExitCodes).
        /// </summary>
        public static int ProfileResultsToExitCode(ProfileResults result)
        {
            switch (result)
            {
                case ProfileResults.Success:
                    return (int)ExitCodes.Success;
                case ProfileResults.Fail:
                    return (int)ExitCodes.Fail;
                default:
                    return (int)result;
            }
        }

        /// <summary>
        /// PostOutlookLaunchProcessingRequired (10) is a success that asks for post-processing.
        /// </summary>
        public static bool IsExitCodeSuccess(ExitCodes exitCode)
        {
            return exitCode == ExitCodes.Success || exitCode == ExitCodes.PostOutlookLaunchProcessingRequired;
        }

        /// <summary>
        /// A failed exit code carries its ExitCodes name as the message, e.g. "Fail".
        /// </summary>
        public static OperationResult ConvertToOperationResult(int exitCode)
        {
            if (IsExitCodeSuccess((ExitCodes)exitCode))
                return OperationResult.Success(exitCode);

            return OperationResult.Failure(((ExitCodes)exitCode).ToString());
        }

        /// <summary>
        /// A failed result carries its ProfileResults name as the message, e.g. "Fail".
        /// </summary>
        public static OperationResult ConvertToOperationResult(ProfileResults result)
        {
            if (result == ProfileResults.Success)
                return OperationResult.Success(result);

            return OperationResult.Failure(result.ToString());
        }

        /// <summary>
        /// True when the licensing service is installed and running; any error gives false.
        /// </summary>
        public static bool IsLicSvcRunning()
        {
            try
            {
                using (var service = new ServiceController(Constants.LicenseServiceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("IsLicSvcRunning: " + ex.Message);
                return false;
            }
        }
    }
}
