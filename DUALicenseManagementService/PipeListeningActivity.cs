/*
 * Runs the named pipe server on its own thread. The first timer run starts the thread and pauses
 * the activity, so the timer stays idle while the server runs. If the server fails, the thread
 * resumes the activity, and the next run one second later starts a fresh thread. Stopping waits up
 * to ThreadWaitOnStop for that thread.
 */
using System;
using System.Threading;
using OutlookAgentLib;

namespace DUALicenseManagementService
{
   public class PipeListeningActivity : Activity
   {
      public override ulong IntervalMS { get { return 1000; } }

      public TimeSpan ThreadWaitOnStop { get; set; } = TimeSpan.FromSeconds(60);

      private Thread ListeningThread { get; set; }

      public PipeListeningActivity(ulong StartupInterval = 0ul, Activities parent = null) : base(StartupInterval, parent) {
         Name = "PipeListeningActivity";
      }

      protected override void PerformActivity()
      {
         try
         {
            ListeningThread = new Thread(Listening);
            ListeningThread.Start();
            PauseActivity();

            Log.Info("PipeListeningActivity started");
         }
         catch(Exception ex)
         {
            Log.Error(ex, "Exception in PerformActivity");
         }
      }

      private void Listening()
      {
         try
         {
            // Blocks until the server returns. The token is the one Activities shares and cancels
            // before stopping, and OperationCanceledException is treated as shutdown.
            NamedPipeIpc.RunServer(r => IpcWrapper.ProcessRequest(r), CancelToken);
         }
         catch (OperationCanceledException) { } //Shutting down
         catch (Exception ex)
         {
            Log.Error(ex, "Exception in Listening");
            ResumeActivity();
         }
      }

      public override void StopActivity()
      {
         base.StopActivity();
         try
         {
            Log.Info("Stopping PipeListeningActivity");
            ListeningThread.Join(ThreadWaitOnStop);
            Log.Info("PipeListeningActivity stopped");
         }
         catch(Exception ex)
         {
            Log.Error(ex, "Exception in StopActivity");
         }
      }
   }
}
