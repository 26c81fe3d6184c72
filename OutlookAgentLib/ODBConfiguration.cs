using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace OutlookAgentLib
{
    public class ODBConfiguration : IODBConfiguration
    {
        /// <summary>
        /// Backing fields for the collaborator properties below; each stays null until its property
        /// is first read or a caller assigns a replacement.
        /// </summary>
        private IODBRegistry _oneDriveRegistry;
        private IDirectoryProxy _directoryProxy;
        private IIpcWrapper _ipcWrapper;
        private IProcessRoutines _procRoutines;
        private IDuaAppRegistry _duaAppRegistry;
        private IEnvironmentProxy _environmentProxy;
                
        /// <summary>
        /// Used only when a reboot is needed, to schedule autostart and to save and then remove the
        /// OneDrive autostart value.
        /// </summary>
        public IRebootInventory RebootInv { get; set; } = new RebootInventory();

        /// <summary>
        /// Each property of this shape builds its default implementation on first get and keeps it;
        /// the setter lets another implementation be injected, and setting null makes the next get
        /// build a fresh default.
        /// </summary>
        public IODBRegistry OneDriveRegistry
        {
            get
            {
                if (_oneDriveRegistry == null)
                {
                    _oneDriveRegistry = new ODBRegistry();
                }
                return _oneDriveRegistry;
            }
            set => _oneDriveRegistry = value;
        }

        public IDirectoryProxy DirectoryProxy 
        { 
            get
            {
                if (_directoryProxy == null)
                {
                    _directoryProxy = new DirectoryProxy();
                }
                return _directoryProxy;
            }
            set => _directoryProxy = value;
        }

        public IIpcWrapper IpcWrapper
        {
            get
            {
                if (_ipcWrapper == null)
                {
                    _ipcWrapper = new IpcWrapper();
                }
                return _ipcWrapper;
            }
            set => _ipcWrapper = value;
        }

        public IProcessRoutines ProcRoutines
        {
            get
            {
                if (_procRoutines == null)
                {
                    _procRoutines = new ProcessRoutines();
                }
                return _procRoutines;
            }
            set => _procRoutines = value;
        }

        public IDuaAppRegistry DuaAppReg
        {
            get
            {
                if (_duaAppRegistry == null)
                {
                    _duaAppRegistry = new DuaAppRegistry();
                }
                return _duaAppRegistry;
            }
            set => _duaAppRegistry = value;
        }

        public IEnvironmentProxy EnvironmentProxy
        {
            get
            {
                if (_environmentProxy == null)
                {
                    _environmentProxy = new EnvironmentProxy();
                }
                return _environmentProxy;
            }
            set => _environmentProxy = value;
        }

        /// <summary>
        /// Builds its own ODBRegistry instead of using OneDriveRegistry, so an injected registry
        /// has no effect here; any exception is logged and reported as false.
        /// </summary>
        public bool IsODBInstalledAndConfigured()
        {
            bool odbInstalled = false;

            try
            {
                var reg = new ODBRegistry();
                odbInstalled = reg.IsODBConfigured();
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception in IsODBInstalledAndConfigured");
            }

            return odbInstalled;
        }

        /// <summary>
        /// True when ODBRegistry finds a non-blank user folder for the cid; exceptions are not
        /// caught here and reach the caller.
        /// </summary>
        public bool IsODBConfiguredForThisCID(string cid)
        {
            var odbRegistry = new ODBRegistry();
            var userFolder = odbRegistry.FindUserFolderByCid(cid);
            var userFolderFound = !string.IsNullOrWhiteSpace(userFolder);
            if (!userFolderFound)
            {
                Log.Verbose($"Could not find OneDrive registry key for {cid}. Please make sure you are signed in with proper account.");
            }
            return userFolderFound;
        }

        public OperationResult ReconfigureODBForNewUser(ProgramArguments programArgs, CancellationToken cancellationToken)
        {
            try
            {
                // A blank executable path ends the method with Success rather than Failure, and
                // the finally block still runs.
                var execPath = OneDriveRegistry.GetOneDriveExecutablePath();
                if (string.IsNullOrWhiteSpace(execPath))
                {
                    Log.Error("\"Microsoft OneDrive for Business\" is not installed. Nothing to configure.");
                    return OperationResult.Success();
                }
                // The source account key is searched by UserEmail with the previous address, then
                // by UserEmail with the previous user name, then by cid with the source object id;
                // the first non-blank key wins and a blank result after all three fails.
                var accountKeyName = OneDriveRegistry.FindOneDriveBusinessAccount("UserEmail", programArgs.PreviousAddress);
                Log.Information($"ReconfigureODBForNewUser OneDrive account registry search result: '{programArgs.PreviousAddress}', '{accountKeyName}'");

                if (string.IsNullOrWhiteSpace(accountKeyName))
                {
                    accountKeyName = OneDriveRegistry.FindOneDriveBusinessAccount("UserEmail", programArgs.PreviousUserName);
                    Log.Information($"ReconfigureODBForNewUser OneDrive account registry search result: '{programArgs.PreviousUserName}', '{accountKeyName}'");
                }

                if (string.IsNullOrWhiteSpace(accountKeyName))
                {
                    accountKeyName = OneDriveRegistry.FindOneDriveBusinessAccount("cid", programArgs.SourceUserObjectId);
                    Log.Information($"ReconfigureODBForNewUser OneDrive account registry search result: '{programArgs.SourceUserObjectId}', '{accountKeyName}'");
                }

                if (string.IsNullOrWhiteSpace(accountKeyName))
                {
                    return OperationResult.Failure(ODBConfigurationErrors.ErrorRegistryAccountNotFound);
                }

                // When the account key has no user folder value, the OneDrive environment variable
                // is tried, then OneDriveCommercial; both can be null.
                var userFolder = OneDriveRegistry.GetUserFolderValue(accountKeyName);
                if (string.IsNullOrEmpty(userFolder))
                {
                    userFolder = EnvironmentProxy.GetEnvironmentVariable("OneDrive") ?? EnvironmentProxy.GetEnvironmentVariable("OneDriveCommercial");
                }

                // The existence check is skipped on the RebootAutostart run, because by then a
                // scheduled move may already have renamed the folder.
                if (!programArgs.RebootAutostart && !DirectoryProxy.Exists(userFolder))
                {
                    return OperationResult.Failure(ODBConfigurationErrors.ErrorDirectoryNotFound);
                }

                // PreserveExisting takes priority over UnlinkSourceOneDrive; with neither set, the
                // account stays linked and only the launch below runs.
                if (programArgs.OneDriveLocalFolderLocation == OneDriveLocalFolderLocation.PreserveExisting)
                {
                    Log.Information("The 'PreserveExisting' option is set, retaining OneDrive folder location.");
                    var result = RetainOneDriveFolder(programArgs, accountKeyName, userFolder, cancellationToken);
                    if (result.Result == OperationOutcome.Failure)
                    {
                        return result;
                    }
                }
                else if (programArgs.UnlinkSourceOneDrive)
                {
                    Log.Information("The UnlinkSourceOneDrive flag is set, unlinking source OneDrive account.");
                    // A failed unlink is rolled back with UndoUnlinkAccount but does not stop the
                    // method, which still launches the client and returns Success.
                    if (!OneDriveRegistry.UnlinkAccount(accountKeyName, userFolder))
                    {
                        Log.Warning("Failed to unlink source OneDrive account.");
                        OneDriveRegistry.UndoUnlinkAccount();
                    }
                }

                var workDir = System.IO.Path.GetDirectoryName(execPath);
                var openArgs = $"/c start odopen://launch?userEmail={Uri.EscapeDataString(programArgs.Address ?? "")}";

                ProcRoutines.RunInCommandPrompt(openArgs, workDir);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in ReconfigureODBForNewUser");
                return OperationResult.Failure(ex);
            }
            finally
            {
                // ClearBackupFiles runs on every exit path, including the early returns and the
                // exception path.
                OneDriveRegistry.ClearBackupFiles();
            }

            return OperationResult.Success();
        }

        /// <summary>
        /// Needs a valid IPC channel first, then unlinks the account; every failure after the
        /// unlink calls UndoUnlinkAccount before returning, while success leaves it unlinked and
        /// sets the DisableCustomRoot policy for the target tenant.
        /// </summary>
        private OperationResult RetainOneDriveFolder(ProgramArguments programArgs, string accountKeyName, string userFolderPath, CancellationToken cancellationToken)
        {
            var ipcResult = IpcWrapper.IsValid();
            if (ipcResult.Result == OperationOutcome.Failure)
            {
                Log.Warning($"Cannot retain OneDrive folder. Check if 'OnDemand Desktop Update Agent Licensing' service is running.");
                return ipcResult;
            }

            if (!OneDriveRegistry.UnlinkAccount(accountKeyName, userFolderPath))
            {
                OneDriveRegistry.UndoUnlinkAccount();
                Log.Warning($"Failed to unlink source OneDrive account.");
                return OperationResult.Failure(ODBConfigurationErrors.ErrorUnlinkingAccount);
            }

            // Post-reboot run: the NewDirectory value stored by MoveAfterReboot tells whether the
            // scheduled move took place, and no rename is tried here.
            if(programArgs.RebootAutostart)
            {
                var newDirectory = DuaAppReg.GetStringValue("NewDirectory");
                if (DirectoryProxy.Exists(newDirectory))
                {
                    DisableUserFolderChoice(programArgs.TargetTenantId);
                    return OperationResult.Success();
                }

                Log.Error($"Directory was not renamed during reboot as expected.");
                OneDriveRegistry.UndoUnlinkAccount();
                return OperationResult.Failure(ODBConfigurationErrors.ErrorNotRenamed);
            }
            // Following the helper's summary, C:\Users\SomeUser\OneDrive - Contoso becomes
            // C:\Users\SomeUser\OneDrive - FabrikamLtd, or a name with a (N) suffix if that folder
            // exists.
            var newUserFolderPath = MakeTargetTenantFolderName(userFolderPath, programArgs.TargetTenantName);

            // Current paths are captured before the rename so SetKnownFolder can map those
            // starting with the old folder onto the new one.
            var desktopPath = GetKnownFolder(new Guid(KnownFolderGuidDesktop));
            var docsPath    = GetKnownFolder(new Guid(KnownFolderGuidDocuments));
            var picsPath    = GetKnownFolder(new Guid(KnownFolderGuidsPictures));

            var result = RenameOneDriveFolder(userFolderPath, newUserFolderPath, cancellationToken);
            if (result.Result == OperationOutcome.Failure)
            {
                // When the move was scheduled for reboot, autostart state is saved and the known
                // folders are pointed now at the path the folder will have after reboot; the
                // unlink is undone in this case too.
                if (result.ErrorMessage == ODBConfigurationErrors.ErrorRebootRequired)
                {
                    PrepareToReboot(programArgs.PreviousAddress);
                    SetKnownFolder(new Guid(KnownFolderGuidDesktop), desktopPath, userFolderPath, newUserFolderPath);
                    SetKnownFolder(new Guid(KnownFolderGuidDocuments), docsPath, userFolderPath, newUserFolderPath);
                    SetKnownFolder(new Guid(KnownFolderGuidsPictures), picsPath, userFolderPath, newUserFolderPath);
                }

                OneDriveRegistry.UndoUnlinkAccount();
                return result;
            }

            // Only known folders whose current path starts with the old OneDrive folder are
            // redirected; others keep their paths.
            SetKnownFolder(new Guid(KnownFolderGuidDesktop), desktopPath, userFolderPath, newUserFolderPath);
            SetKnownFolder(new Guid(KnownFolderGuidDocuments), docsPath, userFolderPath, newUserFolderPath);
            SetKnownFolder(new Guid(KnownFolderGuidsPictures), picsPath, userFolderPath, newUserFolderPath);

            DisableUserFolderChoice(programArgs.TargetTenantId);

            return OperationResult.Success();
        }

        const string KnownFolderGuidDesktop   = "B4BFCC3A-DB2C-424C-B029-7FE99A87C641";
        const string KnownFolderGuidDocuments = "FDD39AD0-238F-46AF-ADB4-6C85480369C7";
        const string KnownFolderGuidsPictures = "33E28130-4E1E-4676-835A-98395C3BC3BB";

        /// <summary>
        /// Maps the Documents and Pictures known-folder ids to value names under User Shell
        /// Folders. Desktop has no entry, so it goes only through DirectoryProxy. Lookup ignores
        /// case, and Guid.ToString() gives the id without braces, matching these keys.
        /// </summary>
        public static Dictionary<string, string> KnownFolderGuidsMatch { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { KnownFolderGuidDocuments, OneDriveKnownFolderGuidDocuments },
            { KnownFolderGuidsPictures, OneDriveKnownFolderGuidsPictures }
        };

        /// <summary>
        /// Prefers the User Shell Folders value when the id is mapped and that value is non-blank;
        /// otherwise asks DirectoryProxy, logging GetLastError if the result is blank and returning
        /// it anyway.
        /// </summary>
        private string GetKnownFolder(Guid guid)
        {
            if (KnownFolderGuidsMatch.TryGetValue(guid.ToString(), out var valueName))
            {
                using (var subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UserShellFoldersKeyName))
                {
                    var path = subKey?.GetValue(valueName) as string;
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        return path;
                    }
                }
            }

            DirectoryProxy.GetKnownFolderPath(ref guid, out var folderStr);

            if (string.IsNullOrWhiteSpace(folderStr))
            {
                var error = GetLastError();
                Log.Error($"Failed to get known folder path for {guid}. GetLastError: {error}");
            }

            return folderStr;
        }

        /// <summary>
        /// A blank old path is only logged. string.Replace swaps the old folder text for the new
        /// one, so C:\U\OneDrive - A\Documents becomes C:\U\OneDrive - B\Documents. A non-zero
        /// SetKnownFolderPath result is logged, but the registry value below is still updated.
        /// </summary>
        private void SetKnownFolder(Guid guid, string oldPath, string oneDriveFolder, string newOneDriveFolder)
        {
            if (string.IsNullOrWhiteSpace(oldPath))
            {
                Log.Warning($"{nameof(SetKnownFolder)} {nameof(guid)}: {guid} {nameof(oldPath)}: {oldPath} ");
                return;
            }

            if (oldPath.StartsWith(oneDriveFolder))
            {
                var newPath = oldPath.Replace(oneDriveFolder, newOneDriveFolder);
                Log.Information($"Redirecting known folder '{oldPath}' to '{newPath}'"); 
                var retVal = DirectoryProxy.SetKnownFolderPath(ref guid, newPath);
                if (retVal != 0)
                {
                    var error = GetLastError();
                    Log.Error($"Failed to set new known folder path: {oldPath} -> {newPath}. GetLastError: {error}");
                }
                
                if (KnownFolderGuidsMatch.TryGetValue(guid.ToString(), out var valueName))
                {
                    using (var subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UserShellFoldersKeyName, writable:true))
                    {
                        // The registry value is overwritten only when it already holds a non-blank
                        // string, so no new value is created.
                        if (!string.IsNullOrWhiteSpace(subKey?.GetValue(valueName) as string))
                        {
                            Log.Information($"Setting {UserShellFoldersKeyName}\\{valueName} to '{newPath}'");
                            subKey.SetValue(valueName, newPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves state for the post-reboot run: schedules autostart, stores the current OneDrive
        /// autostart value, the decision time as 8 bytes of UTC ticks and the selected account,
        /// then deletes OneDrive's own autostart value.
        /// </summary>
        private void PrepareToReboot(string selectedAccount)
        {
            Log.Information("Reboot required. Scheduling autostart.");
            RebootInv.ScheduleAutostart();
            var currentOdbAutorunValue = RebootInv.GetOneDriveAutostartValue();
            DuaAppReg.SetStringValue("OneDriveAutostart", currentOdbAutorunValue);
            DuaAppReg.SetBinaryValue("RebootDecisionTime", BitConverter.GetBytes(DateTime.UtcNow.Ticks));
            DuaAppReg.SetStringValue("SelectedAccount", selectedAccount);
            RebootInv.DeleteOneDriveAutostartValue();
        }

        /// <summary>
        /// Set to a source linked to the caller's token for each rename, so the retry callback can
        /// cancel the wait when the dialog is dismissed with Cancel.
        /// </summary>
        private CancellationTokenSource DialogCancellationSource { get; set; }

        /// <summary>
        /// Fails with ErrorAlreadyExists if the target exists; otherwise moves with retries. A
        /// dialog cancel or one of the listed IO errors becomes a move scheduled for reboot,
        /// reported as the ErrorRebootRequired failure.
        /// </summary>
        private OperationResult RenameOneDriveFolder(string userFolder, string newUserFolder, CancellationToken cancellationToken)
        {
            if (DirectoryProxy.Exists(newUserFolder))
            {
                Log.Warning($"Directory already exists, cannot rename '{userFolder}' to '{newUserFolder}'");
                return OperationResult.Failure(ODBConfigurationErrors.ErrorAlreadyExists);
            }

            try
            {
                Log.Information($"Renaming directory from '{userFolder}' to '{newUserFolder}'");

                var retryPolicy = MakeRenameRetryPolicy(userFolder);

                // The property is assigned before Execute because the retry callback reaches the
                // source only through it.
                using var cancellationTokenSource = DialogCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                retryPolicy.Execute(ct =>
                {
                    DirectoryProxy.Move(userFolder, newUserFolder);
                },
                DialogCancellationSource.Token);

                return OperationResult.Success();
            }
            catch (OperationCanceledException)
            {
                // True only after the user chose Cancel in the dialog; a cancel that comes from
                // the caller's token alone returns ErrorCancelled.
                if (DialogCancelledRebootRequired)
                {
                    return MoveAfterReboot(userFolder, newUserFolder);
                }

                return OperationResult.Failure(ODBConfigurationErrors.ErrorCancelled);
            }
            catch (IOException ioEx)
            {
                Log.Error($"0x{ioEx.HResult:X} - {ioEx.Message}");

                // An IOException reaches here only after the retry policy has used all its
                // attempts; only these HRESULTs, compared as unsigned values, fall back to a move
                // on reboot, and other IO errors return Failure with the exception text.
                var retryable = new uint[] { 0x80070005, 0x8007018B, 0x80070020 };
                if (retryable.Contains((uint)ioEx.HResult))
                {
                    return MoveAfterReboot(userFolder, newUserFolder);
                }
                return OperationResult.Failure(ioEx);
            }
            catch (Exception ex)
            {
                return OperationResult.Failure(ex);
            }
        }

        /// <summary>
        /// Asks the IPC service to move the folder on reboot; on success it stores the target in
        /// NewDirectory for the next run and returns the ErrorRebootRequired failure, which
        /// RetainOneDriveFolder checks for.
        /// </summary>
        private OperationResult MoveAfterReboot(string userFolder, string newUserFolder)
        {
            var rebootRequiredRes = IpcWrapper.MoveFileAfterReboot(userFolder, newUserFolder);
            if(rebootRequiredRes.Result == OperationOutcome.Success)
            {
                DuaAppReg.SetStringValue("NewDirectory", newUserFolder);
                return OperationResult.Failure(ODBConfigurationErrors.ErrorRebootRequired);
            }
            else
            {
                Log.Error($"MoveFileEx Error: {rebootRequiredRes.Result} {rebootRequiredRes.ErrorMessage}");
                return rebootRequiredRes;
            }
        }

        private bool DialogCancelledRebootRequired { get; set; } = false;

        /// <summary>
        /// With 20 retries one second apart, the move is attempted 21 times over about 20 seconds
        /// before the IOException is rethrown.
        /// </summary>
        public TimeSpan MoveRetryTimeout = TimeSpan.FromSeconds(1);
        private const int MoveRetryAttempts = 20;

        private RetryPolicy MakeRenameRetryPolicy(string folderName)
        {
            var cnt = 0;
            return Policy.Handle<IOException>()
                   .WaitAndRetry(
                   MoveRetryAttempts,
                   attempt => MoveRetryTimeout,
                   (ex, timeSpan) =>
                   {
                       // cnt is captured per policy and tested before it increments, so of the 20
                       // retry callbacks the 1st and 11th log a warning and show the dialog, and
                       // the rest log verbosely.
                       if (cnt++ % 10 == 0)
                       {
                           Log.Warning($"Failed to rename folder. Error message: '{ex.Message}'.");

                           var title = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>().Title;
                           var parentForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                           Func<DialogResult> showDialog = () => MessageBox.Show(parentForm, String.Format(Resource.PleaseCloseFileExplorer, folderName), title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);

                           // The dialog runs on the first open form's UI thread through Invoke;
                           // with no open form nothing is shown and retries go on. Cancel sets the
                           // reboot flag and cancels the token, which ends the retries with
                           // OperationCanceledException.
                           if (parentForm != null && (DialogResult)parentForm.Invoke(showDialog) == DialogResult.Cancel)
                           {
                               Log.Warning($"Failed to rename folder. User cancelled the operation.");
                               DialogCancelledRebootRequired = true;
                               DialogCancellationSource?.Cancel();
                           }
                       }
                       else
                       {
                           Log.Verbose($"Failed to rename folder. Error message: '{ex.Message}'. Will be retried in {timeSpan}");
                       }
                   });
        }

        /// <summary>
        /// Writes the DisableCustomRoot value for the target tenant through the IPC service,
        /// passing the current user's SID; an invalid channel or a failed write is only logged.
        /// </summary>
        private void DisableUserFolderChoice(string targetTenantId)
        {
            var ipcResult = IpcWrapper.IsValid();
            if (ipcResult.Result == OperationOutcome.Failure)
            {
                Log.Warning($"Cannot execute operation DisableUserFolderChoice. Check if 'OnDemand Desktop Update Agent Licensing' service is running.");
                return;
            }

            Log.Information($@"Creating registry key HKEY_CURRENT_USER\Software\Policies\Microsoft\OneDrive\DisableCustomRoot\{targetTenantId}");

            var result = IpcWrapper.SetDisableCustomRootValue(targetTenantId, System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString());
            if (result.Result == OperationOutcome.Failure)
            {
                Log.Error($@"Failed to create HKEY_CURRENT_USER\Software\Policies\Microsoft\OneDrive\DisableCustomRoot\{targetTenantId}. {result.ErrorMessage}");
            }
        }

        /// <summary>
        /// Deletes the same value DisableUserFolderChoice writes; an invalid channel or a failed
        /// delete is only logged.
        /// </summary>
        public void EnableUserFolderChoice(string targetTenantId)
        {
            var ipcResult = IpcWrapper.IsValid();
            if (ipcResult.Result == OperationOutcome.Failure)
            {
                Log.Warning($"Cannot execute operation EnableUserFolderChoice. Check if 'OnDemand Desktop Update Agent Licensing' service is running.");
                return;
            }

            Log.Information($@"Deleting registry key HKEY_CURRENT_USER\Software\Policies\Microsoft\OneDrive\DisableCustomRoot\{targetTenantId}");
            var result = IpcWrapper.DeleteDisableCustomRootValue(targetTenantId, System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString());
            if (result.Result == OperationOutcome.Failure)
            {
                Log.Error($@"Failed to delete HKEY_CURRENT_USER\Software\Policies\Microsoft\OneDrive\DisableCustomRoot\{targetTenantId}. {result.ErrorMessage}");
            }
        }

        /// <summary>
        /// Eliminates cases where folders with similar-to-target name already exist by appending (N) to the folder name. 
        /// </summary>
        /// <param name="sourceTenantFolderPath">Source folder - i.e. C:\Users\SomeUser\OneDrive - Contoso (2)</param>
        /// <param name="targetTenantName">Target tenant name - i.e. FabrikamLtd </param>
        /// <returns>Target folder - i.e. C:\Users\SomeUser\OneDrive - FabrikamLtd (3)</returns>
        private string MakeTargetTenantFolderName(string sourceTenantFolderPath, string targetTenantName)
        {
            var cnt = 0;
            string targetTenantFolder;

            // Tries the plain name, then the suffixes (1) through (128); if every candidate
            // exists, the (128) path is returned.
            do
            {
                var folderName = "OneDrive - " + targetTenantName + (cnt == 0 ? "" : $" ({cnt})"); // i.e. OneDrive - FabrikamLtd (3) 
                // Invalid file name characters are stripped from the folder name, so a tenant name
                // A/B gives OneDrive - AB.
                targetTenantFolder = Path.Combine(Path.GetDirectoryName(sourceTenantFolderPath), RemoveInvalidFileNameChars(folderName));
                if(!DirectoryProxy.Exists(targetTenantFolder)) break;
            }
            while (cnt++ < 128);

            return targetTenantFolder;
        }

        const string UserShellFoldersKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
        const string OneDriveKnownFolderGuidDocuments = "{F42EE2D3-909F-4907-8871-4C22FC0BF756}";
        const string OneDriveKnownFolderGuidsPictures = "{0DDD015D-B06C-45D5-8C4C-F59713854639}";

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern UInt32 GetLastError();

        /// <summary>
        /// Splitting on each invalid character and joining the pieces drops those characters; an
        /// empty input gives an empty string.
        /// </summary>
        public static string RemoveInvalidFileNameChars(string filename)
        {
            return String.Concat(filename.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Counts OneDrive.exe processes in the current process's session only, through the static
        /// ProcessRoutines type rather than ProcRoutines; a null list or any exception gives 0.
        /// </summary>
        public int CountOneDrivesRunning()
        {
            try
            {
                var oneDriveProcesses = ProcessRoutines.GetRunningApplicationProcesses("OneDrive.exe");
                return oneDriveProcesses?.Where(p => p.SessionId == System.Diagnostics.Process.GetCurrentProcess().SessionId)?.Count() ?? 0;
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception in CountOneDrivesRunning");
            }
            return 0;
        }

        public void CloseOneDrive()
        {
            ExecuteOneDrive("/shutdown");
        }

        public void RunOneDrive()
        {
            ExecuteOneDrive();
        }

        /// <summary>
        /// Builds a new ODBRegistry for the executable path and spawns it through the static
        /// ProcessRoutines type, bypassing the injectable properties; failures are logged as
        /// warnings.
        /// </summary>
        private void ExecuteOneDrive(string arguments = "")
        {
            try
            {
                var execPath = new ODBRegistry().GetOneDriveExecutablePath();
                
                Log.Verbose($"Running 'Microsoft OneDrive' with arguments: '{arguments}'");
                ProcessRoutines.SpawnProcess(execPath, arguments, "");
            }
            catch (Exception e)
            {
                Log.Warning(e.Message);
            }
        }

        public IEnumerable<string> FindAccounts()
        {
            return new ODBRegistry().FindAccounts();
        }

        /// <summary>
        /// Recursively deletes the OneAuth and IdentityCache folders under local application data;
        /// an exception on the first stops the second.
        /// </summary>
        public void ClearCredentialsCache()
        {
            try
            {
                var toDelete = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    @"Microsoft\OneAuth");

                if (Directory.Exists(toDelete))
                {
                    Log.Information($"Removing directory: '{toDelete}'");
                    Directory.Delete(toDelete, true);
                }

                toDelete = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    @"Microsoft\IdentityCache");

                if (Directory.Exists(toDelete))
                {
                    Log.Information($"Removing directory: '{toDelete}'");
                    Directory.Delete(toDelete, true);
                }

            }
            catch (Exception e)
            {
                Log.Warning(e.ToString());
            }
        }
    }
}
