/*
 * Script-running contract implemented by ScriptRoutines and TestScriptRoutines; both methods
 * return a PSOutput.
 */
using System;

namespace OutlookAgentLib.PSHelpers
{
    public interface IScriptRoutines
    {
        PSOutput RunPowerShellScriptPSDirect(string pathToScript, TimeSpan timeout, ProgramArguments pa = null);
        PSOutput RunPreOrPostPowerShellScript(PowerShellPreOrPost executionOrder, ProgramArguments pa);
    }
}
