using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace OutlookAgentLib
{
    /// <summary>
    /// Contains methods related to process information and execution
    /// </summary>
    /// 
    public class ProcessRoutines: IProcessRoutines
    {

        /// <summary>
        /// Queries WMI Win32_Process for the process with this id and returns its ExecutablePath.
        /// Returns an empty string when no process matches or the query throws, and null when WMI
        /// reports the process with no path, since casting a null value to string yields null.
        /// </summary>
        public static string GetMainModuleFilepath( int processId )
        {
            string fileName = string.Empty;
            try
            {
                // The id is an int, so the concatenation can only put a numeric literal into the
                // WQL text.
                using ( var searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId) )
                {
                    using ( ManagementObjectCollection results = searcher.Get() )
                    {
                        var mo = results.Cast<ManagementObject>().FirstOrDefault();
                        if ( mo != null )
                        {
                            return fileName = (string)mo[ "ExecutablePath" ];
                        }
                    }
                }
            }
            catch ( Exception exc )
            {
                Log.Error( exc, "Exception in GetMainModuleFilepath" );
            }
            return fileName;
        }

        /// <summary>
        /// Returns the processes whose name matches, or an empty list when none do. Returns null
        /// for a null, empty or whitespace name, or when enumeration throws. The caller owns the
        /// returned Process objects and is responsible for disposing them.
        /// </summary>
        public static List<Process> GetRunningApplicationProcesses( string i_AppName )
        {
            List<Process> plist = null;

            if ( string.IsNullOrWhiteSpace( i_AppName ) )
            {
                return plist;
            }

            try
            {
                // Process.GetProcessesByName expects the name without its extension. The suffix
                // test is case-insensitive, so "OUTLOOK.EXE" becomes "OUTLOOK".
                if ( i_AppName.ToLower().EndsWith( ".exe" ) )
                {
                    i_AppName = i_AppName.Substring( 0, i_AppName.Length - 4 );
                }
                plist = new List<Process>( Process.GetProcessesByName( i_AppName ) );
            }
            catch ( Exception exc )
            {
                Log.Error( exc, "Exception in GetRunningApplicationProcesses" );
            }

            return plist;
        }

        public static string GetProcessOwner( int processId )
        {
            var query = "Select * From Win32_Process Where ProcessID = " + processId;
            using ( var searcher = new ManagementObjectSearcher( query ) )
            using ( var processes = searcher.Get() )
            foreach ( ManagementObject disposableProcess in processes )
            using ( disposableProcess )
            {
                string[] argList = new string[] { string.Empty, string.Empty };
                int returnVal = Convert.ToInt32( disposableProcess.InvokeMethod( "GetOwner", argList ) );
                if ( returnVal == 0 )
                {
                    // return DOMAIN\user
                    return argList[ 1 ] + "\\" + argList[ 0 ];
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Starts filePath directly, without the shell, and waits up to 10 seconds for it to exit.
        /// Returns true once the process has started, even if it is still running after the wait.
        /// Returns false if the file does not exist or the start throws. An empty working directory
        /// leaves the default.
        /// </summary>
        public static bool SpawnProcess( string filePath, string arguments = "", string workingDirectory = "" )
        {
            bool succeeded = false;

            try
            {
                if ( !File.Exists( filePath ) )
                {
                    Log.Error( "SpawnProcess called with invalid executable target. Nothing will be started" );
                    return succeeded;
                }

                var info = new ProcessStartInfo
                {
                    Arguments = arguments,
                    FileName = filePath,
                    UseShellExecute = false,
                    WorkingDirectory = string.IsNullOrWhiteSpace( workingDirectory ) ? "" : workingDirectory
                };

                using ( var proc = Process.Start( info ) )
                {
                    // The result of WaitForExit is not checked, so a timeout does not change the
                    // return value. Disposing the Process releases only this handle, not the
                    // started program.
                    proc.WaitForExit( Convert.ToInt32( TimeSpan.FromSeconds( 10 ).TotalMilliseconds ) );
                }
                succeeded = true;                
            }
            catch ( Exception exc )
            {
                Log.Error( exc, "Exception in SpawnProcess" );
            }

            return succeeded;
        }

        /// <summary>
        /// Runs the prompt cmd.exe /c myprog.exe arg1 arg2
        /// Note: '/c' is prepended to arguments when they do not already contain it, e.g., "/c runme.exe /silent"
        /// executables started this way will run in the current user context so program operations that do not require elevated privileges
        /// should suffice. e.g. network log, drive map operations
        /// </summary>
        /// <param name="arguments"></param>
        /// <param name="workingDirectory"></param>
        /// <returns></returns>
        public bool RunInCommandPrompt( string arguments = "", string workingDirectory = "" )
        {
            bool succeeded = false;

            string savedCurrentDirectory = string.Empty;
            try
            {
                // Environment.CurrentDirectory is process-wide, so other threads see this change
                // until the finally block restores it.
                if ( !string.IsNullOrWhiteSpace( workingDirectory ) )
                {
                    savedCurrentDirectory = Environment.CurrentDirectory;
                    Environment.CurrentDirectory = workingDirectory;
                }

                // The check matches "/c" anywhere in the string, so an argument such as "/config"
                // also suppresses the prefix. Otherwise "runme.exe /silent" becomes "/c runme.exe
                // /silent".
                if ( !arguments.Contains( "/c" ) )
                {
                    arguments = "/c " + arguments;
                }

                var info = new ProcessStartInfo
                {
                    FileName = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.System ), "cmd.exe" ),
                    Arguments = arguments,
                    UseShellExecute = false,
                    WorkingDirectory = string.IsNullOrWhiteSpace( workingDirectory ) ? "" : workingDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                Log.Information( "Running cmd.exe " + arguments );
                using ( var proc = Process.Start( info ) )
                {
                    // The handlers must be attached before BeginOutputReadLine and
                    // BeginErrorReadLine start the asynchronous reads. Draining both redirected
                    // streams keeps the child from blocking on a full pipe while this thread
                    // waits.
                    proc.OutputDataReceived += CmdPrompt_OutputDataReceived;
                    proc.ErrorDataReceived += CmdPrompt_ErrorDataReceived;
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                    // Counts as success only if cmd.exe exits within CmdWaitTimeout (120 seconds
                    // unless changed). The exit code is not examined.
                    if ( proc.WaitForExit( Convert.ToInt32( CmdWaitTimeout.TotalMilliseconds ) ) == true )
                    {
                        succeeded = true;
                    }
                    else
                    {
                        // Substring(3) removes the first three characters, which are the "/c "
                        // prefix when it was added above.
                        Log.Error( "Failed to run " + arguments.Substring( 3 ) );
                    }
                }
            }
            catch ( Exception exc )
            {
                Log.Error( exc, "Exception in RunInCommandPrompt" );
            }
            finally
            {
                // The directory is restored only when one was saved, that is, when a working
                // directory was supplied.
                if ( !string.IsNullOrWhiteSpace( savedCurrentDirectory ) && !string.IsNullOrWhiteSpace( Environment.CurrentDirectory ) )
                {
                    Environment.CurrentDirectory = savedCurrentDirectory;
                }
            }
            return succeeded;
        }
        /// <summary>
        /// Static, so a change to this value affects every instance and every later call to
        /// RunInCommandPrompt.
        /// </summary>
        private static TimeSpan CmdWaitTimeout
        {
            get;
            set;
        } = TimeSpan.FromSeconds( 120 );

        /// <summary>
        /// Fires on every piece of chunk of data from command prompt that writes to stderr
        /// </summary>
        private static void CmdPrompt_ErrorDataReceived( object sender, DataReceivedEventArgs e )
        {
            // e.Data is null when the stream closes; null and blank lines are skipped. Each
            // non-blank stderr line is logged as one error entry.
            if ( !string.IsNullOrWhiteSpace( e.Data ) )
            {
                Log.Error( e.Data );
            }
        }

        /// <summary>
        /// Fires on every piece of chunk of data from command prompt that writes to stdout
        /// </summary>        
        private static void CmdPrompt_OutputDataReceived( object sender, DataReceivedEventArgs e )
        {
            // Each non-blank stdout line is logged as one information entry; null and blank lines
            // are skipped.
            if ( !string.IsNullOrWhiteSpace( e.Data ) )
            {
                Log.Information( e.Data );
            }
        }

        /// <summary>
        /// Utility  function to determine if an app is running in the context of a given user
        /// </summary>
        public static List<Process> FindAllAppsRunningAsUser( string userName, string exeName )
        {
            List<Process> plist = new List<Process>();

            try
            {
                List<Process> processes = GetRunningApplicationProcesses( exeName );
                if ( processes != null && 0 < processes.Count )
                {
                    foreach ( var proc in processes )
                    {
                        try
                        {
                            string owner = GetProcessOwner( proc.Id );
                            // An empty owner, from a failed GetOwner call, never equals a
                            // non-empty userName, so that process is left out.
                            if ( string.Compare( owner, userName, StringComparison.OrdinalIgnoreCase ) == 0 )
                            {
                                plist.Add( proc );
                            }
                        }
                        catch(ManagementException e )
                        {
                            // Matched by message prefix. This case is skipped without logging,
                            // while every other ManagementException is logged and the loop goes on
                            // to the next process.
                            if ( e.Message.StartsWith("Not found"))
                            {
                                // No logging is expected as this is a normal code path for one or more instances of exeName Not being 
                                // associated with userName, e.g. another user is logged in via remote user
                                continue;
                            }
                            else
                            {
                                Log.Error( e, "ManagementException in FindAllAppsRunningAsUser" );
                            }
                        }
                        catch ( Exception exc )
                        {
                            Log.Error( exc, "Exception in FindAllAppsRunningAsUser while obtaining process info" );
                        }
                        finally
                        {
                            // Only the processes handed back stay open.
                            if ( !plist.Contains( proc ) )
                                proc.Dispose();
                        }
                    }
                    Log.Verbose( string.Format( "Found {0} process(es) of executable {1} running as user {2}", plist.Count, exeName, userName) );
                    return plist;
                }
            }
            catch ( Exception exc )
            {
                Log.Error( exc, "Exception in FindAllAppsRunningAsUser" );
            }
            return null;
        }

        /// <summary>
        /// Kills all processes started from the specified executable in the current user context
        /// </summary>
        /// <param name="exeName"></param>
        public static void KillAllProcessesOfExecutable( string exeName )
        {
            try
            {
                var processes = FindAllAppsRunningAsUser( Environment.UserDomainName + "\\" + Environment.UserName, exeName );
                if ( processes == null )
                {
                    return;
                }
                foreach ( var proc in processes )
                {
                    try
                    {
                        Log.Information( string.Format( "Shutting down process: {0} PID: {1}", proc.ProcessName, proc.Id) );
                        // A failure to kill one process is logged as a warning, and the loop
                        // continues with the remaining processes.
                        proc.Kill();
                    }
                    catch ( Exception inner )
                    {
                        Log.Warning( "Exception while shutting down " + exeName );
                        Log.Warning( "Exception message: " + inner.Message );
                    }
                }
            }
            catch ( Exception exc )
            {
                Log.Warning( "Exception in KillAllProcessesOfExecutable" );
                Log.Warning( "Exception message: " + exc.Message );
            }
        }

        /// <summary>
        /// Returns true when any process with the name (".exe" stripped) runs in the same Windows
        /// session as this process. Returns false for an empty name, when no such process exists,
        /// or on any exception, which is swallowed without logging.
        /// </summary>
        public static bool IsAppRunning( string appName )
        {
            bool ret = false;
            if ( string.IsNullOrEmpty( appName ) )
            {
                return ret;
            }

            try
            {
                if ( appName.ToLower().EndsWith( ".exe" ) )
                {
                    appName = appName.Substring( 0, appName.Length - 4 );
                }

                Process[] procArr = null;
                try
                {
                    procArr = Process.GetProcessesByName( appName );
                    if ( procArr != null && procArr.Length != 0 )
                    {
                        // A copy of the program running in another session, such as another user's
                        // remote desktop session, has a different SessionId and is not counted.
                        int session = Process.GetCurrentProcess().SessionId;

                        foreach ( Process proc in procArr )
                        {
                            if ( proc.SessionId == session )
                            {
                                return ret = true;
                            }
                        }
                    }
                }
                finally
                {
                    // Runs on the early return too, so every Process obtained by name is disposed
                    // whether or not it matched.
                    if ( procArr != null )
                    {
                        foreach ( Process proc in procArr )
                        {
                            proc.Dispose();
                        }
                    }
                    procArr = null;
                }
            }
            catch { }

            return ret;
        }

        /// <summary>
        /// Returns true when FindAllAppsRunningAsUser finds at least one matching process. Returns
        /// false when it returns null or an empty list, and logs either outcome at verbose level.
        /// </summary>
        public static bool IsAppRunningAsUser( string userName, string exeName )
        {
            List<Process> processList = FindAllAppsRunningAsUser( userName, exeName );

            if ( null != processList && 0 != processList.Count )
            {
                Log.Verbose( exeName + " is running as " + userName );
                return true;
            }

            Log.Verbose( exeName + " is not running as " + userName );
            return false;

        }
    }
}
