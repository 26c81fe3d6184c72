/*
 * Extends the Outlook base contract with new-user reconfiguration and declares a parameterless
 * completion callback delegate.
 */
using OutlookAgentLib;
using System.Threading;

namespace OutlookAgent
{
    public interface INewOutlookOps : IOutlookBase
    {
        OperationResult ReconfigureOutlookForNewUser(ProgramArguments programArgs, CancellationToken cancel);
    }
    public delegate void CreateProfileCompleteDelegate();
}
