using System.Collections.Generic;

namespace OutlookAgent
{
    /// <summary>
    /// Delegate for sending messages
    /// </summary>
    public delegate void MessageDelegate(string message);

    /// <summary>
    /// Delegate for callbacks that take no arguments and return nothing, the counterpart to
    /// MessageDelegate.
    /// </summary>
    public delegate void VoidDelegate();

    /// <summary>
    /// The base interface to interact with the Outlook client
    /// </summary>
    public interface IOutlookBase
    {
        bool IsOutlookInstalled();
        bool IsOutlookRunning();
        void CloseOutlook();
        IEnumerable<string> FindAccounts();
        /// <summary>
        /// Nullable result, so callers must handle a third outcome besides true and false rather
        /// than treating it as a plain flag.
        /// </summary>
        bool? IsActive();
    }

    /// <summary>
    /// The interface to interact with the Outlook client
    /// </summary>
    public interface IOutlookOps : IOutlookBase
    {
        /// <summary>
        /// This method opens Outlook with the given profile.
        /// </summary>
        OutlookAgentLib.OperationResult LaunchOutlookWithProfile(string profileName);
    }
}
