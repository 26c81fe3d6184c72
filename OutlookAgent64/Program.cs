/*
 * Runs one configuration stage of a 64-bit helper process and reports its result as the exit code.
 * Run parses the arguments, starts logging and dispatches on the work unit. Its finally block
 * stores the mapped result in a shared static field, which Main returns and the crash handler
 * passes to ExitProcess.
 */
using OutlookAgentLib;
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;

namespace OutlookAgent64
{
	internal class Program
	{
		/// <summary>
		/// Set by any handled stage; tells Main to call RedemptionLoader.Cleanup after Run returns.
		/// </summary>
		private static bool unloadRedemptionDll = false;

		/// <summary>
		/// Starts as the Unknown code, so a crash before Run's finally block reports Unknown.
		/// </summary>
		private static int exitCode = AgentLibUtils.ProfileResultsToExitCode(ProfileResults.Unknown);

		[DllImport("kernel32.dll", EntryPoint="ExitProcess", SetLastError=true)]
		private static extern void ExitProcess(int uExitCode);

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		private static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Log.Warning("UnhandledException: {0}", e.ExceptionObject as Exception);
			// Ends the process at once with whatever exit code has been recorded so far.
			Program.ExitProcess(Program.exitCode);
		}

		private static int Main(string[] args)
		{
			// Unhandled Exception in working process SEH
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Program.UnhandledException);
			(new Program()).Run(args);
			// Run's return value is ignored; the exit code comes from the static field set in
			// Run's finally block.
			if (Program.unloadRedemptionDll)
			{
				try
				{
					RedemptionLoader.Cleanup();
				}
				catch (Exception exception)
				{
					Log.Warning("Main Cleanup exception: {0}", exception);
				}
			}
			return Program.exitCode;
		}

		private int Run(string[] args)
		{
			ProfileResults processingResult = ProfileResults.InvalidProgramArgs;
			try
			{
				ProgramArguments programArgument = ProgramArguments.ParseCommandLine(args);
				if (!programArgument.IsValid())
				{
					Console.Error.WriteLine(Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title);
					Console.Error.WriteLine("The command line is not valid.");
					// The finally block still runs on this early return, so the recorded exit code
					// is the InvalidProgramArgs code.
					return AgentLibUtils.ProfileResultsToExitCode(processingResult);
				}
				processingResult = ProfileResults.Success;
				Log.Init(programArgument.LogFilePath);
				Log.LoggingLevel = programArgument.LogLevel;
				Log.Information(string.Format("Initializing 64 bit working process. 0x{0:X}", programArgument.WorkUnit));
				IProfileRoutines profileRoutines = null;
				switch (programArgument.WorkUnit)
				{
					case ConfigurationStages.OutlookProfile:
					{
						profileRoutines = new ProfileRoutines(programArgument);
						processingResult = new RedemptionCommon.RedCommon().DoProfileGeneration(programArgument);
						// Settings are moved only when generation succeeded and a previous address
						// was given; the transfer's result then replaces the generation result.
						if ((processingResult == ProfileResults.Success) && !string.IsNullOrEmpty(programArgument.PreviousAddress))
						{
							processingResult = profileRoutines.TransferSettingsFromOldProfile(programArgument.SourceProfileName);
						}
						Program.unloadRedemptionDll = true;
						break;
					}
					case ConfigurationStages.FixProfile:
					{
						// In this stage and in post-processing, the call's outcome is not checked,
						// so the result stays Success unless an exception is thrown.
						new RedemptionCommon.RedCommon().SetProfileAccountName(programArgument.ProfileName, programArgument.Address);
						Program.unloadRedemptionDll = true;
						break;
					}
					case ConfigurationStages.OutlookPostProcessing:
					{
						new RedemptionCommon.RedCommon().TransferPSTsFromOldProfile(programArgument);
						Program.unloadRedemptionDll = true;
						break;
					}
				}
				return AgentLibUtils.ProfileResultsToExitCode(processingResult);
			}
			catch (Exception exception)
			{
				Console.WriteLine("General exception in 64 bit profile generation helper: {0}", exception.Message);
				Log.Error(exception, "General exception in 64 bit profile generation helper");
				processingResult = ProfileResults.Fail;
			}
			finally
			{
				Log.Information("64 bit agent exit " + processingResult.ToString());
				Console.WriteLine("processingResult:{0}", processingResult);
				Console.Out.Flush();
				Program.exitCode = AgentLibUtils.ProfileResultsToExitCode(processingResult);
			}
			return AgentLibUtils.ProfileResultsToExitCode(processingResult);
		}
	}
}
