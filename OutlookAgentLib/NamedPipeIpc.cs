using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;

namespace OutlookAgentLib
{
    // Used to communicate between the client-side DesktopAgent and the service-side DesktopUpdateAgent
    public class NamedPipeIpc
    {
        private const string DuaServicePipeName = "DUA_service";
        private const int BufferSize = 4096;
        private const int MaxNumberOfServerInstances = 1;

        public static TimeSpan ClientPipeTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Serves one request per connection until cancelled; each loop pass builds a fresh
        /// single-instance pipe, so clients are handled one at a time.
        /// </summary>
        public static void RunServer(Func<IpcOperationRequest, OperationResult> handleRequest, CancellationToken cancelToken)
        {
            // Allow the client to connect to this pipe
            var security = new System.IO.Pipes.PipeSecurity();
            var networkSid = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
            var localSid = new SecurityIdentifier(WellKnownSidType.LocalSid, null);

            // Disallow connections from the network
            security.AddAccessRule(new PipeAccessRule(networkSid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Deny));
            // Allow connections from local users
            security.AddAccessRule(new PipeAccessRule(localSid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            // Mono's pipes are Unix sockets in the temp folder, with no message mode (the protocol is
            // lines anyway) and no PipeSecurity. Their listening socket closes with the last pipe
            // instance and resets a client that connected meanwhile, so there the next instance is
            // made as soon as a client is connected.
            var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            Func<NamedPipeServerStream> newPipe = () => new NamedPipeServerStream(DuaServicePipeName, PipeDirection.InOut, onWindows ? MaxNumberOfServerInstances : 2, onWindows ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous, BufferSize, BufferSize, onWindows ? security : null);
            NamedPipeServerStream next = null;

            while (!cancelToken.IsCancellationRequested)
            {
                using (var pipe = next ?? newPipe())
                {
                    // Cancelling while waiting makes this call throw, which ends the loop through
                    // the exception instead of the while test.
                    pipe.WaitForConnectionAsync(cancelToken).Wait(cancelToken);
                    next = onWindows ? null : newPipe();

                    try
                    {
                        using (var reader = new StreamReader(pipe))
                        using (var writer = new StreamWriter(pipe))
                        {
                            // The protocol is one JSON object per line in each direction, so the
                            // payload must not contain a raw newline.
                            var request = JsonConvert.DeserializeObject<IpcOperationRequest>(reader.ReadLine());
                            var response = handleRequest(request);
                            var jsonResponse = JsonConvert.SerializeObject(response);
                            writer.WriteLine(jsonResponse);
                            writer.Flush();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A client that sends no line or a malformed one, or a failing handler,
                        // ends only this connection; the next client is still served.
                        Log.Error(ex, "Exception serving a pipe client");
                    }
                }
            }
        }

        /// <summary>
        /// Every failure, including a connect timeout after ClientPipeTimeout, is returned as a
        /// failed OperationResult instead of thrown.
        /// </summary>
        public static OperationResult RunInServiceContext(IpcOperationRequest request)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(DuaServicePipeName))
                {
                    pipe.Connect((int)ClientPipeTimeout.TotalMilliseconds);
                    using (var reader = new StreamReader(pipe))
                    using (var writer = new StreamWriter(pipe))
                    {
                        var jsonRequest = JsonConvert.SerializeObject(request);
                        writer.WriteLine(jsonRequest);
                        writer.Flush();
                        return JsonConvert.DeserializeObject<OperationResult>(reader.ReadLine());
                    }
                }
            }
            catch (Exception ex)
            {
                return OperationResult.Failure(ex);
            }
        }
    }
}
