/*
 * Holds the service's activities as a list and drives them as a group. The constructor adds the
 * two activities. StartActivities hands each one the shared cancellation token and starts its
 * timer, and StopActivities cancels that token before stopping each activity. Pause, resume and
 * the wait for pausing act only on activities whose CanPause or IsPaused allows it. Dispose
 * releases every activity and then the token source, so StopActivities should run first while the
 * activities are still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;


namespace DUALicenseManagementService
{
   public class Activities : List<Activity>, IDisposable
   {
      bool disposed = false;

      /// <summary>
      /// One token source is shared by every activity. It is cancelled once in StopActivities and
      /// never replaced.
      /// </summary>
      CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

      public Activities()
      {
         Log.Info("Adding license activity");
         Add(new DeactivateMSLicense());
         Add(new PipeListeningActivity());
         Log.Info("Added license activity");
      }

      public void StartActivities()
      {
         try
         {
            var sb = new StringBuilder("Starting LMS Activities");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("----- ACTIVITIES -----");
            foreach (var act in this)
            {
               act.CancelToken = cancelTokenSource.Token;
               try
               {
                  act.StartActivity();
                  sb.AppendLine(string.Format("{0}", act.Name));
               }
               catch (Exception ex)
               {
                  // One activity that fails to start does not keep the later ones from starting.
                  Log.Error(ex, "Exception starting activity '{0}'", act.Name);
               }
            }
            Log.Info(sb.ToString());
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Exception in StartActivities()");
         }
      }

      public void StopActivities()
      {
         var sb = new StringBuilder();
         // The token is cancelled before any StopActivity call, so work that watches it, such as
         // the pipe listener, has already been told to end when its activity waits for it.
         cancelTokenSource.Cancel();
        
         foreach (var act in this.ToList())
         {
            act.StopActivity();
            sb.AppendLine(string.Format("Stopped '{0}' activity.", act.Name));
         }
         Log.Info(sb.ToString());
      }

      public void PauseActivities()
      {
         foreach (var act in this.Where(x => x.CanPause))
         {
            act.PauseActivity();
         }
      }

      public void ResumeActivities()
      {
         foreach (var act in this.Where(x => x.IsPaused))
         {
            act.ResumeActivity();
         }
      }

      /// <summary>
      /// Polls until no pausable activity is busy or the timeout passes, and returns whether that
      /// holds at the end. With no timeout it can wait indefinitely. For example, a 5 s timeout
      /// with the default 1 s poll gives about five checks.
      /// </summary>
      public bool WaitForActivitiesToPause(TimeSpan? pollInterval = null, TimeSpan? timeout = null)
      {
         var TimeoutExpiry = timeout.HasValue ? (DateTime.UtcNow + timeout) : DateTime.MaxValue;

         while (this.Any(x => x.CanPause && x.IsBusy) && (DateTime.UtcNow < TimeoutExpiry))
         {
            Thread.Sleep(pollInterval ?? TimeSpan.FromSeconds(1));
         }

         return this.All(x => !x.CanPause || !x.IsBusy);
      }

      public void Dispose()
      {
         Dispose(true);
      }

      protected virtual void Dispose(bool disposing)
      {
         if (disposed)
            return;

         if (disposing)
         {
            foreach (var act in this)
            {
               act.Dispose();
            }

            cancelTokenSource?.Dispose();
         }
         disposed = true;
      }
   }
}
