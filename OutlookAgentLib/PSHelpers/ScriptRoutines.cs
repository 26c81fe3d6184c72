/*
 Part of Desktop Update Agent

 PowerShell script for Desktop Update Agent
*/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation; // PowerShell namespace
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;

namespace OutlookAgentLib.PSHelpers
{
    /// <summary>
    /// Runs an admin-supplied PowerShell script in a fresh runspace and turns its output, errors
    /// and result into a PSOutput. The result codes are 0 success, 1 timeout, 2 general failure, 3
    /// scripting blocked, 4 script wrote errors, 5 no script found and 6 failure while locating the
    /// script.
    /// </summary>
    public class ScriptRoutines : IScriptRoutines
    {
        #region fields
        /// <summary>
        /// Sample scripts are skipped only when their directory holds more than one .ps1 file, so a
        /// lone sample file is still run.
        /// </summary>
        const string SamplePreScriptFileName = "veltrano.sample.pre.ps1";
        const string SamplePostScriptFileName = "veltrano.sample.post.ps1";
        #endregion
        
        #region public methods

        /// <summary>
        /// Run the pre or post powershell script file from the 'pre-script' or 
        /// 'post-script' directory. If there are multiple files in the directory,
        /// then the files are sorted by file name and the first one is run.
        /// </summary>
        /// <param name="executionOrder">
        /// Specify whether to run the pre or post script located in the standard directories:
        ///     Pre: %PROGRAMDATA%\...\DUA\Script\PreScript\
        ///     Post: %PROGRAMDATA%\...\DUA\Script\PostScript\
        /// </param>
        /// <param name="pa">
        /// The program arguments that are used to construct the powershell script parameters.
        /// </param>
        /// <returns></returns>
        public PSOutput RunPreOrPostPowerShellScript(PowerShellPreOrPost executionOrder, ProgramArguments pa)
        {
            // Any exception is turned into a PSOutput with code 6, so callers always get a result
            // from this method and never an exception.
            try
            {
                //
                // Determine what file to run 
                //
                string scriptFile = DeterminePSScriptToRun(executionOrder);

                //
                // Run the script
                //
                if (String.IsNullOrEmpty(scriptFile))
                {
                    // Code 5 covers a missing directory, an empty directory and an unknown
                    // execution order alike, because DeterminePSScriptToRun returns an empty
                    // string for all three.
                    return new PSOutput
                    {
                        Log = "No script file to run",
                        ResultCode = 5
                    };
                }

                // A fixed five-minute timeout applies to pre and post scripts. Program arguments
                // are passed so the script receives the source and target addresses.
                return RunPowerShellScriptPSDirect(scriptFile, new TimeSpan(0, 5, 0), pa);
            }
            catch (Exception exc)
            {
                Log.Error(exc, "General exception in RunPowerShellScript()");
                return new PSOutput
                {
                    Log = exc.ToString(),
                    ResultCode = 6
                };
            }
        }
      
        /// <summary>
        /// This method executes the script file at the path passed in.
        /// It gathers all output from the script file and creates a status
        /// entry in the program status.
        /// </summary>
        /// <param name="pathToScript">Path to script file</param>
        /// <param name="timeout">How long to wait for it to execute</param>
        public PSOutput RunPowerShellScriptPSDirect(string pathToScript, TimeSpan timeout, ProgramArguments pa = null)
        {
            // These are declared outside the try block so that the catch and finally blocks can
            // reach them.
            PowerShell powerShell = null;
            PSOutput result = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                Log.Information("Executing script file: '" + pathToScript + "'");
                powerShell = PowerShell.Create();
                // Each call gets its own runspace, which is closed and disposed in the finally
                // block.
                powerShell.Runspace = RunspaceFactory.CreateRunspace();
                powerShell.Runspace.Open();
                // AddCommand takes the path itself, so the script runs under the machine's
                // execution policy. A blocked script surfaces as a PSSecurityException.
                powerShell.AddCommand(pathToScript);

                // With a null pa no parameters are bound, so the script must not declare these
                // four as mandatory.
                if (pa != null)
                {
                    powerShell.AddParameter("SourceEmail", pa.PreviousAddress);
                    powerShell.AddParameter("SourceUserPrincipalName", pa.PreviousUserName);
                    powerShell.AddParameter("TargetEmail", pa.Address);
                    powerShell.AddParameter("TargetUserPrincipalName", pa.UserName);
                }
                IAsyncResult async = powerShell.BeginInvoke();

                // The total milliseconds are cast to int, so a timeout longer than about 24.8 days
                // overflows.
                if (async.AsyncWaitHandle.WaitOne( (int)timeout.TotalMilliseconds))
                {
                    // EndInvoke is reached only after the wait handle has signalled, so this call
                    // does not block.
                    PSDataCollection<PSObject> invokeResult = powerShell.EndInvoke(async);
                    sb.AppendLine("Output generated on: " + DateTime.Now.ToString("o"));
                    foreach (PSObject ps in invokeResult)
                    {
                        if (ps != null)
                        {
                            // A script may return a PSOutput object to set its own result code and
                            // properties. If it emits several, the last one wins.
                            if (ps.BaseObject is PSOutput)
                            {
                                result = (PSOutput)ps.BaseObject;

                                foreach (var pair in result.Properties)
                                {
                                    sb.AppendLine("Property: " + pair.Key + "=" + pair.Value);
                                }
                            }
                            else
                            {
                                sb.AppendLine("Message: " + ps.ToString());
                            }
                       }
                    }

                    // Error-stream records do not stop the pipeline. They are only collected here
                    // and affect the result code when the script supplied no PSOutput.
                    var errors = powerShell.Streams.Error.ReadAll();
                    if (errors.Count > 0)
                    {
                        foreach (var e in errors)
                        {
                            sb.AppendLine("Error: " + e.Exception.Message);
                        }
                    }

                    // A PSOutput returned by the script keeps its own ResultCode even when errors
                    // were written. Otherwise the code is 4 if any errors were written and 0 if
                    // none.
                    if (result == null)
                    {
                        result = new PSOutput();
                        result.ResultCode = errors.Count > 0 ? 4 : 0;
                    }

                    sb.AppendLine("Result code: " + result.ResultCode.ToString());
                    // Any non-zero code, including 5 or 6 from other paths, is reported as failed.
                    sb.AppendLine("Result: " + (result.ResultCode == 0 ? "Success" : "Failed"));

                    result.ScriptFilePath = pathToScript;
                    result.Log = sb.ToString();

                }
                else
                {
                    // After a timeout the pipeline is not stopped here. The finally block closes
                    // the runspace while the script may still be running.
                    string msg = String.Format("Failed to complete PowerShell script within specified timeout of {0} seconds", timeout.TotalSeconds.ToString());
                    Log.Error(msg);

                    sb.AppendLine("Script execution failed!");
                    sb.AppendFormat("{0}{1}", msg, Environment.NewLine);

                    result = new PSOutput();
                    result.ResultCode = 1;
                    result.ScriptFilePath = pathToScript;
                    result.Log = sb.ToString();
                }
            }
            catch(System.Management.Automation.PSSecurityException pex)
            {
                string msg = "PowerShell scripts are restricted or disabled on this computer.";
                string helpMsg = "If PowerShell scripts are needed, change the PowerShell execution policy, then restart the Desktop Update Agent.";

                Log.Warning(msg);
                Log.Information(helpMsg);
                Log.Verbose(pex.Message);

                // The exception can be thrown before any output is read, so result is normally
                // still null at this point.
                if (result == null)
                    result = new PSOutput();

                result.IsPSScriptingEnabled = false;
                result.ResultCode = 3;

                sb.Append(pex.Message + "\n");
                result.Log = sb.ToString();
            }
            catch (Exception exc)
            {
                Log.Error(exc, "General exception in RunPowerShellScriptPSDirect()");
                // Result is usually still null when an exception is thrown, so a new one carries
                // code 2 and the log.
                if (result == null)
                    result = new PSOutput();

                result.ResultCode = 2;
                sb.AppendFormat("General exception in RunPowerShellScriptPSDirect() {0}{1}", exc.ToString(), Environment.NewLine);
                result.Log = sb.ToString();
            }
            finally
            {
                // Cleanup runs on every path, including timeouts and exceptions, so the runspace
                // is not left open.
                if (powerShell != null)
                {
                    if (powerShell.Runspace != null)
                    {
                        powerShell.Runspace.Close();
                    }
                    powerShell.Dispose();
                    powerShell = null;
                }
            }

            return result;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Determine the PowerShell script file to run based on execution order and the files
        /// present in the standard pre/post script directories.
        /// </summary>
        /// <param name="executionOrder"></param>
        /// <returns>PowerShell script file absolute path</returns>
        /// <remarks>
        /// The pre/post PowerShell directories are all under %PROGRAMDATA%:
        ///     PowerShell Pre Script directory: \...\DUA\Script\PreScript
        ///     PowerShell Post Script directory: \...\DUA\Script\PostScript
        /// The following requirements are imposed before the file is run:
        ///     1. If there are more than 1 script files in the 
        ///        pre or post script directories, then the file names
        ///        are sorted and the first file is run.
        ///     2. If the more than one file exists in the pre/post script directory,
        ///        then the sample script files are ignored.
        /// </remarks>
        static string DeterminePSScriptToRun(PowerShellPreOrPost executionOrder)
        {
            // An empty return value means that no script is to be run. The caller maps it to
            // result code 5.
            string scriptDir = String.Empty;

            try
            {
                //
                // Determine the directory to look for the pre or post script
                //
                switch (executionOrder)
                {
                    case (PowerShellPreOrPost.Pre):
                        // The result is %PROGRAMDATA%\Veltrano\DUA\Script\PreScript.
                        scriptDir = System.IO.Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Veltrano", "DUA", "Script", "PreScript" });
                        break;
                    case (PowerShellPreOrPost.Post):
                        scriptDir = System.IO.Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Veltrano", "DUA", "Script", "PostScript" });
                        break;
                    // Admin and any other value fall through to here, so they never resolve to a
                    // script.
                    default:
                        Log.Error("Unknown execution order");
                        return scriptDir;
                }

                //
                // Make sure directory exists
                //
                if (!System.IO.Directory.Exists(scriptDir))
                {
                    Log.Error("Script directory '{0}' does not exist", new object[] { scriptDir });
                    return String.Empty;
                }

                //
                // Look for pre/post script files in directory
                // If more than one file is located, then remove the sample
                // files from the list of candidate files.
                //
                var files = Directory.GetFiles(scriptDir, "*.ps1").ToList();
                // List.Remove uses an exact, case-sensitive string match. A sample file whose path
                // differs in case stays in the candidate list.
                if (files.Count > 1)
                {
                    // Both sample names are removed from either directory, so a post sample placed
                    // in PreScript is also ignored.
                    files.Remove(System.IO.Path.Combine(scriptDir, SamplePreScriptFileName));
                    files.Remove(System.IO.Path.Combine(scriptDir, SamplePostScriptFileName));
                }
                //
                // Sort the pre/post script file names and use the first one
                //  
                var scriptFilePath = files.OrderBy(s => s).FirstOrDefault<string>();
                if (String.IsNullOrEmpty(scriptFilePath))
                {
                    Log.Error("No script file found in directory '{0}'", new object[] { scriptDir });
                    return String.Empty;
                }

                return scriptFilePath;
            }
            catch (Exception exc)
            {
                // Rethrown, so the caller reports code 6 rather than code 5 for a missing script.
                Log.Error(exc, String.Format("General exception in {0}() {1}", MethodBase.GetCurrentMethod().Name, 0), new object[] { executionOrder });
                throw;
            }
        }
        #endregion
    }
}
