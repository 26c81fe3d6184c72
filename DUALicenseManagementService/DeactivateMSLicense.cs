/*
 * Watches the service's ProgramData folder for .olf files and, when one changes, reads a SID from
 * it and runs a cleanup script for that SID. The activity's first timer run builds a
 * FileSystemWatcher and then pauses itself, so from then on watcher events drive the work rather
 * than the timer. Each Changed event reads and checks the file, then runs CScript.exe on reset.vbs
 * in the watched folder with the SID as its argument and waits for it to exit. StopActivity
 * detaches and disposes the watcher and clears the path.
 */
using System;
using Microsoft.Win32;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection.Emit;
using System.Text.RegularExpressions;



namespace DUALicenseManagementService
{
   public class DeactivateMSLicense : Activity
   {
      /// <summary>
      /// The first run comes 10 seconds after StartActivity unless a startup interval was given. No
      /// later timer runs follow, because PerformActivity pauses the activity.
      /// </summary>
      public override ulong IntervalMS { get { return 10000; } }

      string m_pathToMonitor = string.Empty;
      FileSystemWatcher m_fsWatcher = null;
      private bool disposed = false;

      public DeactivateMSLicense(ulong StartupInterval = 0ul, Activities parent = null)
         : base(StartupInterval, parent)
      {
         Name = "DeactivateMSLicense";
      }

      protected override void PerformActivity()
      {
         try
         {
            string fileFilter = "*.olf";

            string appdatapath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            m_pathToMonitor = System.IO.Path.Combine(appdatapath, "Contoso", "DUA");

            // A missing folder pauses the activity without creating a watcher, so nothing is
            // monitored until the activity is resumed.
            if (!Directory.Exists(m_pathToMonitor))
            {
               Log.Error("Working ‘ProgramData’ directory is empty. Installation of this service is corrupted and must be reinstalled");
               this.PauseActivity();
               return;
            }

            m_fsWatcher = new FileSystemWatcher(m_pathToMonitor, fileFilter);
            m_fsWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
            m_fsWatcher.EnableRaisingEvents = true;
            // Only Changed is handled; Created and Renamed events for .olf files are not
            // subscribed.
            m_fsWatcher.Changed += new FileSystemEventHandler(M_fsWatcher_Changed);

            Log.Info("Monitoring path '{0}' for license cleanup requests", m_pathToMonitor);
            // Pausing stops the timer and ProcessActivity does not re-arm it, so PerformActivity
            // runs once and no second watcher is created.
            this.PauseActivity();
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Exception in PerformActivity()");
         }
      }

      private void M_fsWatcher_Changed(object sender, FileSystemEventArgs e)
      {
         try
         {
            string newFile = e.FullPath;
            Log.Info("Found new .olf file: {0}. Processing", newFile);
            ProcessLicenseChange(newFile);
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Exception in M_fsWatcher_Created()");
         }
      }

      public override void StopActivity()
      {
         base.StopActivity();
         try
         {

            if (m_fsWatcher != null)
            {
               m_fsWatcher.Changed -= new FileSystemEventHandler(M_fsWatcher_Changed);
               m_fsWatcher.Dispose();
            }
            m_fsWatcher = null;
            m_pathToMonitor = string.Empty;
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Exception in StopActivity()");
         }
      }


      /// <summary>
      /// A read failure is written to the console rather than the log and yields an empty string,
      /// which ProcessLicenseChange reports as unreadable.
      /// </summary>
      private string ReadSidFile(string filePath)
      {
         string sid = string.Empty;
         try
         {
            // Read the sid file from local app data directory
            sid = File.ReadAllText(filePath);

            if (!string.IsNullOrEmpty(sid))
            {
               sid = sid.Trim();
            }
         }
         catch (Exception exception)
         {
            Console.WriteLine(exception.ToString());
         }

         return sid;
      }


      private void ProcessLicenseChange(string filepath)
      {
         if (string.IsNullOrEmpty(filepath))
         {
            Log.Error("ProcessLicenseChange called with invalid filename");
            return;
         }

         if (!File.Exists(filepath))
         {
            Log.Error("ProcessLicenseChange called for non-existent file");
            return;
         }

         var sid = ReadSidFile(filepath);
         if(string.IsNullOrEmpty(sid))
         {
            Log.Error("ProcessLicenseChange unable to read Sid from file");
            return;
         }

         // Accepts only text shaped like a Windows SID: S followed by two or more dash-separated
         // number groups. "S-1-5-21" passes, while "S-1" and anything with letters or spaces after
         // the prefix fail. This also limits the value appended to the script command line to
         // digits and dashes.
         if (!Regex.IsMatch(sid, @"^S-\d+(-\d+)+$"))
         {
            Log.Error("ProcessLicenseChange read an invalid Sid from file");
            return;
         }

         try
         {
            Log.Info("Launching license cleanup scripts");
            this.LaunchMSScripts("CScript.exe", m_pathToMonitor, "reset.vbs " + sid);
            Log.Info("License cleanup scripts complete");
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Exception in ProcessLicenseChaange()");
         }

      }

      /// <summary>
      /// Runs appName with scriptName joined to the watched folder as its argument, so "reset.vbs
      /// S-1-5-21" becomes "&lt;folder&gt;\reset.vbs S-1-5-21", and blocks until the process exits,
      /// logging its exit code. The process-wide current directory is switched to workingDir, which
      /// defaults to the watched folder, and is restored in finally. Failures are logged, not
      /// thrown.
      /// </summary>
      private void LaunchMSScripts(string appName, string path, string scriptName, string workingDir = "")
      {
         string currentWorkingDirectory = string.Empty;
         string arguments = string.Empty;

         try
         {
            if (string.IsNullOrEmpty(path) == false || string.IsNullOrEmpty(scriptName) == false)
            {
               arguments = Path.Combine(m_pathToMonitor, scriptName);
            }

            if (string.IsNullOrEmpty(workingDir))
               workingDir = m_pathToMonitor;

            currentWorkingDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(workingDir);

            ProcessStartInfo processInfo = new ProcessStartInfo()
            {
               Arguments = arguments,
               FileName = appName,
               UseShellExecute = false,
               Verb = "runas",
               WorkingDirectory = workingDir,
               WindowStyle = ProcessWindowStyle.Hidden,
               CreateNoWindow = false,
               LoadUserProfile = true
            };

            using (var process = Process.Start(processInfo))
            {
               process.WaitForExit();

               Log.Info("OLicenseCleanup script exited with code {0}", process.ExitCode);
            }

         }
         catch (Exception ex)
         {
            Log.Error(ex, "Exception in LaunchMSScripts()");
         }
         finally
         {
            if (!string.IsNullOrEmpty(currentWorkingDirectory))
               Directory.SetCurrentDirectory(currentWorkingDirectory);
         }
      }

      protected override void Dispose(bool disposing)
      {
         if (disposed)
            return;

         if (disposing)
         {
            m_fsWatcher?.Dispose();
         }

         base.Dispose(disposing);

         disposed = true;
      }
   }
}
