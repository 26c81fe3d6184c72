/*
 Part of Desktop Update Agent: testing only

 Run scripts for DUA
*/
using System;
using System.Management.Automation; // PowerShell namespace
using System.Management.Automation.Runspaces;
using System.Threading;

namespace OutlookAgentLib.PSHelpers
{
    /// <summary>
    /// Implements IScriptRoutines without running any script: each call logs, sleeps about three
    /// seconds, then returns a PSOutput.
    /// </summary>
    public class TestScriptRoutines : IScriptRoutines
    {
        #region public methods
        /// <summary>
        /// The path, timeout and arguments are all ignored.
        /// </summary>
        public PSOutput RunPowerShellScriptPSDirect(string pathToScript, TimeSpan timeout, ProgramArguments pa = null)
        {
            // Three one-second sleeps block the calling thread for about three seconds per call.
            for (int i = 0; i < 3; i++)
            {
                Log.Information("Pretending to run script...");
                Thread.Sleep(1000);
            }

            return new PSOutput();
        }

        public PSOutput RunPreOrPostPowerShellScript(PowerShellPreOrPost executionOrder, ProgramArguments pa)
        {
            for (int i = 0; i < 3; i++)
            {
                Log.Information("Pretending to run script...");
                Thread.Sleep(1000);
            }

            // Only Pre sets ResultCode explicitly; any other order returns a PSOutput with its
            // default values.
            if (executionOrder == PowerShellPreOrPost.Pre)
            {
                return new PSOutput {ResultCode = 0};
            }
            return new PSOutput();
        }
        #endregion

        /// <summary>
        /// Always true, and not part of IScriptRoutines, so only callers holding this class can see
        /// it.
        /// </summary>
        public bool IsPSScriptingEnabled
        {
            get { return true; }
        }
    }
}
