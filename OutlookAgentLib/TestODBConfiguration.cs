/*
 * Test double for the OneDrive configuration interface that makes no changes and returns fixed
 * answers, so callers can run without a real installation.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;
using Newtonsoft.Json.Linq;
using System.Management;

namespace OutlookAgentLib
{
    public class TestODBConfiguration : IODBConfiguration
    {
        /// <summary>
        /// Ignores the arguments and the cancellation token, logs three times over about three
        /// seconds, then reports success.
        /// </summary>
        public OperationResult ReconfigureODBForNewUser(ProgramArguments programArgs, CancellationToken cancellationToken)
        {
            for (int i = 0; i < 3; i++) {
                Log.Information(@"Pretending to reconfigure OneDrive...");
                Thread.Sleep(1000);
            }
            return OperationResult.Success();
        }

        /// <summary>
        /// Always reports that none are running, so callers never wait for a shutdown.
        /// </summary>
        public int CountOneDrivesRunning()
        {
            return 0;
        }

        public void CloseOneDrive()
        {
        }   // end CloseOneDrive

        public void RunOneDrive()
        {
        }     // end RunOneDrive

        public void EnableUserFolderChoice(string targetTenantId)
        {
        }  // end EnableUserFolderChoice

        /// <summary>
        /// Yields the same single fixed address on every enumeration.
        /// </summary>
        public IEnumerable<string> FindAccounts()
        {
            yield return "john.doe@source.example";
        }

        public void ClearCredentialsCache()
        {
        }

        /// <summary>
        /// Reports configured for any cid, including null.
        /// </summary>
        public bool IsODBConfiguredForThisCID(string cid)
        {
            return true;
        }
    } // end class
}
