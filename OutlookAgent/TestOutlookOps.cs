/*
 * Provides stub versions of two Outlook operation contracts that touch no real Outlook: each
 * reports it as neither running nor active, finds one fixed account, and returns success from
 * launch or reconfiguration without using its arguments.
 */
using OutlookAgentLib;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace OutlookAgent
{
    public class TestOutlookOps : IOutlookOps
    {
        public void CloseOutlook()
        {

        }

        public IEnumerable<string> FindAccounts()
        {
            // Lazy iterator that yields exactly one fixed address.
            yield return "john.doe@source.com";
        }

        /// <summary>
        /// Gives false, never null, so callers never see the unknown state.
        /// </summary>
        public bool? IsActive()
        {
            return false;
        }

        public bool IsOutlookInstalled()
        {
            return false;
        }

        public bool IsOutlookRunning()
        {
            return false;
        }

        public OperationResult LaunchOutlookWithProfile(string profileName)
        {
            return OperationResult.Success();
        }
    }
    public class TestNewOutlookOps : INewOutlookOps
    {
        public void CloseOutlook()
        {
        }

        public IEnumerable<string> FindAccounts()
        {
            yield return "john.doe@source.com";
        }

        public bool? IsActive()
        {
            return false;
        }

        /// <summary>
        /// Differs from TestOutlookOps, which reports Outlook as not installed.
        /// </summary>
        public bool IsOutlookInstalled()
        {
            return true;
        }

        public bool IsOutlookRunning()
        {
            return false;
        }

        public OperationResult ReconfigureOutlookForNewUser(OutlookAgentLib.ProgramArguments programArgs, CancellationToken  cancel)
        {
            return OperationResult.Success();
        }
    }
}
