/*
 * Contract for running a command prompt; both arguments default to empty strings.
 */
namespace OutlookAgentLib
{
    public interface IProcessRoutines
    {
        bool RunInCommandPrompt(string arguments = "", string workingDirectory = "");
    }
}
