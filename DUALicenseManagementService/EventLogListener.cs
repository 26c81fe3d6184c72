using System.Diagnostics;
using System.Text;
using System;

namespace DUALicenseManagementService
{
   /// <summary>
   /// Writes trace output to the Application event log under the given source, capped at 20000
   /// characters.
   /// </summary>
   public class EventLogListener : TraceListener
   {
      string Source;
      EventLog log;

      public EventLogListener(string source)
      {
         Source = source;

         // connect to the machine, since it doesn't normally do that.
         log = new EventLog(
                  "Application",
                  Environment.MachineName,
                  source);
      }

      public override void TraceEvent(TraceEventCache eventCache,
                                      string source,
                                      TraceEventType eventType,
                                      int id,
                                      string format,
                                      params object[] args)
      {
         LogEvent(string.Format(format, args), eventType);
      }

      public override void TraceEvent(TraceEventCache    eventCache,
                                      string             source,
                                      TraceEventType     eventType,
                                      int                id,
                                      string             message)
      {
         LogEvent(message, eventType);
      }

      public override void Write(string message)
      {
         LogEvent(message, TraceEventType.Information);
      }

      public override void WriteLine(string message)
      {
         LogEvent(message, TraceEventType.Information);
      }

      private void LogEvent(string message, TraceEventType eventType)
      {
         StringBuilder msg = new StringBuilder();

         msg.AppendLine(message);

         // the string is really big, and gets rendered in a window that is
         // 10 px high by default, so it's hard to find the
         // stack trace without scrolling.  Crop it.

         if (msg.Length > 20000)
         {
            msg.Length = 20000;
         }

         EventLogEntryType type = EventLogEntryType.Information;

         // Only Error, Warning and Information share names with EventLogEntryType. Other names
         // fail to parse, and their entries are written as Information.
         if (!Enum.TryParse(eventType.ToString(), out type))
            type = EventLogEntryType.Information;

         // Every entry is written with event id 0.
         log.WriteEntry(msg.ToString(),
                        type,
                        0);
      }
   }
}
