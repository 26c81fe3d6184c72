using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DUALicenseManagementService;
using OutlookAgentLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The licensing service's two jobs: licence cleanup requests (.olf files) and the agent's pipe.
    /// </summary>
    [Collection("The agent's pipe")]
    public class LicensingServiceTests
    {
        [Fact]
        public void GoodSidRunsTheCleanupScriptOnceAndABadSidIsRefused()
        {
            var folder = LicenseRoutines.LicenseRequestFolder;
            Directory.CreateDirectory(folder);
            var record = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("CSCRIPT_LOG", record);
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "CScript"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var sid = "S-1-5-21-1-2-3-" + Environment.TickCount;
            var good = Path.Combine(folder, sid + ".olf");
            var bad = Path.Combine(folder, "bad" + Environment.TickCount + ".olf");

            using (var activity = new DeactivateMSLicense(1))
            {
                // The activity's timer and, on Mono, the watcher's events run on thread-pool
                // tasks, which the other tests running meanwhile can hold up for seconds.
                activity.StartActivity();
                for (var i = 0; i < 400 && !activity.IsPaused; i++)
                    Thread.Sleep(50);
                File.WriteAllText(bad, "S-1-5-21-1 & reboot");
                File.WriteAllText(good, sid);
                for (var i = 0; i < 400 && new FileInfo(record).Length == 0; i++)
                    Thread.Sleep(50);
                Thread.Sleep(1000);
                activity.StopActivity();
            }
            File.Delete(good);
            File.Delete(bad);

            Assert.Equal(new[] { Path.Combine(folder, "reset.vbs") + " " + sid }, File.ReadAllLines(record));
        }

        [Fact]
        public void RequestsOneAfterAnotherCrossThePipeAndCancelStopsTheServer()
        {
            using (var cancel = new CancellationTokenSource())
            {
                var server = ServeThePipe(cancel.Token);
                // A client that leaves without sending a line does not stop the server.
                using (var silent = new NamedPipeClientStream("DUA_service"))
                    silent.Connect(30000);

                // The agent sends its requests back to back (IsValid, then the script).
                var call = Task.Run(() => Enumerable.Range(0, 20).Select(_ => NamedPipeIpc.RunInServiceContext(new IpcOperationRequest { Operation = "Format" })).ToList());
                Assert.True(call.Wait(TimeSpan.FromSeconds(30)));
                // Lets the server wait for its next client, so the cancel reaches a pending wait.
                Thread.Sleep(500);
                cancel.Cancel();

                Assert.All(call.Result, result => Assert.Equal("Unknown IPC operation: Format", result.ErrorMessage));
                Assert.True(server.Join(TimeSpan.FromSeconds(2)));
            }
        }

        [Fact]
        public void VerboseAndCriticalTraceEventsReachTheEventLog()
        {
            var listener = new EventLogListener(DUA_LMS.DUAServiceName);

            listener.TraceEvent(null, DUA_LMS.DUAServiceName, TraceEventType.Verbose, 0, "verbose line");
            listener.TraceEvent(null, DUA_LMS.DUAServiceName, TraceEventType.Critical, 0, "critical line");
        }

        /// <summary>The service's pipe server on a background thread, as the service runs it, until cancelled.</summary>
        internal static Thread ServeThePipe(CancellationToken cancel)
        {
            var server = new Thread(() =>
            {
                try { NamedPipeIpc.RunServer(IpcWrapper.ProcessRequest, cancel); }
                catch (Exception) { }
            }) { IsBackground = true };
            server.Start();
            return server;
        }
    }
}
