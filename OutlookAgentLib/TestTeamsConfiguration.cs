/*
 * Test double for Teams configuration that reports Teams as installed, configured and active but
 * never running, and fakes reconfiguration.
 */
using System.Collections.Generic;
using System.Threading;

namespace OutlookAgentLib
{
    public class TestTeamsConfiguration : ITeamsConfiguration
    {
        public void CloseTeams()
        {
        }     // end CloseTeams

        /// <summary>
        /// Yields one fixed account address on each enumeration.
        /// </summary>
        public IEnumerable<string> FindAccounts()
        {
            yield return "john.doe@source.example";
        }

        public bool IsActive()
        {
            return true;
        }

        public bool IsNewTeamsInstalled()
        {
            return true;
        }

        public bool IsTeamsInstalledAndConfigured()
        {
            return true;
        }

        /// <summary>
        /// Both running checks return false, so callers skip any shutdown wait.
        /// </summary>
        public bool IsTeamsRunning()
        {
            return false;
        }

        public bool IsTeamsRunningAsUser(string userName)
        {
            return false;
        }

        /// <summary>
        /// Ignores its arguments and the cancellation token; it logs three times over about three
        /// seconds and then returns Success.
        /// </summary>
        public ProfileResults ReconfigureTeamsForNewUser(ProgramArguments programArgs, CancellationToken cancel)
        {
            for (int i = 0; i < 3; i++) {
                Log.Information(@"Pretending to reconfigure Teams...");
                Thread.Sleep(1000);
            }
            return ProfileResults.Success;
        }
    }
}
