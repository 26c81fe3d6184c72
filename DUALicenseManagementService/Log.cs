/*
 * Static logging front end used across the service. Each level has a format overload that runs
 * string.Format and a plain overload, and all of them end in LogEvent. LogEvent sends the message
 * to the TraceSource in m_ts when one is set, and otherwise to the static Trace methods. The
 * exception overloads append the exception's full ToString, stack trace included, after a blank
 * line.
 */
using System.Diagnostics;
using System;

namespace DUALicenseManagementService
{
   public static class Log
   {
      /// <summary>
      /// While this is null, every call goes through the static Trace class.
      /// </summary>
      public static TraceSource m_ts = null;

      /// <summary>
      /// A call with only a message binds to Error(string) instead, so braces in a plain message
      /// are not parsed as format items.
      /// </summary>
      public static void Error(string format, params object[] args)
      {
         Error(string.Format(format, args));
      }

      public static void Error(string message)
      {
         LogEvent(TraceLevel.Error, message);
      }

      public static void Error(Exception e, string format, params object[] args)
      {
         Error(e, string.Format(format, args));
      }

      public static void Error(Exception e, string message)
      {
         string msg = string.Format("{0}\n\n{1}", message, e.ToString());

         LogEvent(TraceLevel.Error, msg);
      }

      public static void Info(string format, params object[] args)
      {
         Info(string.Format(format, args));
      }

      public static void Info(string message)
      {
         LogEvent(TraceLevel.Info, message);
      }

      public static void Verbose(string format, params object[] args)
      {
         Verbose(string.Format(format, args));
      }

      public static void Verbose(string message)
      {
         LogEvent(TraceLevel.Verbose, message);
      }

      public static void Warning(string format, params object[] args)
      {
         Warning(string.Format(format, args));
      }

      public static void Warning(string message)
      {
         LogEvent(TraceLevel.Warning, message);
      }

      /// <summary>
      /// Trace has no verbose method, so without a TraceSource, Verbose messages are written as
      /// information. Any TraceLevel other than the four handled, such as Off, writes nothing, and
      /// every TraceSource event uses id 0.
      /// </summary>
      public static void LogEvent(TraceLevel type, string message)
      {
         if(m_ts == null)
         {
            switch(type)
            {
               case TraceLevel.Error:
                  Trace.TraceError(message);
                  break;

               case TraceLevel.Info:
                  Trace.TraceInformation(message);
                  break;

               case TraceLevel.Verbose:
                  Trace.TraceInformation(message);
                  break;

               case TraceLevel.Warning:
                  Trace.TraceWarning(message);
                  break;
            }
         }
         else
         {
            switch(type)
            {
               case TraceLevel.Error:
                  m_ts.TraceEvent(TraceEventType.Error, 0, message);
                  break;

               case TraceLevel.Info:
                  m_ts.TraceEvent(TraceEventType.Information, 0, message);
                  break;

               case TraceLevel.Verbose:
                  m_ts.TraceEvent(TraceEventType.Verbose, 0, message);
                  break;

               case TraceLevel.Warning:
                  m_ts.TraceEvent(TraceEventType.Warning, 0, message);
                  break;
            }
         }
      }
   }
}
