/*
 * Carries privileged operations over a named pipe. On the client, each IpcWrapper member packs its
 * operation name and arguments into an IpcOperationRequest and hands it to
 * NamedPipeIpc.RunInServiceContext. On the service, ProcessRequest receives the request and
 * dispatches on the same name. Both ends key on nameof of the client members, so a renamed member
 * still matches its case label. Args are positional: the order the client builds them in is the
 * order ProcessRequest indexes them.
 */
using OutlookAgentLib.PSHelpers;
using System;

namespace OutlookAgentLib
{
    /// <summary>
    /// One request to the service over the named pipe: the IIpcWrapper member to run and its
    /// arguments.
    /// </summary>
    public class IpcOperationRequest
    {
        /// <summary>
        /// Matched in ProcessRequest against nameof of the IpcWrapper members.
        /// </summary>
        public string Operation { get; set; }
        public string[] Args { get; set; }
        /// <summary>
        /// Only RunPreOrPostPowerShellScript fills this and ProgramArgs; other requests leave both
        /// at their defaults.
        /// </summary>
        public PowerShellPreOrPost ExecutionOrder { get; set; }
        public ProgramArguments ProgramArgs { get; set; }
    }

    /// <summary>
    /// Client side: each member sends its request to the licensing service, which runs it with
    /// its own rights. Server side: ProcessRequest runs a request the service received.
    /// </summary>
    public class IpcWrapper : IIpcWrapper
    {
        public OperationResult IsValid()
        {
            var result = NamedPipeIpc.RunInServiceContext(new IpcOperationRequest { Operation = nameof(IsValid) });
            // Any outcome other than success is reported as the service not running, so the
            // transport's own error text is dropped.
            if (result.Result != OperationOutcome.Success)
                return OperationResult.Failure(ODBConfigurationErrors.ErrorServiceIsNotRunning);

            return result;
        }

        public OperationResult MoveFileAfterReboot(string existingFileName, string newFileName)
        {
            return NamedPipeIpc.RunInServiceContext(new IpcOperationRequest { Operation = nameof(MoveFileAfterReboot), Args = new[] { existingFileName, newFileName } });
        }

        public OperationResult SetDisableCustomRootValue(string tenantId, string userSID)
        {
            return NamedPipeIpc.RunInServiceContext(new IpcOperationRequest { Operation = nameof(SetDisableCustomRootValue), Args = new[] { tenantId, userSID } });
        }

        public OperationResult DeleteDisableCustomRootValue(string tenantId, string userSID)
        {
            return NamedPipeIpc.RunInServiceContext(new IpcOperationRequest { Operation = nameof(DeleteDisableCustomRootValue), Args = new[] { tenantId, userSID } });
        }

        public OperationResult RunPreOrPostPowerShellScript(PowerShellPreOrPost executionOrder, ProgramArguments pa)
        {
            return NamedPipeIpc.RunInServiceContext(new IpcOperationRequest { Operation = nameof(RunPreOrPostPowerShellScript), ExecutionOrder = executionOrder, ProgramArgs = pa });
        }

        /// <summary>
        /// Runs one request in the service; an unknown operation or an exception gives a failure.
        /// </summary>
        public static OperationResult ProcessRequest(IpcOperationRequest request)
        {
            // A short Args array or a handler that throws lands in the catch, so the caller gets a
            // failure result instead of an exception.
            try
            {
                Log.Information("IPC request: {0}", request.Operation);
                switch (request.Operation)
                {
                    // A request that reaches this dispatcher already shows the service answers, so
                    // nothing else runs.
                    case nameof(IsValid):
                        return OperationResult.Success();
                    case nameof(MoveFileAfterReboot):
                        return RebootInventory.MoveFileAfterReboot(request.Args[0], request.Args[1]);
                    case nameof(SetDisableCustomRootValue):
                        return new ODBRegistry().SetDisableCustomRootValue(request.Args[0], request.Args[1]);
                    case nameof(DeleteDisableCustomRootValue):
                        return new ODBRegistry().DeleteDisableCustomRootValue(request.Args[0], request.Args[1]);
                    case nameof(RunPreOrPostPowerShellScript):
                        return (OperationResult)new ScriptRoutines().RunPreOrPostPowerShellScript(request.ExecutionOrder, request.ProgramArgs);
                    default:
                        // The message carries the unrecognised name for diagnosis.
                        return OperationResult.Failure("Unknown IPC operation: " + request.Operation);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in IpcWrapper.ProcessRequest()");
                return OperationResult.Failure(ex);
            }
        }
    }
}
