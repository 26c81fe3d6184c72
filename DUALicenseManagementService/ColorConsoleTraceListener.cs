/*
 * Console trace listener that writes each trace event as its event type followed by the message,
 * in a color picked by event type, and then restores the console color it found. Both TraceEvent
 * overloads funnel into LogEvent, and the format overload runs String.Format first.
 */
using System.Diagnostics;
using System;

namespace DUALicenseManagementService
{
   public class ColorConsoleTraceListener  : ConsoleTraceListener
   {
        public override void TraceEvent( TraceEventCache   eventCache
                                      , string             source
                                      , TraceEventType     eventType
                                      , int                id
                                      , string             format
                                      , params object[]    args )
        {
            // A format whose braces do not match args makes String.Format throw before anything is
            // written.
            LogEvent(eventCache, source, eventType, id, String.Format(format, args));
        }

        public override void TraceEvent(TraceEventCache eventCache,
                                        string          source,
                                        TraceEventType  eventType,
                                        int             id,
                                        string          message)
        {
            LogEvent(eventCache, source, eventType, id, message);
        }

      public void LogEvent(TraceEventCache eventCache,
                                        string source,
                                        TraceEventType eventType,
                                        int id,
                                        string message)
      {
         // The color is saved so that the color set for this one line does not carry over into
         // later console output.
         var fgColor = Console.ForegroundColor; 

         Console.ForegroundColor = GetEventColor(eventType, fgColor);
         Console.WriteLine("{0}: {1}", eventType.ToString(), message);

         Console.ForegroundColor = fgColor;
      }

      /// <summary>
      /// Verbose and any type not listed, such as Resume or Transfer, are shown in White, while
      /// Start and Stop share DarkCyan.
      /// </summary>
      private ConsoleColor GetEventColor(TraceEventType eventType, ConsoleColor defaultColor)
      {
         switch (eventType)
         {
            case TraceEventType.Verbose:
               return ConsoleColor.White;

            case TraceEventType.Information:
               return ConsoleColor.Gray;

            case TraceEventType.Warning:
               return ConsoleColor.Yellow;

            case TraceEventType.Error:
               return ConsoleColor.Red;

            case TraceEventType.Critical:
               return ConsoleColor.Magenta;

            case TraceEventType.Start:
            case TraceEventType.Stop:
               return ConsoleColor.DarkCyan;

            default:
               return ConsoleColor.White;
         }
      }
   }
}
