/*
 * Test double for the license routines that only logs and waits, then reports success.
 */
using System.Management.Automation;
using System.Threading;
using OutlookAgentLib;

namespace OutlookAgentLib
{
    public class TestLicenseRoutines : ILicenseRoutines
    {
        /// <summary>
        /// Logs three times with one-second sleeps, so each call takes about three seconds and
        /// never fails.
        /// </summary>
        public OperationResult RunMSLicenseCleanup()
        {
            for (int i = 0; i < 3; i++) {
                Log.Information(@"Pretending to assign licenses...");
                Thread.Sleep(1000);
            }
            return OperationResult.Success();
        }

        public OperationResult WorkplaceJoinedCredentialsCleanUp()
        {
            for (int i = 0; i < 3; i++) {
                Log.Information(@"Pretending clean up Workplace Joined credentials...");
                Thread.Sleep(1000);
            }
            return OperationResult.Success();
        }
    }
}
