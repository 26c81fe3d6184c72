/*
 * Base for a timer-driven background task. The one-shot timer fires ProcessActivity, which calls
 * the subclass's PerformActivity and re-arms the timer with IntervalMS only while the activity is
 * active and not paused. StartActivity arms the first run, using FirstTimeStartupInterval when it
 * is set. PauseActivity and StopActivity stop the timer, and ResumeActivity or WakeActivity
 * schedule a run one second later. A subclass that calls PauseActivity inside PerformActivity
 * therefore runs once and stays idle until it is resumed.
 */
using System;
using System.Threading;
using System.Timers;

namespace DUALicenseManagementService
{
   public abstract class Activity : IDisposable
   {
      public CancellationToken CancelToken { get; set; }

      public Activities Parent { get; private set; }

      public String Name { get; set; }


      private System.Timers.Timer activityTimer = null;
      private bool disposed = false;

      public ulong FirstTimeStartupInterval { get; set; }
      public virtual ulong IntervalMS { get { return uint.MaxValue; } set{ } }
      public bool Active { get; private set; }
      public bool IsPaused { get; private set; }
      public bool IsBusy { get; protected set; }
      public virtual bool CanPause { get { return true; } }

      public Activity(ulong StartupInterval = 0ul, Activities parent = null)
      {
         Parent = parent;
         Name = "Generic Activity";
         Active = false;

         activityTimer = new System.Timers.Timer();
         activityTimer.Elapsed += ActivityTimer_Elapsed;
         activityTimer.AutoReset = false; //allow us to configure next run after completing

         FirstTimeStartupInterval = StartupInterval;
      }

      public void ActivityTimer_Elapsed(object sender, ElapsedEventArgs e)
      {
         ProcessActivity();
      }

      /// <summary>
      /// An exception from PerformActivity is logged, not rethrown, and the finally block still
      /// reschedules the timer, so a failing activity retries every IntervalMS.
      /// </summary>
      public void ProcessActivity()
      {
         try
         {
            activityTimer.Stop();
            if (!Active || IsPaused)
               return;

            IsBusy = true;
            PerformActivity();
         }
         catch (Exception ex)
         {
            Log.Error(ex, "Exception in Activity.ProcessActivity()");
         }
         finally
         {
            // This is checked again after the work, so an activity that paused or stopped itself
            // during PerformActivity is not re-armed.
            if (Active && !IsPaused)
            {
               activityTimer.Interval = IntervalMS;
               activityTimer.Start();
            }

            IsBusy = false;
         }
      }

      protected virtual void PerformActivity()
      {
      }

      public virtual void StartActivity()
      {
         if (IntervalMS <= 0)
            IntervalMS = 60000;

         // used for long init phases
         if ( FirstTimeStartupInterval > 0)
            activityTimer.Interval = FirstTimeStartupInterval;
         else
            activityTimer.Interval = IntervalMS;

         activityTimer.Start();
         Active = true;
      }

      public virtual void StopActivity()
      {
         activityTimer.Stop();
         Active = false;
      }

      public virtual void PauseActivity()
      {
         if (CanPause)
         {
            IsPaused = true;
            activityTimer.Stop();
         }
      }

      public virtual void ResumeActivity()
      {
         if (IsPaused)
         {
            IsPaused = false;
            // A resumed activity runs one second later instead of waiting a full interval.
            activityTimer.Interval = 1000;
            activityTimer.Start();
         }
      }

      /// <summary>
      /// Brings the next run forward to one second from now. A paused activity is resumed instead,
      /// and a busy one is left alone because its finally block reschedules it.
      /// </summary>
      public virtual void WakeActivity()
      {
         if (IsPaused)
            ResumeActivity();
         else if (!IsBusy)
         {
            activityTimer.Stop();
            activityTimer.Interval = 1000;
            activityTimer.Start();
         }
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
            if (activityTimer != null)
            {
               if (activityTimer.Enabled) 
                  activityTimer.Stop();

               activityTimer.Elapsed -= ActivityTimer_Elapsed;
               activityTimer.Dispose();
            }
         }
         disposed = true;
      }
   }
}
