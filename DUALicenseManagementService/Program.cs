/*
 * Hosts the license management service: Trace output goes to an event log listener, then the
 * service runs in the console when started interactively, or under the Service Control Manager
 * otherwise.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace DUALicenseManagementService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            TraceListener eventLogListener = new EventLogListener(DUA_LMS.DUAServiceName);
            Trace.Listeners.Add(eventLogListener);

            // Either run mode returns before the service is disposed.
            using (DUA_LMS service = new DUA_LMS())
            {
                if (Environment.UserInteractive)
                {
                    service.RunAsConsole(args);
                }
                else
                {

                    ServiceBase[] servicesToRun = new DUA_LMS[] { service };
                    ServiceBase.Run(servicesToRun);
                }
            }

        }
    }
}
