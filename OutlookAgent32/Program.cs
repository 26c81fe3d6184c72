using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using OutlookAgentLib;
using RedemptionCommon;

namespace OutlookAgent32
{
    class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern void ExitProcess(int uExitCode);
        /// <summary>
        /// These attributes allow the handler to run even for corrupted-state exceptions such as
        /// access violations.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // There are anecdotal tales of this Main function causing subsequent chaos by Windows saying the job
            // is not running BUT the exe is still running trying to execute the code, maybe when we return from
            // here, but only logging - and I've seen fewer tales of this 32 bit DLL being the reason, so here I try to
            // hopefully stop all subsequent excitable interactions with the machine.
            Log.Warning("UnhandledException: {0}", e.ExceptionObject as Exception);
            // ExitProcess ends the process immediately with the current exit code instead of
            // handing control back to the runtime.
            Program.ExitProcess(Program.exitCode);
        }

        static bool unloadRedemptionDll = false;
        /// <summary>
        /// Start with the unhandled-exception failure code, so the handler exits with it if Run's
        /// finally never records a result.
        /// </summary>
        static int exitCode = AgentLibUtils.ProfileResultsToExitCode(ProfileResults.Unknown);
        /// <summary>
        /// The exit code comes from the static field set in Run's finally, not from Run's return
        /// value.
        /// </summary>
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;

            new Program().Run(args);
            try
            {
                // Cleanup runs only after a stage used Redemption. An unrecognised WorkUnit skips
                // it and still reports Success.
                if (unloadRedemptionDll)
                    RedemptionLoader.Cleanup();
            }
            catch (Exception ex)
            {
                Log.Warning("Main Cleanup exception: {0}", ex);
            }

            return Program.exitCode;
        }

        private int Run(string[] args)
        {
            // Stays InvalidProgramArgs on the early return, so the finally block reports and
            // records that value.
            ProfileResults processingResult = ProfileResults.InvalidProgramArgs;

            try
            {
                ProgramArguments arguments = ProgramArguments.ParseCommandLine(args);
                if (!arguments.IsValid())
                {
                    // Log some 'output'
                    System.Console.Error.WriteLine(Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title);
                    System.Console.Error.WriteLine("The command line is not valid.");

                    return AgentLibUtils.ProfileResultsToExitCode(processingResult);
                }
                processingResult = ProfileResults.Success;
                Log.Init(arguments.LogFilePath);
                Log.LoggingLevel = arguments.LogLevel;
                Log.Information(String.Format("Initializing 32 bit working process. 0x{0:X}", arguments.WorkUnit));
                IProfileRoutines profileRoutines = null;
                switch (arguments.WorkUnit)
                {
                    case ConfigurationStages.OutlookProfile:
                        profileRoutines = new ProfileRoutines(arguments);
                        processingResult = new RedCommon().DoProfileGeneration(arguments);

                        // Settings are transferred only after the profile was generated
                        // successfully and a previous address is given. The transfer result
                        // replaces Success.
                        if (processingResult == ProfileResults.Success && !String.IsNullOrEmpty(arguments.PreviousAddress))
                            processingResult = profileRoutines.TransferSettingsFromOldProfile(arguments.SourceProfileName);

                        unloadRedemptionDll = true;
                        break;
                    case ConfigurationStages.FixProfile:
                        // The result is not captured, so this stage reports Success unless it
                        // throws.
                        new RedCommon().SetProfileAccountName(arguments.ProfileName, arguments.Address);

                        unloadRedemptionDll = true;
                        break;
                    case ConfigurationStages.OutlookPostProcessing:
                        new RedCommon().TransferPSTsFromOldProfile(arguments);

                        unloadRedemptionDll = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("General exception in 32 bit profile generation helper: {0}", ex.Message);
                Log.Error(ex, "General exception in 32 bit profile generation helper");
                processingResult = ProfileResults.Fail;
            }
            finally
            {
                Log.Information("32 bit agent exit " + processingResult.ToString());
                // Log some 'output', assumes that our output will be interpretted as ASCII (for simplicty)
                // note, this text is parsed to log error details back to the UI
                Console.WriteLine("processingResult:{0}", processingResult);
                // Flush so the result line reaches the caller before the process exits.
                Console.Out.Flush();

                // This runs on every path, including the early return, and it is what Main
                // returns.
                Program.exitCode = AgentLibUtils.ProfileResultsToExitCode(processingResult);
            }

            return AgentLibUtils.ProfileResultsToExitCode(processingResult);
        }
    }
}
