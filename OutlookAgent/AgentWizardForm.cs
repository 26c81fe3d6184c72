/*
 * Runs a Windows Forms wizard that reconfigures Outlook, OneDrive, Teams and Office licensing on
 * this machine for a target account, with optional PowerShell scripts before and after. On load it
 * gathers the email addresses found on the machine, asks the ODM API on a BackgroundWorker for
 * each address's options and earlier runs, and turns the chosen entry into ProgramArguments and
 * the Do* flags. Start launches RunWorkflow on its own thread, which runs the pending steps in a
 * fixed order and pauses after each one in WaitUserAction until Next is clicked or a quit is
 * signalled. Cancel, Retry and form closing reach that thread through the shared ForceQuit and
 * NextButtonClicked events. The step states are shown on screen and reported back to the API by
 * SendResults.
 */
using Microsoft.Extensions.Logging;
using OutlookAgentLib.PSHelpers;
using ObvaTro.DUA.Common.Api;
using ObvaTro.DUA.Common.Api.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Net;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using OutlookAgentLib;
using System.Threading.Tasks;
using OutlookAgent.Properties;
using OperationResult = OutlookAgentLib.OperationResult;

namespace OutlookAgent
{
#pragma warning disable S1192 // String literals should not be duplicated
    public class AgentWizardForm : Form
    {
        /// <summary>
        /// Signalled by the OneDrive registry timer once the target identity is found, or by
        /// OdbConfigCheckTimer_Abandon; ProcessODBComplete blocks on it for at most
        /// ODBWaitTimeoutSeconds.
        /// </summary>
        AutoResetEvent odbConfigCheckDone = new AutoResetEvent(false);
        /// <summary>
        /// In seconds: ProcessODBComplete waits 90 * 1000 = 90000 ms for the registry timer before
        /// asking the user to sign in to OneDrive.
        /// </summary>
        private int ODBWaitTimeoutSeconds = 90;

        /// <summary>
        /// In seconds: ValidateRemovalOriginalProfile gives each helper process 1000 * 30 * 2 =
        /// 60000 ms to end.
        /// </summary>
        private int ThreadExitTimeout = 30;

        /// <summary>
        /// Per-step results, shown by ShowStatuses, sent by SendResults and compared with Success
        /// by the Is*Pending checks to decide whether a step still has to run.
        /// </summary>
        private OutlookAgentLib.OutlookState OutlookSuccess;
        private OutlookAgentLib.OutlookState TeamSuccess;
        private OutlookAgentLib.OutlookState OneDriveSuccess;
        private OutlookAgentLib.OutlookState LicenseSuccess;

        /// <summary>
        /// Per-step reasons sent with the results; some hold fixed tokens such as NotInstalled or
        /// ServiceIsNotRunning rather than text for the user.
        /// </summary>
        private string OutlookMessage;
        private string TeamsMessage;
        private string OneDriveMessage;
        private string OfficeActivationMessage;
        private string PreScriptMessage;
        private string PostScriptMessage;
        /// <summary>
        /// Set by BitAgentExited when the helper exits with PostOutlookLaunchProcessingRequired
        /// during the Outlook stage; StartOutlookAndTreatProfileWhenReady and
        /// DoOutlookPostProcessing read it.
        /// </summary>
        private bool OutlookPostProcessingRequired;

        /// <summary>
        /// One-shot timer that rechecks the OneDrive registry every 5 s; StartODBConfigWait creates
        /// it on first use.
        /// </summary>
        System.Timers.Timer odbConfigCheckTimer;
        /// <summary>
        /// Becomes true once the target OneDrive identity is found; after the first wait times out,
        /// ProcessODBComplete polls this flag rather than the event.
        /// </summary>
        bool bODBRegistryUpdateComplete;

        /// <summary>
        /// Helpers started without waiting: the PST slot takes the process when a stage override is
        /// given, the MSG slot otherwise. ShouldClose kills both and ValidateRemovalOriginalProfile
        /// waits for them.
        /// </summary>
        private AgentProcess PSTAgentProcess = null;
        private OutlookAgentLib.AgentProcess MSGAgentProcess = null;

        /// <summary>
        /// The step label currently shown in bold; SetActiveStep and SetNoActiveStep toggle its
        /// bold style off again, so only the active step label stays bold.
        /// </summary>
        private Label lblPriorActiveStep = null;
        /// <summary>
        /// Cancelled by ShouldClose; its token is passed to the new Outlook, OneDrive and Teams
        /// reconfiguration calls.
        /// </summary>
        private CancellationTokenSource CancelTokenSource { get; } = new CancellationTokenSource();
        /// <summary>
        /// Manual-reset quit signal set by the cancel confirmation and by Retry. Once set it stays
        /// set, so every later WaitOne on it returns at once until RunWorkflow resets it at the
        /// start of a run.
        /// </summary>
        private ManualResetEvent ForceQuit { get; } = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset: one Next click releases one WaitUserAction call.
        /// </summary>
        private AutoResetEvent NextButtonClicked { get; } = new AutoResetEvent(false);
        /// <summary>
        /// Options returned by the API per discovered address; the combo box binds to this list
        /// when it has more than one entry.
        /// </summary>
        private List<SwitchAppsOptionsWithPreviousRunsProxy> SwitchAppsOptions { get; set; } = new List<SwitchAppsOptionsWithPreviousRunsProxy>();
        /// <summary>
        /// Filled in the Load handler; LoadData returns early when it is empty.
        /// </summary>
        private List<string> DiscoveredEmailAddresses { get; set; } = new List<string>();
        /// <summary>
        /// Used only by CleanupAfterAutostart to keep the OneDrive autostart value across the
        /// reboot autostart.
        /// </summary>
        private IRebootInventory RebootInv { get; set; } = new RebootInventory();
        public const string EmailRegex = @"[a-zA-Z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-zA-Z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?\.)+[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?";

        /// <summary>
        /// The helper process RunWorkflow waits on; BitAgentExited reads its exit code and then
        /// clears the field.
        /// </summary>
        private AgentProcess m_ProfileProcess;
        private ProgramArguments m_ProgramArgs;
        private IIpcWrapper _ipcWrapper;
        /// <summary>
        /// Created on first read unless a value was assigned first through the setter.
        /// </summary>
        private IIpcWrapper IpcWrapper {
            get
            {
                if (_ipcWrapper == null) {
                    _ipcWrapper = new IpcWrapper();
                }
                return _ipcWrapper;
            }
            set
            {
                _ipcWrapper = value;
            }
        }
        private SecureString _profilename = new SecureString();
        private SecureString _outlookpath = new SecureString();
        /// <summary>
        /// Reset to true by SetButtonsToRunState and set false when the user confirms cancel;
        /// BitAgentExited ANDs it into ProcessReturnedSuccess so a cancelled helper is not counted
        /// as a success.
        /// </summary>
        private bool createProfileLogSuccessful = true;
        /// <summary>
        /// Success flag of the current step, reset to true as each step begins; the
        /// Process*Complete methods and GeneralComplete read it to choose success or error wording
        /// and whether Retry shows.
        /// </summary>
        private bool ProcessReturnedSuccess = true;
        /// <summary>
        /// -1 until a waited-on helper process first exits.
        /// </summary>
        private int _profileprocessexitcode = -1;
        private bool _configureoutlook = false;
        private bool _configureteams = false;
        private bool _configureodb = false;
        /// <summary>
        /// Current workflow stage; sent to the helper as the wu argument and used by
        /// BitAgentExited, ShouldClose and ProcessCompleteNoThrow to decide what a result belongs
        /// to. ParseArgs means no step has started.
        /// </summary>
        internal ConfigurationStages m_ConfigStage = ConfigurationStages.ParseArgs;
        /// <summary>
        /// Set while a wait loop asks the user to close an app; lblUserActionText_LinkClicked
        /// forwards link clicks to it and each close handler clears it when done.
        /// </summary>
        private LinkLabelLinkClickedEventHandler LinkClickHandlerOverride = null;

        /// <summary>
        /// The name of the Outlook profile used on this machine for MAPI calls
        /// </summary>
        public string ProfileName {
            get => Security.ConvertToInsecureString(_profilename);
            set => _profilename = Security.ConvertToSecureString(value);
        }

        /// <summary>
        /// If the agent was able to start Outlook, this is the path
        /// </summary>
        public string OutlookPath {
            get => Security.ConvertToInsecureString(_outlookpath);
            set => _outlookpath = Security.ConvertToSecureString(value);
        }

        /// <summary>
        /// The exit code from the thread that configures Outlook
        /// </summary>
        public int ProfileProcessExitCode {
            get => _profileprocessexitcode;
            set => _profileprocessexitcode = value;
        }

        /// <summary>
        /// When true, the Outlook reconfiguration thread will be called
        /// </summary>
        public bool DoOutlookApp {
            get   => _configureoutlook;
            set   => _configureoutlook = value;
        }

        /// <summary>
        /// When true, the Teams reconfiguration will be called
        /// </summary>
        public bool DoTeamsApp {
            get   => _configureteams;
            set   => _configureteams = value;
        }

        /// <summary>
        /// When true, the OneDrive reconfiguration will be called
        /// </summary>
        public bool DoODBApp {
            get   => _configureodb;
            set   => _configureodb = value;
        }

        /// <summary>
        /// When true, the Office reconfiguration thread will be called to sweep Lic Serv entries
        /// </summary>
        public bool DoLicense {
            get; set;
        } = false;

        /// <summary>
        /// The dsregcmd status for the computer
        /// </summary>
        public DsregStatus JoinStatus { get; set; } = null;

        /// <summary>
        /// An instance of the Outlook Ops injectable class
        /// </summary>
        private IOutlookOps OutlookOps { get; set; }

        /// <summary>
        /// A flag that is set if Classic Outlook is going to be reconfigured.
        /// </summary>
        private bool ClassicOutlookIsActive { get; set; }

        /// <summary>
        /// An instance of the New Outlook Ops injectable class
        /// </summary>
        private INewOutlookOps NewOutlookOps { get; set; }

        /// <summary>
        /// A flag that is set if New Outlook is going to be reconfigured.
        /// </summary>
        private bool NewOutlookIsActive { get; set; }

        /// <summary>
        /// Profile config routines
        /// </summary>
        private IProfileRoutines ProfileRoutines { get; set; }

        /// <summary>
        /// Teams config routines
        /// </summary>
        private ITeamsConfiguration TeamsConfiguration { get; set; }

        /// <summary>
        /// ODB config routines
        /// </summary>
        private IODBConfiguration ODBConfiguration { get; set; }

        /// <summary>
        /// Office licensing routines
        /// </summary>
        private ILicenseRoutines LicenseRoutines { get; set; }

        /// <summary>
        /// DUA registry configuration
        /// </summary>
        private IDuaAppRegistry DuaAppReg { get; set; }

        /// <summary>
        /// Powershell and script handling routines
        /// </summary>
        private IScriptRoutines ScriptRoutines { get; set; }

        /// <summary>
        /// When true, the thread supporting source Outlook cleanup will be called
        /// </summary>
        private bool RemoveOriginalProfile { get; set; }

        /// <summary>
        /// Power Shell script configuration.
        /// </summary>
        private bool RunPreProcessingScript { get; set; }

        /// <summary>
        /// Power Shell script configuration.
        /// </summary>
        private bool? StopOnPreProcessingScriptError { get; set; }

        /// <summary>
        /// Power Shell script execution mode
        /// </summary>
        private PowershellExecutionType? PreProcessingExecutionMode { get; set; }

        /// <summary>
        /// Power Shell script configuration.
        /// </summary>
        private bool RunPreProcessingScriptEveryTime { get; set; }

        /// <summary>
        /// Power Shell script configuration.
        /// </summary>
        private bool? IsPSScriptingEnabled { get; set; }

        /// <summary>
        /// Power Shell script configuration.
        /// </summary>
        private bool RunPostProcessingScript { get; set; }

        /// <summary>
        /// Power Shell script configuration.
        /// </summary>
        private bool? IgnoreErrorBeforePostProcessingScript { get; set; }

        /// <summary>
        /// Power Shell script execution mode
        /// </summary>
        private PowershellExecutionType? PostProcessingExecutionMode { get; set; }

        /// <summary>
        /// Power Shell script configuration.
        /// </summary>
        private bool RunPostProcessingScriptEveryTime { get; set; }

        /// <summary>
        /// Turns a step state into the wording stored by the API; DeserializeEnum below reverses it
        /// for these five values. Other states, such as InProgress or Warning, log a warning and
        /// give "", which DeserializeEnum reads back as NotStarted.
        /// </summary>
        private System.Func<OutlookState, string> GetEnumDescription = (status) => {
            string descr = "";
            switch (status)
            {
                case OutlookState.Success:
                    descr = "Completed";
                    break;
                case OutlookState.Skipped:
                    descr = "Skipped";
                    break;
                case OutlookState.NotInstalled:
                    descr = "Not Installed";
                    break;
                case OutlookState.Error:
                    descr = "Failed";
                    break;
                case OutlookState.NotStarted:
                    descr = "";
                    break;
                default:
                    Log.Warning($"Unexpected status '{status}' in {nameof(GetEnumDescription)}");
                    break;
            }
            return descr;
        };

        /// <summary>
        /// Reads a previous-run status string from the API. Matching is exact and case-sensitive,
        /// so "completed" falls to the default and becomes NotStarted, the same as "".
        /// </summary>
        private static System.Func<string, OutlookAgentLib.OutlookState> DeserializeEnum = (status) => {
            switch (status)
            {
                case "Completed":
                    return OutlookAgentLib.OutlookState.Success;
                case "Skipped":
                    return OutlookAgentLib.OutlookState.Skipped;
                case "Not Installed":
                    return OutlookAgentLib.OutlookState.NotInstalled;
                case "Failed":
                    return OutlookAgentLib.OutlookState.Error;
                case "":
                    return OutlookAgentLib.OutlookState.NotStarted;
                default:
                    Log.Warning("Unexpected status '" + status + "' in " + nameof(DeserializeEnum));
                    return OutlookAgentLib.OutlookState.NotStarted;
            }
        };

        /// <summary>
        /// The thread that will perform our workflow
        /// </summary>
        private Thread WorkflowThread { get; set; }

        /// <summary>
        /// Runs LoadData off the UI thread; disposed together with the form.
        /// </summary>
        private BackgroundWorker BackgroundWorker { get; set; }

        #region Construction and Command Initialization

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="args">Command line arguments. Supported args are o = ProfileName and a = email address</param>
        public AgentWizardForm(string[] args)
        {
            this.BackColor = Color.White;
            InitializeComponent();

            // LogFilePath keeps only the file name of the current log, which the helper process
            // later receives as its l argument.
            m_ProgramArgs = ProgramArguments.ParseCommandLine(args);
            m_ProgramArgs.LogFilePath = Path.GetFileName(Log.LogFilePath);

            m_ProgramArgs.LogLevel = Log.LoggingLevel;

            // Stored settings fill Identity and APIEndpoint only when the command line left them
            // empty, so command-line values take precedence.
            if (Properties.Settings.Default.Identity != Guid.Empty && string.IsNullOrEmpty(m_ProgramArgs.Identity))
            {
                m_ProgramArgs.Identity = Properties.Settings.Default.Identity.ToString();
            }

            if (!string.IsNullOrEmpty(Properties.Settings.Default.APIEndpoint) && string.IsNullOrEmpty(m_ProgramArgs.APIEndpoint))
            {
                m_ProgramArgs.APIEndpoint = Properties.Settings.Default.APIEndpoint;
            }

            // Bootstrap the product
            OutlookOps = new OutlookOps();
            NewOutlookOps = new NewOutlookOps();

            ProfileRoutines = new ProfileRoutines(m_ProgramArgs);
            // Chooses classic or new Teams before any account data is loaded; SendResults later
            // tags the Teams message by this choice.
            TeamsConfiguration = DetectTeamsVersionAndInstantiate();
            ODBConfiguration = new ODBConfiguration();
            LicenseRoutines = new LicenseRoutines();
            DuaAppReg = new DuaAppRegistry();
            ScriptRoutines = new ScriptRoutines();
            // Sets NewOutlookIsActive and ClassicOutlookIsActive, which decide which Outlook path
            // RunWorkflow takes.
            DetectOutlookVersionActivity();
        }

        /// <summary>
        /// Determins which version of Teams needs reconfiguration.
        /// Preference is given to a version running for the active user
        /// </summary>
        /// <returns></returns>
        private ITeamsConfiguration DetectTeamsVersionAndInstantiate()
        {
			var currentUserIdentity = $"{Environment.UserDomainName}\\{Environment.UserName}";

            var newTeamsInstance = new NewTeamsConfiguration();
            if (newTeamsInstance.IsTeamsRunningAsUser(currentUserIdentity))
            {
                return newTeamsInstance;
            }
            else
            {
                var oldTeamsInstance = new TeamsConfiguration();
                if (oldTeamsInstance.IsTeamsRunningAsUser(currentUserIdentity))
                {
                    return oldTeamsInstance;
                }
                else
                {
                    // Neither client is running for this user: new Teams is used only if it
                    // reports itself active, otherwise classic is the fallback.
                    if (newTeamsInstance.IsActive())
                    {
                        return newTeamsInstance;
                    }
                    else
                    {
                        return oldTeamsInstance;
                    }
                }
            }
        }

        /// <summary>
        /// Decides which Outlook client or clients RunWorkflow reconfigures, in three tiers that
        /// stop at the first one that sets a flag: running with accounts, then the recorded
        /// use-new-Outlook choice, then installed with accounts. Tiers one and three can set both
        /// flags, e.g. both clients running with accounts makes RunWorkflow take both paths.
        /// </summary>
        private void DetectOutlookVersionActivity()
        {
            NewOutlookIsActive = false;
            ClassicOutlookIsActive = false;
            var newOutlookOps = new NewOutlookOps();
            var hasNOutlookAccounts = newOutlookOps.FindAccounts().Any();

            var outlookOps = new OutlookOps();
            var hasCOutlookAccounts = outlookOps.FindAccounts().Any();

            if (newOutlookOps.IsOutlookRunning() & hasNOutlookAccounts)
            {
                Log.Information("New Outlook is running and has accounts configured.");
                NewOutlookIsActive = true;
            }
            if (outlookOps.IsOutlookRunning() & hasCOutlookAccounts)
            {
                Log.Information("Classic Outlook is running and has accounts configured.");
                ClassicOutlookIsActive = true;
            }
            if (NewOutlookIsActive || ClassicOutlookIsActive)
            {
                return;
            }

            // IsActive gives a nullable bool: null means no choice is recorded and the next tier
            // decides; false picks classic even when new Outlook has accounts.
            var useNewOutlook = newOutlookOps.IsActive();
            if (useNewOutlook != null)
            {
                if (useNewOutlook == true)
                {
                    Log.Information("Use New Outlook registry value is set.");
                    NewOutlookIsActive = true;
                }
                else
                {
                    Log.Information("Use New Outlook registry value is not set.");
                    ClassicOutlookIsActive = true;
                }
            }
            if (NewOutlookIsActive || ClassicOutlookIsActive)
            {
                return;
            }

            // Last tier; if neither client is installed with accounts, both flags stay false.
            if (newOutlookOps.IsOutlookInstalled() & hasNOutlookAccounts)
            {
                Log.Information("New Outlook is installed and has accounts configured.");
                NewOutlookIsActive = true;
            }
            if (outlookOps.IsOutlookInstalled() & hasCOutlookAccounts)
            {
                Log.Information("Classic Outlook is installed and has accounts configured.");
                ClassicOutlookIsActive = true;
            }
        }

        #endregion

        #region Main UI Routines

        /// <summary>
        /// Closing raises FormClosing, where ShouldClose may ask for confirmation and cancel the
        /// close.
        /// </summary>
        private void ConfigPane_CancelButton_Click(object sender, EventArgs e)
        {

            // Close the form 
            Close();
        }

        /// <summary>
        /// Runs on the UI thread; the steps themselves run on WorkflowThread so the form keeps
        /// responding while a step blocks.
        /// </summary>
        private void ConfigPane_StartButton_Click(object sender, EventArgs e)
        {
            // Hide the Start button
            ConfigPane_StartButton.Visible = false;

            btnNext.Text = Resources.BtnTextNext;

            cbProfileNames.Enabled = false;
            tbEmailAddress.Enabled = false;

            // Also relabels the secondary button Cancel, which is how ShouldClose knows a run is
            // active and must ask before closing.
            SetButtonsToRunState();

            // Start the configuration in a background worker thread
            // We don't use BackGround worker because the main form might get
            // closed. The closing process wants to stop this thread
            WorkflowThread = new Thread(
                new ThreadStart(delegate () {
                    // RunWorkflowNoThrow catches every exception, so none escapes the thread.
                    RunWorkflowNoThrow();
                })
            );
            WorkflowThread.Start();
        }

        /// <summary>
        /// RunRetry must be set before ForceQuit: the workflow thread wakes on ForceQuit, returns,
        /// and its finally block reads RunRetry to skip SendResults and start RunWorkflow again.
        /// </summary>
        private void ProgressPane_Secondary_RestartButton_Click(object sender, EventArgs e)
        {
            RunRetry = true;
            ForceQuit.Set();
        }

        /// <summary>
        /// Goes the same way as the window's close box: FormClosing decides through ShouldClose.
        /// </summary>
        private void ProgressPane_Secondary_CancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Uses the secondary button's caption as the run state. Only while it reads Cancel and a
        /// stage past ParseArgs has begun does it ask; Yes kills the helper processes, cancels the
        /// token, sets ForceQuit and waits for the workflow thread, No returns false so FormClosing
        /// cancels. Every other caption, such as Close or Finish, lets the form close at once.
        /// </summary>
        private bool ShouldClose() {
            ButtonStates state = GetButtonState(ProgressPane_Secondary_CancelButton);
            switch (state)
            {
                case ButtonStates.Cancel:
                    if (m_ConfigStage != ConfigurationStages.ParseArgs) {
                        if (MessageBox.Show(Owner, $"{Resources.GenericCancelMessage}", Resources.CloseDesktopUpdateAgent, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            // Marks the run as failed so a helper that exits during shutdown is
                            // not reported as a success by BitAgentExited.
                            createProfileLogSuccessful = false;
                            ForceQuit.Set();
                            try
                            {
                                // The helpers are stopped before the wait below, since the
                                // workflow thread may be waiting on one of them.
                                m_ProfileProcess?.Kill();
                                MSGAgentProcess?.Kill();
                                m_ProfileProcess = null;
                                MSGAgentProcess = null;

                                int waitIncrements = 0;
                                CancelTokenSource?.Cancel();
                                // Polls with Join(0) every 100 ms and runs Application.DoEvents
                                // between polls so the UI thread keeps handling messages while the
                                // workflow thread winds down; the loop ends once that thread has
                                // exited.
                                while (WorkflowThread != null && !WorkflowThread.Join(TimeSpan.FromMilliseconds(0)))
                                {
                                    Application.DoEvents();
                                    Thread.Sleep(TimeSpan.FromMilliseconds(100));
                                    waitIncrements += 100;
                                }
                                WorkflowThread = null;

                                // The PST helper is killed only after the workflow thread has
                                // ended.
                                if (PSTAgentProcess != null)
                                {
                                    PSTAgentProcess.Kill();
                                    PSTAgentProcess = null;
                                }
                            }
                            catch (Exception exa)
                            {
                                Log.Error(exa);
                            }
                            Log.Information("Configurations are cancelled");
                            return true;
                        }
                        else
                        {
                    Log.Information("Configurations will be continuing");
                            return false;
                        }
                    } else
                    {
                        return true;
                    }
                default:
                    return true;
            }
        }

        /// <summary>
        /// The caption set here is the only record of the button's state; GetButtonState reads it
        /// back, so these resource texts must stay distinct from one another.
        /// </summary>
        private void SetButtonText(Button btn, ButtonStates btnstate)
        {
            switch (btnstate)
            {
                case ButtonStates.Cancel:
                    btn.Text = Resources.BtnTextCancel;
                    break;
                case ButtonStates.Close:
                    btn.Text = Resources.BtnTextClose;
                    break;
                case ButtonStates.Complete:
                    btn.Text = Resources.BtnTextComplete;
                    break;
                case ButtonStates.Continue:
                    btn.Text = Resources.BtnTextContinue;
                    break;
                case ButtonStates.Finish:
                    btn.Text = Resources.BtnTextFinish;
                    break;
                case ButtonStates.Skip:
                    btn.Text = Resources.BtnTextSkip;
                    break;
            }
        }

        /// <summary>
        /// This is not connected to the current System.Windows.Forms.Button technology
        /// Even though this is called Button state, it is an enum that deals with
        /// the state of the agent
        /// </summary>
        /// <param name="btn"></param>
        /// <returns></returns>
        private ButtonStates GetButtonState(Button btn) {
            // Falls back to Complete when the caption matches none of the resources, e.g. an empty
            // caption.
            ButtonStates state = ButtonStates.Complete;
            string text = btn.Text;
            if (text.CompareIgnoreCase(Resources.BtnTextCancel))
            {
                state = ButtonStates.Cancel;
            } else if (text.CompareIgnoreCase(Resources.BtnTextClose))
            {
                state = ButtonStates.Close;
            } else if (text.CompareIgnoreCase(Resources.BtnTextComplete))
            {
                state = ButtonStates.Complete;
            } else if (text.CompareIgnoreCase(Resources.BtnTextContinue))
            {
                state = ButtonStates.Continue;
            } else if (text.CompareIgnoreCase(Resources.BtnTextFinish))
            {
                state = ButtonStates.Finish;
            } else if (text.CompareIgnoreCase(Resources.BtnTextSkip))
            {
                state = ButtonStates.Skip;
            }
            return state;
        }

        /// <summary>
        /// Script step states, handled like the per-app states; NotStarted until a run or a
        /// previous-run record changes them.
        /// </summary>
        private OutlookState PreProcessingState { get; set; } = OutlookState.NotStarted;
        private OutlookState PostProcessingState { get; set; } = OutlookState.NotStarted;

        //Grab the most recent previous info
        private ObvaTro.DUA.Common.Api.Models.PreviousRun GetPreviousRun(SwitchAppsOptionsWithPreviousRunsProxy message) {
            // Only runs recorded for this machine name count, compared ignoring case; ordering by
            // RunDateUtc and taking the last gives the latest, e.g. runs at t1 < t2 < t3 listed as
            // t1, t3, t2 give t3. A null message, a null list or no run for this host all give
            // null.
            ObvaTro.DUA.Common.Api.Models.PreviousRun previousRun = null;
            if (message != null && message.PreviousRuns != null)
            {
                previousRun = message.PreviousRuns
                        .Where(w => String.Equals(w.Hostname, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(p => p.RunDateUtc)
                        .LastOrDefault();
            }
            return previousRun;
        }

        #region Inbetween Steps

        /// <summary>
        /// Shows the Outlook step as active and, if either Outlook client is running, asks the user
        /// to close it and blocks until both have exited. ForceQuit.WaitOne(500) is both the 500 ms
        /// poll delay and the quit check; a quit throws, and RunWorkflowNoThrow reports that
        /// against the OutlookProfile stage.
        /// </summary>
        private void PrepareToStartOutlookConfig()
        {
            SetBottomPanelText(Resources.ConfiguringOutlookText);
            SetButtonsToRunState();

            SetActiveStep(lblOutlook, picOutlookStatus, 2);

            if (this.OutlookOps.IsOutlookRunning() || this.NewOutlookOps.IsOutlookRunning())
            {
                SetTopPanelText(OutlookState.Warning, string.Format(Resources.PleaseExit, "Microsoft Outlook"), string.Format(Resources.CloseNow, "Microsoft Outlook"), "");
                // The close link in the user-action text now closes Outlook through
                // lblOutlookStatus_LinkClicked.
                LinkClickHandlerOverride = lblOutlookStatus_LinkClicked;
                this.SetSafe(() => FlashWindow.FlashWindowEx(this));

                while (this.OutlookOps.IsOutlookRunning() || this.NewOutlookOps.IsOutlookRunning())
                {
                    if (ForceQuit.WaitOne(500))
                    {
                        throw new Exception("Waiting was interrupted by user");
                    }
                }
                Log.Information("Outlook has exited");
            }

            SetTopPanelText(OutlookState.Skipped, string.Format(Resources.ReconfigurationInProgress, "Outlook"), "", "");
            SetOutlookStatus(OutlookState.InProgress, Resources.InProgressText);
        }

        /// <summary>
        /// Moves the marker beside the step icon, shows the step count out of 6, and moves bold
        /// from the previous step label to this one by XOR on the font style. If the same label is
        /// passed twice in a row, the two toggles cancel and it stays bold.
        /// </summary>
        private void SetActiveStep(Label lbl, PictureBox referenceIcon, int nStep = 0) {
            this.SetSafe(() => lblMarker.Top = referenceIcon.Top);
            this.SetSafe(() => lblMarker.Visible = true);

            this.SetSafe(() => lblSteps.Visible = true);
            this.SetSafe(() => lblSteps.Text = String.Format(Resources.StepsText, nStep, 6)); // 6 = nSteps

            if (lblPriorActiveStep != null) {
                this.SetSafe(() => lblPriorActiveStep.Font = new Font(lblPriorActiveStep.Font, lblPriorActiveStep.Font.Style ^ FontStyle.Bold));
            }
            this.SetSafe(() => lbl.Font = new Font(lbl.Font, lbl.Font.Style ^ FontStyle.Bold));
            lblPriorActiveStep = lbl;
        }

        /// <summary>
        /// Hides the marker and step count and un-bolds the active label; RunWorkflow calls it in
        /// its finally block.
        /// </summary>
        private void SetNoActiveStep()
        {
            this.SetSafe(() => lblMarker.Visible = false);

            this.SetSafe(() => lblSteps.Visible = false);

            if (lblPriorActiveStep != null)
            {
                this.SetSafe(() => lblPriorActiveStep.Font = new Font(lblPriorActiveStep.Font, lblPriorActiveStep.Font.Style ^ FontStyle.Bold));
            }
            lblPriorActiveStep = null;
        }

        private void StartTeamsConfig()
        {
            SetBottomPanelText(Resources.StartingTeamsConfiguration);
            SetButtonsToRunState();

            SetActiveStep(lblTeams, picTeamsStatus, 5);

            string teamsIdentity = Environment.UserDomainName + "\\" + Environment.UserName;
            if (this.TeamsConfiguration.IsTeamsRunningAsUser(teamsIdentity))
            {
                SetTopPanelText(OutlookState.Warning, string.Format(Resources.PleaseExit, "Microsoft Teams"), string.Format(Resources.CloseNow, "Microsoft Teams"), "");
                LinkClickHandlerOverride = lblTeamsStatus_LinkClicked;
                this.SetSafe(() => FlashWindow.FlashWindowEx(this));

                while (this.TeamsConfiguration.IsTeamsRunningAsUser(teamsIdentity))
                {
                    if (ForceQuit.WaitOne(500))
                    {
                        throw new Exception("Waiting was interrupted by user");
                    }
                }
                Log.Information("Teams has exited");

            }

            SetTopPanelText(OutlookState.Skipped, string.Format(Resources.ReconfigurationInProgress, "Teams"),  "","");
            SetTeamsStatus(OutlookState.InProgress, Resources.InProgressText);

            Log.Information($"{Resources.StartingTeamsConfigurationLog}");
        }

        /// <summary>
        /// Set when OneDrive reconfiguration reports ErrorRebootRequired; RunWorkflow's finally
        /// block then offers a restart and SetCompletePanel keeps the reboot warning text.
        /// </summary>
        private bool RebootRequired = false;
        /// <summary>
        /// OneDrive processes counted before they were closed; when more than one was running,
        /// RunWorkflow starts OneDrive again after the step.
        /// </summary>
        private int RunningOneDriveInstances = 0;

        /// <summary>
        /// Runs the OneDrive step. When the source is to be unlinked or the existing folder kept,
        /// it first waits for every OneDrive and Outlook process to close; then it skips the work
        /// if the target identity is already configured, else clears cached credentials and
        /// reconfigures. A reboot-required result returns before ProcessODBComplete, so
        /// OneDriveSuccess keeps its earlier value.
        /// </summary>
        private OperationResult ConfigureODB()
        {
            string subTitle = Resources.StartingODBConfiguration;

            // Any folder-location choice other than PreserveExisting adds a prompt telling the
            // user to pick a folder.
            if (m_ProgramArgs.OneDriveLocalFolderLocation != OneDriveLocalFolderLocation.PreserveExisting)
            {
                subTitle = $"{subTitle} {Resources.ODBPromptChooseFolderLocation}";
            }
            SetBottomPanelText(subTitle, Resources.StartingODBConfigurationLinkText, Resources.StartingODBConfigurationLinkUrl);
            SetButtonsToRunState();
            Log.Information(Resources.StartingODBConfigurationLog);

            SetActiveStep(lblOneDrive, picOneDriveStatus, 4);
            if (m_ProgramArgs.UnlinkSourceOneDrive || m_ProgramArgs.OneDriveLocalFolderLocation == OneDriveLocalFolderLocation.PreserveExisting) {
                // Counted once for RunWorkflow's later restart decision; the check below counts
                // again.
                RunningOneDriveInstances = ODBConfiguration.CountOneDrivesRunning();
                if (ODBConfiguration.CountOneDrivesRunning() > 0)
                {
                    SetTopPanelText(OutlookState.Warning, string.Format(Resources.PleaseExit, "Microsoft OneDrive"), string.Format(Resources.CloseNow, "Microsoft OneDrive"));
                    LinkClickHandlerOverride = lblOneDriveStatus_LinkClicked;
                    this.SetSafe(() => FlashWindow.FlashWindowEx(this));

                    while (ODBConfiguration.CountOneDrivesRunning() > 0)
                    {

                        if (ForceQuit.WaitOne(500))
                        {
                            // Unlike the Outlook and Teams waits this returns a failure instead of
                            // throwing; the OneDrive step is still pending afterwards, so
                            // RunWorkflow calls WaitUserAction, which returns at once because
                            // ForceQuit stays set.
                            return OperationResult.Failure("Quit");
                        }
                    }
                }
                if (this.OutlookOps.IsOutlookRunning() || this.NewOutlookOps.IsOutlookRunning())
                {
                    SetTopPanelText(OutlookState.Warning, string.Format(Resources.PleaseExit, "Microsoft Outlook"), string.Format(Resources.CloseNow, "Microsoft Outlook"));
                    LinkClickHandlerOverride = lblOneDriveStatus_LinkClicked;
                    this.SetSafe(() => FlashWindow.FlashWindowEx(this));

                    while (this.OutlookOps.IsOutlookRunning() || this.NewOutlookOps.IsOutlookRunning())
                    {
                        if (ForceQuit.WaitOne(500))
                        {
                            return OperationResult.Failure("Quit");
                        }
                    }
                }
            }
            SetTopPanelText(OutlookState.Skipped, string.Format(Resources.ReconfigurationInProgress, $"OneDrive"), "", "");
            SetOneDriveStatus(OutlookState.InProgress, Resources.InProgressText);
            // Already configured for the target user: counted as success without reconfiguring.
            if (RecheckODBComplete()) {
                ProcessODBComplete(OperationResult.Success());
                StageCompleted = true;
                return OperationResult.Success();
            }

            ODBConfiguration.ClearCredentialsCache();
            OperationResult result = ODBConfiguration.ReconfigureODBForNewUser(m_ProgramArgs, CancelTokenSource.Token);
            StageCompleted = true;
            // ProcessODBComplete decides on ProcessReturnedSuccess, not on the result object.
            ProcessReturnedSuccess = result.Result == OperationOutcome.Success;
            if (result.Result == OperationOutcome.Failure && result.ErrorMessage == ODBConfigurationErrors.ErrorRebootRequired)
            {
                RebootRequired = true;
                SetTopPanelText(OutlookState.Warning, Resources.RebootRequiredForOneDrive);
                SetOneDriveStatus(OutlookState.Warning, Resources.RestartPendingText);
                return result;
            }

            ProcessODBComplete(result);
            return result;
        }

        /// <summary>
        /// Only prepares the UI for the licensing step; RunWorkflow performs the cleanup itself.
        /// </summary>
        private void StartLicenseConfig()
        {
            SetTopPanelText(OutlookState.Skipped, Resources.MsAppLicenseAssignmentInProgress);

            SetLicenseStatus(OutlookState.InProgress, Resources.InProgressText);

            SetActiveStep(lblLicense, picLicenseStatus, 3);
            SetBottomPanelText(Resources.StartingLicenseAssignment);
            SetButtonsToRunState();
            Log.Information(Resources.StartingLicenseAssignmentLog);
        }

        /// <summary>
        /// UI preparation for the first script step; the script itself runs in RunPreProcessing.
        /// </summary>
        private void StartPreProcessingScript()
        {
            SetTopPanelText(OutlookState.Skipped, Resources.ScriptInProgress);
            SetPreScriptStatus(OutlookState.InProgress, Resources.InProgressText);

            SetActiveStep(lblPreScript, picPreScriptStatus, 1);
            SetBottomPanelText(Resources.StartingScript);
            SetButtonsToRunState();
            Log.Information(Resources.StartingScript);
        }

        /// <summary>
        /// Step 6 on screen, the last one; the script itself runs in RunPostProcessing.
        /// </summary>
        private void StartPostProcessingScript()
        {
            SetTopPanelText(OutlookState.Skipped, Resources.ScriptInProgress);
            SetPostScriptStatus(OutlookState.InProgress, Resources.InProgressText);

            SetActiveStep(lblPostScript, picPostScriptStatus, 6);
            SetBottomPanelText(Resources.StartingScript);
            SetButtonsToRunState();
            Log.Information(Resources.StartingScript);
        }

        /// <summary>
        /// Called as each step begins: resets both success flags to true, so a step only fails if
        /// its own code clears them, and relabels the secondary button Cancel. Retry is disabled
        /// and hidden until GeneralComplete shows it after a failure.
        /// </summary>
        private void SetButtonsToRunState()
        {
            createProfileLogSuccessful = true;
            ProcessReturnedSuccess = true;
            this.SetSafe(() => ProgressPane_Secondary_CancelButton.Visible = true);
            this.SetSafe(() => ProgressPane_Secondary_CancelButton.Enabled = true);
            this.SetSafe(() => ProgressPane_Secondary_RestartButton.Enabled = false);
            this.SetSafe(() => ProgressPanel.Enabled = true);
            this.SetSafe(() => SetButtonText(ProgressPane_Secondary_CancelButton, ButtonStates.Cancel));
            if (ProgressPane_Secondary_RestartButton.Visible)
            {
                this.SetSafe(() => ProgressPane_Secondary_RestartButton.Enabled = false);
                this.SetSafe(() => ProgressPane_Secondary_RestartButton.Visible = false);
            }
        }

        /// <summary>
        /// Show status for all steps. This should primarily be called
        /// when preparing decicated UI for a new account for which
        /// this program hasn't run before.
        /// </summary>
        private void ShowStatuses()
        {
            // For each app step: planned gives NotStarted, not planned but already successful
            // keeps Success, anything else shows NotConfigured. E.g. DoTeamsApp false with
            // TeamSuccess Error displays NotConfigured and greys the Teams row.
            System.Func<bool, OutlookState, OutlookState> appStepStatus = (doIt, status) =>
            {
                return doIt
                    ? OutlookState.NotStarted
                    : status == OutlookState.Success
                    ? OutlookState.Success
                    : OutlookState.NotConfigured;
            };

            // Script rows are computed differently: planned shows NotStarted, not planned shows
            // NotConfigured, and a recorded Success overrides both.
            OutlookState outlookPreScriptStatus = RunPreProcessingScript ? OutlookState.NotStarted : OutlookState.NotConfigured;
            if (PreProcessingState == OutlookState.Success)
            {
                outlookPreScriptStatus = PreProcessingState;
            }

            SetPreScriptStatus(outlookPreScriptStatus, GetStatusDescription(outlookPreScriptStatus, ConfigurationStages.PreProcessingScript));

            OutlookState outlookAppStatus = appStepStatus(DoOutlookApp, OutlookSuccess);
            SetOutlookStatus(outlookAppStatus, GetStatusDescription(outlookAppStatus, ConfigurationStages.OutlookProfile));

            OutlookState teamsAppStatus = appStepStatus(DoTeamsApp, TeamSuccess);
            SetTeamsStatus(teamsAppStatus, GetStatusDescription(teamsAppStatus, ConfigurationStages.TeamsProfile));

            OutlookState odbAppStatus = appStepStatus(DoODBApp, OneDriveSuccess);
            SetOneDriveStatus(odbAppStatus, GetStatusDescription(odbAppStatus, ConfigurationStages.ODBProfile));

            OutlookState licenseStatus = appStepStatus(DoLicense, LicenseSuccess);
            SetLicenseStatus(licenseStatus, GetStatusDescription(licenseStatus, ConfigurationStages.LicenseCleanup));

            OutlookState outlookPostScriptStatus = RunPostProcessingScript ? OutlookState.NotStarted : OutlookState.NotConfigured;
            if (PostProcessingState == OutlookState.Success)
            {
                outlookPostScriptStatus = PostProcessingState;
            }

            SetPostScriptStatus(outlookPostScriptStatus, GetStatusDescription(outlookPostScriptStatus, ConfigurationStages.PostProcessingScript));
        }

        /// <summary>
        /// Wording for displaying step completion status
        /// </summary>
        /// <param name="status"></param>
        /// <param name="stage"></param>
        /// <returns></returns>
        private string GetStatusDescription(OutlookState status, ConfigurationStages stage)
        {
            var described = string.Empty;

            // Only NotStarted, NotConfigured and Success have wording, which are the states
            // ShowStatuses produces; any other state logs a warning and gives an empty string.
            // Every listed stage gets the same completed text.
            switch (status)
            {
                case OutlookState.NotStarted:
                    described = Resources.NotStarted;
                    break;

                case OutlookState.NotConfigured:
                    described = Resources.NotConfigured;
                    break;

                case OutlookState.Success:
                    switch (stage)
                    {
                        case ConfigurationStages.OutlookProfile:
                        case ConfigurationStages.TeamsProfile:
                        case ConfigurationStages.ODBProfile:
                        case ConfigurationStages.LicenseCleanup:
                        case ConfigurationStages.PreProcessingScript:
                        case ConfigurationStages.PostProcessingScript:
                            described = string.Format(Resources.CompletedText, "");
                            break;
                        default:
                            Log.Warning($"Unexpected {stage} in {nameof(GetStatusDescription)}");
                            described = string.Empty;
                            break;
                    }
                    break;
                default:
                    Log.Warning($"Unexpected {status} in {nameof(GetStatusDescription)}");
                    described = string.Empty;
                    break;
            }
            return described;
        }

        /// <summary>
        /// Replaces the progress subtitle and, when subTitleLink occurs in it, turns its first
        /// occurrence into a link whose LinkData is the URL that lblProgressSubtitle_LinkClicked
        /// opens. E.g. subtitle "See help here" with link "help" adds a link at start 4, length 4.
        /// An empty subTitle leaves the old text and links as they were.
        /// </summary>
        private void SetBottomPanelText(string subTitle, string subTitleLink = "", string subTitleLinkUrl = "")
        {
            if (!String.IsNullOrEmpty(subTitle))
            {
                this.SetSafe(() => lblProgressSubtitle.Links.Clear());
                this.SetSafe(() => lblProgressSubtitle.Text = subTitle);

                if (!String.IsNullOrEmpty(subTitleLink))
                {
                    int linkStart = subTitle.IndexOf(subTitleLink);
                    if (linkStart >= 0)
                    {
                        this.SetSafe(() => lblProgressSubtitle.Links.Add(linkStart, subTitleLink.Length, subTitleLinkUrl));
                    }
                }
            }
        }

        /// <summary>
        /// Same as SetBottomPanelText for the user-action text, but the icon is set even when
        /// subTitle is empty. Callers pass Skipped to get the info icon while a step runs and
        /// Warning when the user must act.
        /// </summary>
        private void SetTopPanelText(OutlookState state, string subTitle = "", string subTitleLink = "", string subTitleLinkUrl = "")
        {
            if (!String.IsNullOrEmpty(subTitle))
            {
                this.SetSafe(() => lblUserActionText.Links.Clear());
                this.SetSafe(() => lblUserActionText.Text = subTitle);

                if (!String.IsNullOrEmpty(subTitleLink))
                {
                    int linkStart = subTitle.IndexOf(subTitleLink);
                    if (linkStart >= 0)
                    {
                        this.SetSafe(() => lblUserActionText.Links.Add(linkStart, subTitleLink.Length, subTitleLinkUrl));
                    }
                }
            }

            lblUserActionIcon.SetSafe(() => lblUserActionIcon.Image = StateToImage(state));
        }

        /// <summary>
        /// Marks the stage Complete and turns the secondary button into Finish; when a reboot is
        /// pending, the user-action text and icon keep the reboot warning set in ConfigureODB.
        /// </summary>
        private void SetCompletePanel()
        {
            m_ConfigStage = ConfigurationStages.Complete;
            this.SetSafe(() => lblUserActionText.Links.Clear());

            if(!RebootRequired)
            {
                this.SetSafe(() => lblUserActionText.Text = Resources.CompleteSuccessSubtitle);
                this.SetSafe(() => lblUserActionIcon.Image = OutlookAgent.Properties.Resources.info);
            }
            SetFinishButton();
         }

        /// <summary>
        /// Moves the secondary button onto btnNext's left position and brings it to the front, so
        /// Finish covers Next; its Finish caption lets ShouldClose allow closing without a prompt.
        /// </summary>
        private void SetFinishButton() {
            this.SetSafe(() => ProgressPane_Secondary_CancelButton.Left = btnNext.Left);
            this.SetSafe(() => SetButtonText(ProgressPane_Secondary_CancelButton, ButtonStates.Finish));
            this.SetSafe(() => ProgressPane_Secondary_CancelButton.BackColor = QColor.ReserveBlueColor);
            this.SetSafe(() => ProgressPane_Secondary_CancelButton.ForeColor = Color.White);
            this.SetSafe(() => ProgressPane_Secondary_CancelButton.BringToFront());
            if (ProgressPane_Secondary_RestartButton.Visible)
            {
                this.SetSafe(() => ProgressPane_Secondary_RestartButton.Enabled = false);
                this.SetSafe(() => ProgressPane_Secondary_RestartButton.Visible = false);
            }
        }

        /// <summary>
        /// Each step name is left-aligned in 22 characters, e.g. "Teams" plus 17 spaces, so the
        /// states line up in the log.
        /// </summary>
        private void LogResultSummary() {
            Log.Information($"{"Pre Processing",-22} {GetEnumDescription(PreProcessingState)}");
            Log.Information($"{"Outlook",-22} {GetEnumDescription(OutlookSuccess)}");
            Log.Information($"{"Licenses",-22} {GetEnumDescription(LicenseSuccess)}");
            Log.Information($"{"OneDrive for Business",-22} {GetEnumDescription(OneDriveSuccess)}");
            Log.Information($"{"Teams",-22} {GetEnumDescription(TeamSuccess)}");
            Log.Information($"{"Post Processing",-22} {GetEnumDescription(PostProcessingState)}");
        }

        /// <summary>
        /// Decides on ProcessReturnedSuccess rather than result.Result, so whichever Outlook path
        /// set the flag last decides. On failure a plain "Fail" message is replaced by the log
        /// lines that follow the last Outlook start entry.
        /// </summary>
        private void ProcessOutlookComplete(OperationResult result)
        {
            if (ProcessReturnedSuccess)
            {
                // Profile created successfully, results messaging
                OutlookSuccess = OutlookState.Success;
                SetOutlookStatus(OutlookSuccess, string.Format(Resources.CompletedText, ""));

                GeneralComplete(Resources.SuccessTitle, $"{Resources.UseNewEmailAddress} '{m_ProgramArgs.Address}'", Resources.ChooseNextToContinue);

                // Reaching here with this exit code only logs it; the post-processing itself runs
                // later in StartOutlookAndTreatProfileWhenReady.
                if (ProfileProcessExitCode == (int)ExitCodes.PostOutlookLaunchProcessingRequired)
                {
                    // On purpose!
                    Log.Information(Resources.PostProcessSig);
                }
            }
            else
            {
                // Profile creation failed
                OutlookSuccess = OutlookState.Error;

                if (result.ErrorMessage == "Fail")
                {
                    OutlookMessage = GetLastLogErrorMultiLine(OutlookAgent.Properties.Resources.StartingOutlookConfiguration, "Fail");
                }
                else
                {
                    OutlookMessage = result.ErrorMessage;
                }


                SetOutlookStatus(OutlookSuccess, Resources.NotCompletedText);
                // The error text shown is the last [Error] line of the whole log, which can belong
                // to an earlier step.
                GeneralComplete($"{Resources.ConfigErrorTitleLog}", string.Format(Resources.ReconfigurationError, "Outlook", GetLastLogError()), Resources.RestartOrContinue);

            }
        }

        /// <summary>
        /// Unlike the Outlook handler this decides on result.Result, and on failure clears
        /// ProcessReturnedSuccess so GeneralComplete shows the warning icon and Retry.
        /// </summary>
        private void ProcessTeamsComplete(OperationResult result)
        {
            if (result.Result == OperationOutcome.Success)
            {
                // Profile created successfully, results messaging
                TeamSuccess = OutlookState.Success;
                SetTeamsStatus(TeamSuccess, string.Format(Resources.CompletedText, ""));

                this.GeneralComplete(Resources.TeamsSuccessTitle, string.Format($"{Resources.UseNewAccountFormat}", "Teams", m_ProgramArgs.Address), Resources.ChooseNextToContinue);
            }
            else
            {
                // Profile creation failed
                TeamSuccess = OutlookState.Error;
                ProcessReturnedSuccess = false;

                if (result.ErrorMessage == "Fail")
                {
                    TeamsMessage = GetLastLogErrorMultiLine(OutlookAgent.Properties.Resources.StartingTeamsConfigurationLog, "Fail");
                }
                else
                {
                    TeamsMessage = result.ErrorMessage;
                }

                SetTeamsStatus(TeamSuccess, Resources.NotCompletedText);
                this.GeneralComplete($"{Resources.ErrorConfiguring} Teams", string.Format(Resources.ReconfigurationError, "Teams", GetLastLogError()), Resources.RestartOrContinue);
            }
        }

        private string GetLastLogErrorMultiLine(string startSearchLine, string defValue = "")
        {
            string result = defValue;

            try
            {
                string[] lines = File.ReadAllLines(Log.LogFilePath);
                var indexedLines = lines.Select((str, ix) => new { line = str, index = ix });

                // LastOrDefault on the anonymous type gives null when nothing matches, and ?.index
                // then makes startSearchIx null.
                var startSearchIx = indexedLines.LastOrDefault(p => p.line.Contains(startSearchLine))?.index;

                if (startSearchIx != null)
                {
                    // error occured in the time section starting with line 'startSearchLine' top last
                    var errorIndex = indexedLines.FirstOrDefault(p => p.index > startSearchIx                 // but further down
                                            && p.line.Contains(" [Error] "))?.index;                           // and has Error in the line

                    if (errorIndex != null)
                    {
                        var errorEndIndex = indexedLines.FirstOrDefault(p => p.index > errorIndex             // but further down
                                            && Regex.IsMatch(p.line, @"^\d\d:\d\d:\d\d"))?.index;              // and next time stamp

                        result = string.Join("\r\n",
                            indexedLines.Where(p => p.index > errorIndex && p.index < (errorEndIndex ?? indexedLines.Count()))
                            .Select(p => p.line));
                    }
                }
            }
            catch (Exception exa)
            {
                Log.Error(exa);
            }

            return result;
        }
        /// <summary>
        /// Reads the log again and returns the last line containing "[Error]" from its 18th
        /// character on, or null when there is none; a read failure throws to the caller.
        /// </summary>
        private static string GetLastLogError()
        {
            return File.ReadAllLines(Log.LogFilePath)
                       .Where(l => l.Contains("[Error]"))
                       .LastOrDefault()?
                       .Substring(17);
        }

        /// <summary>
        /// On success it waits up to 90 s for the registry timer; if the target identity is still
        /// missing it asks the user to sign in to OneDrive and polls the flag every 100 ms until it
        /// is set or ForceQuit fires, and a quit returns with the step not marked successful.
        /// Afterwards it stops the timer and, for PreserveExisting, turns the user's folder choice
        /// back on.
        /// </summary>
        private void ProcessODBComplete(OperationResult result)
        {
            if (ProcessReturnedSuccess)
            {
                // Profile created successfully, results messaging
                // Need to wait for complete
                Log.Information(string.Format(Resources.WaitingForCompleteFormat, ODBWaitTimeoutSeconds));
                StartODBConfigWait();
                // Returns early when the timer finds the identity, else after 90000 ms; the flag,
                // not the return value, decides what follows.
                odbConfigCheckDone.WaitOne(ODBWaitTimeoutSeconds * 1000);
                if (!bODBRegistryUpdateComplete)
                {
                    SetTopPanelText(OutlookState.Warning, Resources.PleaseLoginOneDrive);
                    this.SetSafe(() => FlashWindow.FlashWindowEx(this));
                    // The timer keeps re-arming itself every 5 s in the background; this loop only
                    // watches the flag it sets.
                    while(!bODBRegistryUpdateComplete)
                      {
                        if (ForceQuit.WaitOne(100))
                        {
                            return;
                        }
                    }
                }
                OdbConfigCheckTimer_Abandon();
                if (m_ProgramArgs.OneDriveLocalFolderLocation == OneDriveLocalFolderLocation.PreserveExisting) {
                    Log.Information("The 'PreserveExisting' option is set, enabling user folder choice back.");
                    ODBConfiguration.EnableUserFolderChoice(m_ProgramArgs.TargetTenantId);
                }
                OneDriveSuccess = OutlookState.Success;
                SetOneDriveStatus(OneDriveSuccess, string.Format(Resources.CompletedText, ""));

                this.GeneralComplete(Resources.ODBSuccessTitle, string.Format($"{Resources.UseNewAccountFormat}", "OneDrive for Business", m_ProgramArgs.Address), Resources.ChooseNextToContinue);
            }
            else
            {
                // Profile creation failed
                OneDriveSuccess = OutlookState.Error;
                OneDriveMessage = result.ErrorMessage;


                SetOneDriveStatus(OneDriveSuccess, Resources.NotCompletedText);
                this.GeneralComplete($"{Resources.ErrorConfiguring} OneDrive", string.Format(Resources.ReconfigurationError, "OneDrive", ""), Resources.RestartOrContinue);
            }
        }

        /// <summary>
        /// Three outcomes from LicenseSuccess: Success; Skipped, which stores "Skipped" for the
        /// results; anything else is a failure that offers Retry. RunWorkflow itself only produces
        /// Success or Error here.
        /// </summary>
        private void ProcessLicenseComplete(OperationResult result)
        {
            if (OutlookState.Success == LicenseSuccess)
            {
                SetLicenseStatus(LicenseSuccess, Resources.CompletedText);

                this.GeneralComplete(Resources.LicenseSuccessTitle, Resources.MsAppLicenseAssignmentCompleted, Resources.ChooseNextToContinue);
            }
            else if (OutlookState.Skipped == LicenseSuccess)
            {
                SetLicenseStatus(LicenseSuccess, Resources.MsAppLicenseAssignmentSkipped);
                OfficeActivationMessage = "Skipped";

                this.GeneralComplete(Resources.MsAppLicenseAssignmentSkipped, Resources.MsAppLicenseAssignmentNotCompleted, Resources.SharedLicensingNotSupported);
            }
            else
            {
                SetLicenseStatus(LicenseSuccess, Resources.NotCompletedText);
                ProcessReturnedSuccess = false;
                OfficeActivationMessage = result.ErrorMessage;

                this.GeneralComplete($"{Resources.ErrorConfiguring} License", string.Format(Resources.MsAppLicenseAssignmentError, GetLastLogError()), Resources.RestartOrContinue);
            }
        }

        /// <summary>
        /// Any state other than Success clears ProcessReturnedSuccess so GeneralComplete shows the
        /// warning icon. Skipped passes allowRetry false, so Retry stays hidden when scripts are
        /// disabled, while an Error offers Retry. The text shown prefers ErrorMessage and falls
        /// back to a generic script error.
        /// </summary>
        private void PreProcessingComplete(string ErrorMessage)
        {
            if (OutlookState.Success == PreProcessingState)
            {
                SetPreScriptStatus(PreProcessingState, Resources.CompletedText);
                this.GeneralComplete(Resources.ScriptCompleted, Resources.ScriptCompleted, Resources.ChooseNextToContinue);
            }
            else
            {
                ProcessReturnedSuccess = false;
                if (OutlookState.Skipped == PreProcessingState)
                {
                    SetPreScriptStatus(PreProcessingState, Resources.ReconfigurationSkipped);
                    if (!String.IsNullOrWhiteSpace(ErrorMessage))
                    {
                        this.GeneralComplete("", ErrorMessage, $"{Resources.ReconfigurationSkipped}\r\n{Resources.ChooseNextToContinue}", false);
                    }
                    else
                    {
                        this.GeneralComplete("", Resources.ErrorExecutingScript, $"{Resources.ReconfigurationSkipped}\r\n{Resources.ChooseNextToContinue}", false);
                    }
                }
                else
                {
                    SetPreScriptStatus(PreProcessingState, Resources.NotCompletedText);
                    if (!String.IsNullOrWhiteSpace(ErrorMessage))
                    {
                        this.GeneralComplete("", ErrorMessage, $"{Resources.RestartOrContinue} {Resources.ChooseNextToContinue}");
                    }
                    else
                    {
                        this.GeneralComplete("", Resources.ErrorExecutingScript, $"{Resources.RestartOrContinue} {Resources.ChooseNextToContinue}");
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors PreProcessingComplete for the script that runs after all other steps.
        /// </summary>
        private void PostProcessingComplete(string ErrorMessage)
        {
            if (OutlookState.Success == PostProcessingState)
            {
                SetPostScriptStatus(PostProcessingState, Resources.CompletedText);
                this.GeneralComplete(Resources.ScriptCompleted, Resources.ScriptCompleted, Resources.ChooseNextToContinue);
            }
            else
            {
                ProcessReturnedSuccess = false;
                if (OutlookState.Skipped == PostProcessingState)
                {
                    SetPostScriptStatus(PostProcessingState, Resources.ReconfigurationSkipped);
                    if (!String.IsNullOrWhiteSpace(ErrorMessage))
                    {
                        this.GeneralComplete("", ErrorMessage, $"{Resources.ReconfigurationSkipped}\r\n{Resources.ChooseNextToContinue}", false);
                    }
                    else
                    {
                        this.GeneralComplete("", Resources.ErrorExecutingScript, $"{Resources.ReconfigurationSkipped}\r\n{Resources.ChooseNextToContinue}", false);
                    }
                }
                else
                {
                    SetPostScriptStatus(PostProcessingState, Resources.NotCompletedText);
                    if (!String.IsNullOrWhiteSpace(ErrorMessage))
                    {
                        this.GeneralComplete("", ErrorMessage, $"{Resources.RestartOrContinue} {Resources.ChooseNextToContinue}");
                    }
                    else
                    {
                        this.GeneralComplete("", Resources.ErrorExecutingScript, $"{Resources.RestartOrContinue} {Resources.ChooseNextToContinue}");
                    }
                }
            }
        }

        /// <summary>
        /// True when the OneDrive registry already shows the target user object id.
        /// </summary>
        private bool RecheckODBComplete()
        {
            return ODBConfiguration.IsODBConfiguredForThisCID(m_ProgramArgs.TargetUserObjectId);
        }

        /// <summary>
        /// All changes run in one SetSafe call on the label. The link gets no LinkData, so a click
        /// only reaches the label's own LinkClicked handler; a null, empty or absent linkSubstring
        /// leaves plain text.
        /// </summary>
        private void SetLinkLabel(LinkLabel lblStatus, string stateDescription, string linkSubstring = null)
        {
            lblStatus.SetSafe(() =>
            {
                lblStatus.Links.Clear();
                lblStatus.Text = stateDescription;
                if (!String.IsNullOrEmpty(linkSubstring))
                {
                    int linkStart = stateDescription.IndexOf(linkSubstring);
                    if (linkStart >= 0)
                    {
                        lblStatus.Links.Add(linkStart, linkSubstring.Length);
                    }
                }
            });
        }

        /// <summary>
        /// The step row is greyed only for NotConfigured, matching how ShowStatuses shows unplanned
        /// steps.
        /// </summary>
        private void SetOutlookStatus(OutlookState state, string stateDescription, string linkSubstring = null)
        {
            picOutlookStatus.SetSafe(() => picOutlookStatus.Image = StateToImage(state));
            SetLinkLabel(lblOutlookStatus, stateDescription, linkSubstring);
            lblOutlook.Enabled = state != OutlookState.NotConfigured;
            lblOutlookStatus.Enabled = state != OutlookState.NotConfigured;
        }

        private void SetTeamsStatus(OutlookState state, string stateDescription, string linkSubstring = null)
        {
            picTeamsStatus.SetSafe(() => picTeamsStatus.Image = StateToImage(state));

            SetLinkLabel(lblTeamsStatus,stateDescription, linkSubstring);
            lblTeams.Enabled = state != OutlookState.NotConfigured;
            lblTeamsStatus.Enabled = state != OutlookState.NotConfigured;
        }

        private void SetOneDriveStatus(OutlookState state, string stateDescription, string linkSubstring = null)
        {
            picOneDriveStatus.SetSafe(() => picOneDriveStatus.Image = StateToImage(state));

            SetLinkLabel(lblOneDriveStatus, stateDescription, linkSubstring);
            lblOneDrive.Enabled = state != OutlookState.NotConfigured;
            lblOneDriveStatus.Enabled = state != OutlookState.NotConfigured;
        }

        private void SetLicenseStatus(OutlookState state, string stateDescription)
        {
            picLicenseStatus.SetSafe(() => picLicenseStatus.Image = StateToImage(state));

            SetLinkLabel(lblLicenseStatus, stateDescription);
            lblLicense.Enabled = state != OutlookState.NotConfigured;
            lblLicenseStatus.Enabled = state != OutlookState.NotConfigured;
        }

        private void SetPreScriptStatus(OutlookState state, string stateDescription)
        {
            picPreScriptStatus.SetSafe(() => picPreScriptStatus.Image = StateToImage(state));

            SetLinkLabel(lblPreScriptStatus, stateDescription);
            lblPreScript.Enabled = state != OutlookState.NotConfigured;
            lblPreScriptStatus.Enabled = state != OutlookState.NotConfigured;
        }

        private void SetPostScriptStatus(OutlookState state, string stateDescription)
        {
            picPostScriptStatus.SetSafe(() => picPostScriptStatus.Image = StateToImage(state));

            SetLinkLabel(lblPostScriptStatus, stateDescription);
            lblPostScript.Enabled = state != OutlookState.NotConfigured;
            lblPostScriptStatus.Enabled = state != OutlookState.NotConfigured;
        }

        /// <summary>
        /// Skipped shares the info icon used for neutral messages; unlisted states fall back to the
        /// ok icon.
        /// </summary>
        private static Bitmap StateToImage(OutlookState state)
        {
            switch (state)
            {
                case OutlookState.Success:
                    return OutlookAgent.Properties.Resources.ok;
                case OutlookState.Error:
                    return OutlookAgent.Properties.Resources.error;
                case OutlookState.Warning:
                    return OutlookAgent.Properties.Resources.warning;
                case OutlookState.Skipped:
                    return OutlookAgent.Properties.Resources.info;
                case OutlookState.InProgress:
                    return OutlookAgent.Properties.Resources.progress;
                case OutlookState.NotStarted:
                    return OutlookAgent.Properties.Resources.not_started;
                case OutlookState.NotConfigured:
                    return OutlookAgent.Properties.Resources.not_started_grey;
                default:
                    return OutlookAgent.Properties.Resources.ok;
            }
        }

        /// <summary>
        /// Common end-of-step UI: subtitle and user-action text are replaced only when not blank.
        /// ProcessReturnedSuccess picks the outcome: success logs logMessage and hides Retry,
        /// failure logs the error summary instead, shows the warning icon, and shows Retry only
        /// when allowRetry is true.
        /// </summary>
        private void GeneralComplete(string logMessage, string subtitle = "", string useraction = "", bool allowRetry = true)
        {
            if (!String.IsNullOrWhiteSpace(subtitle))
            {
                this.SetSafe(() => lblProgressSubtitle.Links.Clear());
                this.SetSafe(() => lblProgressSubtitle.Text = subtitle);
            }

            if (!String.IsNullOrWhiteSpace(useraction))
            {
                this.SetSafe(() => lblUserActionText.Links.Clear());
                this.SetSafe(() => lblUserActionText.Text = useraction);
                this.SetSafe(() => lblUserActionIcon.Image = OutlookAgent.Properties.Resources.info);
            }

            if (ProcessReturnedSuccess)
            {
                Log.Information(logMessage);
                this.SetSafe(() => ProgressPane_Secondary_RestartButton.Visible = false);
            }
            else
            {
                Log.Information(Resources.CompleteErrors);
                    this.SetSafe(() => lblUserActionIcon.Image = OutlookAgent.Properties.Resources.warning);
                    this.SetSafe(() => ProgressPane_Secondary_RestartButton.Enabled = allowRetry);
                    this.SetSafe(() => ProgressPane_Secondary_RestartButton.Visible = allowRetry);
            }
        }

        #endregion

        #endregion

        #region Reconfiguration Thread

        /// <summary>
        /// Cleared before each helper starts and set by BitAgentExited; ConfigureODB also sets it.
        /// </summary>
        private bool StageCompleted { get; set; } = false;

        /// <summary>
        /// Polls every 500 ms until the helper has exited or ForceQuit is set; it returns in either
        /// case, so callers that care check ForceQuit afterwards.
        /// </summary>
        private void WaitForBitAgentToExit() {
            while (!StageCompleted && !ForceQuit.WaitOne(0))
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Builds the helper command line from the current ProgramArguments and profile name and
        /// starts it. With bWait the process becomes m_ProfileProcess, whose Exited event sets
        /// StageCompleted; without it the process goes to the PST slot when a stage override is
        /// given, else the MSG slot, killing any earlier process in that slot. Exceptions are
        /// logged and shown, not rethrown.
        /// </summary>
        private void StartBitAgentWithArgs(bool bWait = true, ConfigurationStages OverRideConfigStage = ConfigurationStages.ParseArgs)
        {
            try
            {
                List<ProcessArg> procArgs = new List<ProcessArg>();
                HelperExt.AddArg(procArgs, "o", this.ProfileName);
                HelperExt.AddArg(procArgs, "i", m_ProgramArgs.Identity);
                HelperExt.AddArg(procArgs, "u", m_ProgramArgs.UserName);
                HelperExt.AddArg(procArgs, "a", m_ProgramArgs.Address);
                HelperExt.AddArg(procArgs, "l", m_ProgramArgs.LogFilePath);
                HelperExt.AddArg(procArgs, "ll", m_ProgramArgs.LogLevel.ToString());
                HelperExt.AddArg(procArgs, "d", true.ToString());
                HelperExt.AddArg(procArgs, "ms", m_ProgramArgs.MigrateSignatures.ToString());
                HelperExt.AddArg(procArgs, "aa", m_ProgramArgs.AadAuthority);
                HelperExt.AddArg(procArgs, "ee", m_ProgramArgs.ExchangeEndpoint);
                HelperExt.AddArg(procArgs, "adal", m_ProgramArgs.Adal.ToString());
                HelperExt.AddArgOpt(procArgs, "tuid", m_ProgramArgs.TargetUserObjectId);
                HelperExt.AddArgOpt(procArgs, "ttid", m_ProgramArgs.TargetTenantId);
                HelperExt.AddArgOpt(procArgs, "suid", m_ProgramArgs.SourceUserObjectId);
                // pa is left out, not sent empty, when there is no previous address.
                if (!string.IsNullOrEmpty(m_ProgramArgs.PreviousAddress))
                {
                    HelperExt.AddArg(procArgs, "pa", m_ProgramArgs.PreviousAddress);
                }
                // wu carries the stage number; ParseArgs as the override means use m_ConfigStage,
                // e.g. during the Outlook step (int)OutlookProfile is sent.
                if (OverRideConfigStage == ConfigurationStages.ParseArgs)
                {
                    HelperExt.AddArg(procArgs, "wu", ((int)m_ConfigStage).ToString());
                } else {
                    HelperExt.AddArg(procArgs, "wu", ((int)OverRideConfigStage).ToString());
                }
                HelperExt.AddArgOpt(procArgs, "stid", m_ProgramArgs.SourceTenantId);
                HelperExt.AddArgOpt(procArgs, "stn", m_ProgramArgs.SourceTenantName);
                HelperExt.AddArgOpt(procArgs, "ttn", m_ProgramArgs.TargetTenantName);
                HelperExt.AddArg(procArgs, "unlinksourceonedrive", m_ProgramArgs.UnlinkSourceOneDrive.ToString());
                HelperExt.AddArgOpt(procArgs, "onedrivelocalfolderlocation", m_ProgramArgs.OneDriveLocalFolderLocation.ToString());
                HelperExt.AddArg(procArgs, "previoususername", m_ProgramArgs.PreviousUserName);
                HelperExt.AddArg(procArgs, "removesourceoutlookprofile", m_ProgramArgs.RemoveSourceOutlookProfile.ToString());
                HelperExt.AddArgOpt(procArgs, "sourceprofilename", m_ProgramArgs.SourceProfileName);
                // Cleared before Start so only an exit from this run releases
                // WaitForBitAgentToExit.
                StageCompleted = false;
                AgentProcess profileProcess = new AgentProcess();

                if (bWait)
                {
                    m_ProfileProcess = profileProcess;
                    m_ProfileProcess.Exited += BitAgentExited;
                    m_ProfileProcess.Start(procArgs, true);
                }
                else
                {
                    if (OverRideConfigStage != ConfigurationStages.ParseArgs)
                    {
                        if (PSTAgentProcess != null)
                        {
                            PSTAgentProcess.Kill();
                        }
                        PSTAgentProcess = profileProcess;
                    }
                    else
                    {
                        if (MSGAgentProcess != null)
                        {
                            MSGAgentProcess.Kill();
                        }
                        MSGAgentProcess = profileProcess;
                    }

                    profileProcess.Start(procArgs, bWait);
                }
            }
            catch (Exception exa)
            {
                Log.Error(exa);
                ShowErrorMessageBox(exa.ToString());
            }
        }

        /// <summary>
        /// Maps negative exit codes, combines the code with createProfileLogSuccessful into
        /// ProcessReturnedSuccess, and records whether Outlook post-processing is needed.
        /// StageCompleted is set last so WaitForBitAgentToExit only returns once the other fields
        /// are written.
        /// </summary>
        private void BitAgentExited(object sender, EventArgs e)
        {
            try
            {
                if (m_ProfileProcess.ExitCode < 0) // In windows terminating with unhadled exception
                {
                    if (m_ConfigStage == ConfigurationStages.OutlookProfile)
                    {
                        ProfileProcessExitCode = (int)ExitCodes.PostOutlookLaunchProcessingRequired; // That's means MAPI Profile configured at this stage correctly!
                    }
                    else
                    {
                        ProfileProcessExitCode = (int)ExitCodes.Success;
                    }
                }
                else
                {
                    ProfileProcessExitCode = m_ProfileProcess.ExitCode;
                }
                // Unsubscribing and clearing the field lets a later StartBitAgentWithArgs install
                // a fresh process and handler.
                m_ProfileProcess.Exited -= BitAgentExited;
                m_ProfileProcess = null;

                ProcessReturnedSuccess = AgentLibUtils.IsExitCodeSuccess((ExitCodes)ProfileProcessExitCode) && createProfileLogSuccessful;

                Log.Information($"Bit agent exited {ProfileProcessExitCode}");
                if ((m_ConfigStage == ConfigurationStages.OutlookProfile) && (ProfileProcessExitCode == (int)ExitCodes.PostOutlookLaunchProcessingRequired))
                {
                    // Outlook profile post processing is required
                    Log.Verbose("Setting OutlookPostProcessingRequired flag to true");
                    OutlookPostProcessingRequired = true;
                }
                StageCompleted = true;
            }
            catch (Exception exa)
            {
                Log.Error(exa);
                ShowErrorMessageBox(exa.ToString());
            }
        }

        #region ODB Registry Wait Timer

        /// <summary>
        /// Starts a one-shot 5-second check for the OneDrive registry. odbConfigCheckDone is reset first, so a
        /// signal left from the previous wait does not release ProcessODBComplete at once.
        /// </summary>
        private void StartODBConfigWait()
        {
            odbConfigCheckDone.Reset();
            if (odbConfigCheckTimer == null)
            {
                odbConfigCheckTimer = new System.Timers.Timer();
                odbConfigCheckTimer.Interval = 5000;
                odbConfigCheckTimer.Elapsed += OdbConfigCheckTimer_Elapsed;
                odbConfigCheckTimer.AutoReset = false;
            }
            odbConfigCheckTimer.Start();
        }

        /// <summary>
        /// The timer is one-shot, so each miss restarts it for another 5 s; a hit sets the flag
        /// before signalling odbConfigCheckDone, so the waiter reads true when it wakes.
        /// </summary>
        private void OdbConfigCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            odbConfigCheckTimer.Stop();
            Log.Information(Resources.WaitingForComplete);
            if (ODBConfiguration.IsODBConfiguredForThisCID(m_ProgramArgs.TargetUserObjectId))
            {
                bODBRegistryUpdateComplete = true;
                odbConfigCheckDone.Set();
                odbConfigCheckTimer.Close();
            }
            else
            {
                odbConfigCheckTimer.Start();
            }
        }

        /// <summary>
        /// Stops the timer on the UI thread, marshalled through lblProgressIcon, and sets odbConfigCheckDone so
        /// no waiter stays blocked. With BeginInvoke the cleanup may happen after the caller has
        /// moved on.
        /// </summary>
        private void OdbConfigCheckTimer_Abandon()
        {
            if (lblProgressIcon.InvokeRequired)
            {
                lblProgressIcon.BeginInvoke(new VoidDelegate(OdbConfigCheckTimer_Abandon));
                return;
            }
            if (odbConfigCheckTimer != null)
            {
                odbConfigCheckTimer.Stop();
                odbConfigCheckTimer.Elapsed -= OdbConfigCheckTimer_Elapsed;
                odbConfigCheckTimer.Close();
            }
            odbConfigCheckDone.Set();
        }

        #endregion

        /// <summary>
        /// At this point, the user was able to log onto Outlook, which means that the
        /// password was valid for the profile, now we need to make sure that the domain
        /// join section has been created. If so, clean it up and prepare to complete
        /// </summary>
        /// <returns></returns>
        private bool WaitUntilProfileIsReady(ManualResetEvent quit)
        {
            // Polls IsMSEMSDone every 5 s until it is true, returning true, or quit is set,
            // returning false. dtLastMessage starts at MinValue so the first pass logs at once,
            // then at most once a minute.
            const int sleepTime = 5;
            DateTime dtLastMessage = DateTime.MinValue;

            while (true)
            {
                if (quit.WaitOne(0))
                {
                    break;
                }
                if (ProfileRoutines.IsMSEMSDone(m_ProgramArgs.Address, ProfileName))
                {
                    return true;
                }
                if (DateTime.UtcNow - dtLastMessage >= TimeSpan.FromMinutes(1.0))
                {
                    Log.Information($"Waiting for Outlook to be signed in and profile creation completed.");
                    dtLastMessage = DateTime.UtcNow;
                }

                Thread.Sleep(TimeSpan.FromSeconds(sleepTime));
            }
            return false;
        }

        /// <summary>
        /// Needs the profile section to be ready, then runs the helper in the FixProfile stage and
        /// waits for it. Returns false when the section is missing or an exception occurs, and true
        /// once the helper has been waited on, whatever its exit code.
        /// </summary>
        private bool FixProfile()
        {
            Log.Verbose("FixProfile started");
            try
            {
                // Copies the generated profile name into the arguments before the helper is
                // started.
                m_ProgramArgs.ProfileName = ProfileName;
                if (ProfileRoutines.IsMSEMSDone(m_ProgramArgs.Address, ProfileName))
                {
                    StartBitAgentWithArgs(true, ConfigurationStages.FixProfile);
                    WaitForBitAgentToExit();
                }
                else
                {
                    Log.Warning("FixProfile: failed to fix Outlook profile because MSEMS section is not ready");
                    return false;
                }
            }
            catch (Exception exa)
            {
                Log.Error(exa);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Set by the Retry button; RunWorkflow clears it at the start of each run and reads it in
        /// its finally block.
        /// </summary>
        private bool RunRetry { get; set; } = false;

        /// <summary>
        /// Runs the pending steps in this order: pre-script, licensing, Outlook, OneDrive, Teams,
        /// post-script, each skipped when not pending. After a step, if anything is still pending,
        /// WaitUserAction holds until Next (continue) or a quit (return). The finally block may
        /// launch Outlook late, logs the summary, sends results unless a retry is queued, shows
        /// Finish on success, offers a reboot, cleans autostart values and, on Retry, calls
        /// RunWorkflow again on the same thread.
        /// </summary>
        private void RunWorkflow() {
            bool success = false;
            RunRetry = false;
            bool bRestartOutlookAndTreatProfile = false;
            // ForceQuit stays set after a cancel or Retry; resetting it here lets this run's waits
            // block again.
            ForceQuit.Reset();

            try
            {
                Log.Information($"[{m_ProgramArgs.PreviousAddress}]-{Resources.AppTitleDesktopLog}");
                // Bold out the account
                this.SetSafe(() => lblAccount.Font = new Font(lblAccount.Font, lblAccount.Font.Style ^ FontStyle.Bold));

                // RunPreProcessing gives false when the workflow should pause; a Next click then
                // lets the run continue, and only a quit ends it. E.g. scripts disabled: the
                // skipped state shows, the user clicks Next and licensing starts.
                if(!RunPreProcessing() && WaitUserAction()) {
                    return;
                }

                if (IsLicensePending())
                {
                    m_ConfigStage = ConfigurationStages.LicenseCleanup;
                    StartLicenseConfig();
                    OperationResult result = LicenseRoutines.RunMSLicenseCleanup();
                    // Only Success or Error come out here; Skipped is set earlier in SetToDo, when
                    // the licensing service is not running.
                    LicenseSuccess = (result.Result == OperationOutcome.Success) ? OutlookState.Success : OutlookState.Error;
                    
                    ProcessLicenseComplete(result);
                    if (IsAnyStepPending() && WaitUserAction()) {
                        return;
                    }
                }

                if (IsOutlookPending())
                {
                    m_ConfigStage = ConfigurationStages.OutlookProfile;
                    PrepareToStartOutlookConfig();
                    OperationResult? result = null;
                    Log.Information(Resources.StartingOutlookConfigurationLog);

                    // When both clients were chosen, the classic path below replaces this result
                    // and ProcessReturnedSuccess.
                    if (NewOutlookIsActive)
                    {
                        result = this.NewOutlookOps.ReconfigureOutlookForNewUser(m_ProgramArgs, CancelTokenSource.Token);
                        ProcessReturnedSuccess = result.Value.Result == OperationOutcome.Success;
                    }

                    if (ClassicOutlookIsActive)
                    {
                        StartBitAgentWithArgs(true, ConfigurationStages.ParseArgs);
                        WaitForBitAgentToExit();
                        // A quit while the helper ran returns without completing the step; the
                        // finally block still logs and may send results.
                        if (ForceQuit.WaitOne(0)) {
                            return;
                        }
                        if (ProcessReturnedSuccess)
                        {
                            // With OneDrive still to do, the Outlook launch is held until the
                            // finally block, after ConfigureODB, which may wait for Outlook to be
                            // closed.
                            if (IsODBPending())
                            {
                                bRestartOutlookAndTreatProfile = true;
                            }
                            else
                            {
                                StartOutlookAndTreatProfileWhenReady();
                            }
                        }
                        else
                        {
                            Log.Verbose("Bit agent didn't return success");
                        }
                        // The step result comes from the exit code recorded by BitAgentExited.
                        result = AgentLibUtils.ConvertToOperationResult(ProfileProcessExitCode);
                    }
                    ProcessOutlookComplete(result.Value);
                    if (IsAnyStepPending() && WaitUserAction()) {
                        return;
                    }
                }

                if (IsODBPending())
                {
                    m_ConfigStage = ConfigurationStages.ODBProfile;
                    OperationResult result = ConfigureODB();
                    // OneDrive is started again only when more than one instance had been running;
                    // a single instance stays closed here.
                    if (RunningOneDriveInstances > 1)
                    {
                        ODBConfiguration.RunOneDrive();
                    }
                    if (result.Result == OperationOutcome.Failure && result.ErrorMessage == ODBConfigurationErrors.ErrorRebootRequired)
                    {
                        // A pending reboot ends the run early but counts as success, so the
                        // finally block shows Finish and offers the restart.
                        success = true;
                        return;
                    }
                    if (IsAnyStepPending() && WaitUserAction()) {
                        return;
                    }
                }

                if (IsTeamsPending())
                {
                    m_ConfigStage = ConfigurationStages.TeamsProfile;

                    // If Outlook app isn't being configured, and no office app is being configured,
                    // we still need to perform the workplace join credentials cleanup.
                    if (!this.DoOutlookApp && !this.DoLicense)
                    {
                        OperationResult result = LicenseRoutines.WorkplaceJoinedCredentialsCleanUp();

                        // A failed cleanup marks Teams Skipped, which the check below uses to skip
                        // the Teams reconfiguration.
                        if (result.Result != OperationOutcome.Success)
                        {
                            this.SetTeamsStatus(OutlookState.Skipped, Resources.ReconfigurationSkipped);
                            this.TeamSuccess = OutlookState.Skipped;
                            this.TeamsMessage = TeamsConfigurationErrors.ErrorWpjCleanupFailed;
                        }
                    }

                    if (TeamSuccess != OutlookState.Skipped)
                    {
                        StartTeamsConfig();
                        ProfileResults result = TeamsConfiguration.ReconfigureTeamsForNewUser(m_ProgramArgs, CancelTokenSource.Token);
                        ProcessTeamsComplete(AgentLibUtils.ConvertToOperationResult(result));
                    }

                    if (IsAnyStepPending() && WaitUserAction()) {
                        return;
                    }
                }

                // RunPostProcessing gives false only when scripts are disabled; the user must
                // still click Next before success is set, or quit.
                if(!RunPostProcessing() && WaitUserAction()) {
                    return;
                }
                success = true;
            }
            finally
            {
                // Deferred launch from the Outlook step; it runs even when a later step failed or
                // was quit, and WaitUntilProfileIsReady gives up at once when ForceQuit is set.
                if (bRestartOutlookAndTreatProfile)
                {
                    this.StartOutlookAndTreatProfileWhenReady();  // This only happens when ODB is active
                }

                SetNoActiveStep();
                LogResultSummary();
                // A retry skips the report; the repeated run sends its own when it ends.
                if (!RunRetry) {
                    SendResults();
                }
                if (success)
                {
                    SetCompletePanel();
                }


                // AskUserToRebootNow shows a modal restart dialog; Yes starts the system restart
                // and closes the form.
                if (RebootRequired && AskUserToRebootNow())
                {
                    RebootInventory.InitiateSystemRestart();
                    Close();
                }

                // Autostart values are removed after every run started by the reboot autostart,
                // whatever its outcome.
                if (m_ProgramArgs.RebootAutostart)
                {
                    CleanupAfterAutostart();
                }

                // Each Retry adds one more nested call on the same workflow thread.
                if (RunRetry)
                {
                    RunWorkflow();
                }
            }
        }

        /// <summary>
        /// Opens classic Outlook on the new profile, asks the user to sign in and waits for the
        /// profile section; then runs FixProfile and, when needed, post-processing or
        /// source-profile removal. Whatever happened, it ends by showing OutlookSuccess with the
        /// completed text and calling GeneralComplete.
        /// </summary>
        private void StartOutlookAndTreatProfileWhenReady()
        {
            this.OutlookOps.LaunchOutlookWithProfile(this.ProfileName);
            m_ConfigStage = ConfigurationStages.OutlookProfile;
            SetActiveStep(lblOutlook, picOutlookStatus, 2);
            SetTopPanelText(OutlookState.Warning,Resources.SignInToOutlook);
            this.SetSafe(() => FlashWindow.FlashWindowEx(this));
            SetBottomPanelText(Resources.ConfiguringOutlookText);
            SetButtonsToRunState();
            if (WaitUntilProfileIsReady(ForceQuit))
            {
                SetTopPanelText(OutlookState.Skipped, string.Format(Resources.ReconfigurationInProgress, "Outlook"));
                SetOutlookStatus(OutlookState.InProgress, Resources.InProgressText);

                FixProfile();

                // Post-processing also runs just to remove the source profile, even when no
                // post-processing was flagged by the helper.
                if (OutlookPostProcessingRequired || m_ProgramArgs.RemoveSourceOutlookProfile)
                {
                    DoOutlookPostProcessing();
                } else
                {
                    Log.Verbose("Skipping Outlook post processing. OutlookPostProcessingRequired = {0}, RemoveSourceOutlookProfile = {1}", OutlookPostProcessingRequired.ToString(), m_ProgramArgs.RemoveSourceOutlookProfile.ToString());
                }
            }
            else
            {
                Log.Warning($"StartOutlookAndTreatProfileWhenReady: failed to await for Outlook profile");
            }

            SetOutlookStatus(OutlookSuccess, Resources.CompletedText);
            GeneralComplete(Resources.SuccessTitle, $"{Resources.UseNewEmailAddress} '{m_ProgramArgs.Address}'", Resources.ChooseNextToContinue);
        }

        /// <summary>
        /// Runs the PowerShell script configured to be executed before the reconfiguration steps.
        /// </summary>
        /// <returns>false when the workflow should wait for the user or stop</returns>
        private bool RunPreProcessing()
        {
            // A null IsPSScriptingEnabled, meaning unknown, does not block; only an explicit false
            // skips. The execution mode picks the runner: LocalSystem goes through the IPC service
            // and needs it to pass IsValid, LoggedInUser runs in this user's session, and a null
            // or other mode fails.
            if (IsPreProcessingPending())
            {
                OperationResult result;
                if (IsPSScriptingEnabled == false)
                {
                    PreProcessingState = OutlookState.Skipped;
                    Log.Warning("Running scripts is disabled on this computer. Skipping PreProcessing script step.");
                    Log.Warning("Consider changing the PowerShell execution policy then restart the Desktop Update Agent.");
                    PreProcessingComplete($"{Resources.RunningScriptsIsDisabled} {Resources.ChangeExecPolicyAndRestart}");
                    PreScriptMessage = "RunningScriptsIsDisabled";
                    return false;
                }

                Log.Verbose("PreProcessing script step");
                m_ConfigStage = ConfigurationStages.PreProcessingScript;
                StartPreProcessingScript();
                switch (PreProcessingExecutionMode)
                {
                    case PowershellExecutionType.LocalSystem:
                        if (IpcWrapper.IsValid().Result == OperationOutcome.Success)
                        {
                            result = IpcWrapper.RunPreOrPostPowerShellScript(PowerShellPreOrPost.Pre, m_ProgramArgs);
                        }
                        else
                        {
                            result = OperationResult.Failure("Service OnDemand Desktop Update Agent Licensing is not running.");
                            PreScriptMessage = "ServiceIsNotRunning";
                        }
                        break;
                    case PowershellExecutionType.LoggedInUser:
                        result = (OperationResult)ScriptRoutines.RunPreOrPostPowerShellScript(PowerShellPreOrPost.Pre, m_ProgramArgs);
                        break;
                    default:
                        result = OperationResult.Failure($"Unsupported execution mode for pre processing PowerShell script: {PreProcessingExecutionMode}");
                        break;
                }

                if (result.Result == OperationOutcome.Failure)
                {
                    PreProcessingState = OutlookState.Error;
                    if (!String.IsNullOrWhiteSpace(result.ErrorMessage))
                    {
                        Log.Error(result.ErrorMessage);
                        PreScriptMessage = result.ErrorMessage;
                    }
                    // With StopOnPreProcessingScriptError true this returns false, so RunWorkflow
                    // pauses before licensing; otherwise the failure is shown and the run goes on
                    // after the usual Next.
                    if (StopOnPreProcessingScriptError == true)
                    {
                        Log.Warning($"Pre-process script execution failed. Stop on pre-process script error is configured: '{StopOnPreProcessingScriptError.GetValueOrDefault()}'");
                        PreProcessingComplete(result.ErrorMessage);
                        return false;
                    }
                }
                else
                {
                    PreProcessingState = OutlookState.Success;
                }
                PreProcessingComplete(result.ErrorMessage);
                // A quit here returns false, and RunWorkflow's own WaitUserAction then returns at
                // once because ForceQuit stays set.
                if (IsAnyStepPending() && WaitUserAction())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the PowerShell script configured to be executed after the reconfiguration steps.
        /// </summary>
        /// <returns>false when the workflow should wait for the user or stop</returns>
        private bool RunPostProcessing()
        {
            // Same runner choice as RunPreProcessing. When any step has failed and
            // IgnoreErrorBeforePostProcessingScript is true, the script is not run and is marked
            // Skipped; a script failure never stops the run, it only sets Error.
            if (IsPostProcessingPending())
            {
                if (IsPSScriptingEnabled == false)
                {
                    PostProcessingState = OutlookState.Skipped;
                    Log.Warning("Running scripts is disabled on this computer. Skipping PostProcessing script step.");
                    Log.Warning("Consider changing the PowerShell execution policy then restart the Desktop Update Agent.");
                    PostProcessingComplete($"{Resources.RunningScriptsIsDisabled} {Resources.ChangeExecPolicyAndRestart}");
                    PostScriptMessage = "RunningScriptsIsDisabled";
                    return false;
                }

                if (IsAnyStepFailed() && IgnoreErrorBeforePostProcessingScript == true)
                {
                    SetPostScriptStatus(OutlookState.Skipped, Resources.ReconfigurationSkipped);
                    PostProcessingState = OutlookState.Skipped;
                    Log.Warning($"Post-process script not executed due to preceding step failures. Ignore errors before post-process script error is configured to: '{IgnoreErrorBeforePostProcessingScript.GetValueOrDefault()}'");
                }
                else
                {
                    Log.Verbose("PostProcessing script step");
                    m_ConfigStage = ConfigurationStages.PostProcessingScript;
                    OperationResult result = OperationResult.Success();
                    StartPostProcessingScript();
                    switch (PostProcessingExecutionMode)
                    {
                        case PowershellExecutionType.LocalSystem:
                            if (IpcWrapper.IsValid().Result == OperationOutcome.Success)
                            {
                                result = IpcWrapper.RunPreOrPostPowerShellScript(PowerShellPreOrPost.Post, m_ProgramArgs);
                            }
                            else
                            {
                                result = OperationResult.Failure("Service OnDemand Desktop Update Agent Licensing is not running.");
                                PostScriptMessage = "ServiceIsNotRunning";
                            }
                            break;
                        case PowershellExecutionType.LoggedInUser:
                            result = (OperationResult)ScriptRoutines.RunPreOrPostPowerShellScript(PowerShellPreOrPost.Post, m_ProgramArgs);
                            break;
                        default:
                            result = OperationResult.Failure($"Unsupported execution mode for post processing PowerShell script: {PostProcessingExecutionMode}");
                            break;
                    }

                    if (result.Result == OperationOutcome.Failure)
                    {
                        PostProcessingState = OutlookState.Error;
                        if (!String.IsNullOrWhiteSpace(result.ErrorMessage))
                        {
                            Log.Error(result.ErrorMessage);
                            PostScriptMessage = result.ErrorMessage;
                        }
                    }
                    else
                    {
                        PostProcessingState = OutlookState.Success;
                    }
                    PostProcessingComplete(result.ErrorMessage);
                }
            }
            // True after a run, a skip or a failure alike; only disabled scripting gives false.
            return true;
        }

        #endregion

        #region Network Responses

        /// <summary>
        /// Retrieve the data from the API Server
        /// </summary>
        /// <param name="emailAddresses">Email addresses to retrieve data for</param>
        /// <returns></returns>
        private async Task<List<SwitchAppsOptionsWithPreviousRunsProxy>> RequestUserPropertiesAsync(IEnumerable<string> emailAddresses)
        {
            // Sends every address in one request with the agent version and host FQDN; the
            // response holds the options for the addresses the API knows. Request and response are
            // logged as indented JSON.
            var apiRequest = GetApiRequest();

            var apiCall = new GetSwitchAppsOptionsRequest
            {
                UserEmails = emailAddresses.ToList(),
                AgentVersion = Application.ProductVersion,
                Hostname = NetworkRoutines.GetHostFQDN()
            };

            Log.Information("ODM endpoint: " + AccessToken.DuaEndpoint);
            Log.Information("Getting user properties from ODM: " + JsonConvert.SerializeObject(apiCall, Formatting.Indented));
            var response = await apiRequest.GetSwitchAppsOptionsListAsync(AccessToken.OrganizationId, apiCall, this.AccessToken.TokenId);
            Log.Verbose("ODM response: " + JsonConvert.SerializeObject(response, Formatting.Indented));
            return response;
        }

        /// <summary>
        /// Read in LoadData; GetApiRequest and SendResults use its organization id and token id, so
        /// they rely on LoadData having run.
        /// </summary>
        private ObvaTro.DUA.AccessToken.DuaAccessToken AccessToken { get; set; }

        //Update ready to start
        private void LoadData()
        {
            // Runs on the BackgroundWorker thread, so waiting on the API call with
            // GetAwaiter().GetResult() blocks only that thread. An expired token is only logged
            // and the call is still made; any exception is logged and a backend error is shown,
            // leaving SwitchAppsOptions as it was.
            try
            {
                if (DiscoveredEmailAddresses.Count <= 0)
                {
                    return;
                }

                AccessToken = DuaAppReg.ReadSecuredAccessToken();

                if (AccessToken.ExpirationDate < DateTime.Today)
                {
                    Log.Verbose("DUA access token has expired.");
                }

                SwitchAppsOptions = RequestUserPropertiesAsync(DiscoveredEmailAddresses).GetAwaiter().GetResult();

                (DsregStatus jStatus, bool? isPSScriptingEnabled) = GetDSRegStatus.GetStatus();
                JoinStatus = jStatus;
                IsPSScriptingEnabled = isPSScriptingEnabled;

                if (JoinStatus != null)
                {
                    Log.Verbose("Dsregcmd status:");
                    Log.Verbose(string.Format("{0,16} : {1}", nameof(JoinStatus.AzureAdJoined), JoinStatus.AzureAdJoined));
                    Log.Verbose(string.Format("{0,16} : {1}", nameof(JoinStatus.DomainJoined), JoinStatus.DomainJoined));
                    Log.Verbose(string.Format("{0,16} : {1}", nameof(JoinStatus.EnterpriseJoined), JoinStatus.EnterpriseJoined));
                    Log.Verbose(string.Format("{0,16} : {1}", nameof(JoinStatus.WorkplaceJoined), JoinStatus.WorkplaceJoined));
                    Log.Verbose(string.Format("{0,16} : {1}", nameof(JoinStatus.IsDeviceJoined), JoinStatus.IsDeviceJoined));
                    Log.Verbose(string.Format("{0,16} : {1}", nameof(JoinStatus.IsUserAzureAD), JoinStatus.IsUserAzureAD));
                }
                else
                {
                    Log.Verbose("Dsregcmd could not be run.");
                }
            }
            catch (Exception exa)
            {
                Log.Error(exa);
                ShowErrorMessageBox(Resources.ProblemCommunicatingBackend);
            }
        }

        /// <summary>
        /// Runs through RunWorkerCompleted once LoadData ends, also after LoadData failed. With no
        /// options the Start button is disabled and the secondary button becomes Close; otherwise
        /// source emails are adjusted for domain moves, then several entries fill the combo box and
        /// the selection handler configures the chosen one, while a single entry is configured here
        /// directly.
        /// </summary>
        private void LoadDataCompleted()
        {
            try
            {
                this.SetSafe(() => lblAccount.Text = Resources.AccountInfo);

                if (!SwitchAppsOptions.Any())
                {
                    ConfigPane_StartButton.Enabled = false;
                    this.SetSafe(() => lblAddressHint.Text = "");
                    this.SetSafe(() => lblProgressSubtitle.Text = "");
                    this.SetSafe(() => SetButtonText(ProgressPane_Secondary_CancelButton,ButtonStates.Close));
                    Log.Information($"No tasks were configured for any discovered profile.");
                    this.SetSafe(() => lblUserActionText.Text = Resources.NoAgentMessages);
                    return;
                }

                var sourceProfiles = this.OutlookOps.FindAccounts().Concat(this.NewOutlookOps.FindAccounts());
                // Entries are changed in place before binding, so the combo box shows the adjusted
                // SourceEmail.
                SwitchAppsOptions.ForEach(s => FixSourceEmailDuringDomainMove(s, sourceProfiles));

                if (SwitchAppsOptions.Count > 1) {
                    cbProfileNames.Visible = true;
                    tbEmailAddress.Visible = false;
                    cbProfileNames.DataSource = SwitchAppsOptions;
                }
                else
                {
                    cbProfileNames.Visible = false;
                    tbEmailAddress.Visible = true;
                    // UpdateProgramArgs looks up the entry whose SourceEmail equals this address.
                    m_ProgramArgs.PreviousAddress = SwitchAppsOptions.Single().SourceEmail;
                    if (!UpdateProgramArgs())
                    {
                        SetContinue(false);
                    }
                    else
                    {
                        tbEmailAddress.Text = m_ProgramArgs.PreviousAddress;

                        // All versions of the message will have the same tasks specified
                        SetToDo(SwitchAppsOptions.Single());

                        UpdateStartButton();
                    }
                }
            }
            catch (Exception exa)
            {
                Log.Error(exa);
                ShowErrorMessageBox(exa.Message);
            }
        }

        /// <summary>
        /// When the source email is not among the local Outlook accounts but the target email is,
        /// the account is treated as a domain move and the target email is used as the source.
        /// </summary>
        /// <param name="userProperties"></param>
        private void FixSourceEmailDuringDomainMove(SwitchAppsOptionsWithPreviousRunsProxy userProperties, IEnumerable<string> sourceProfiles)
        {
            // Both checks ignore case; when neither address is found, the entry keeps its
            // SourceEmail and a warning lists the accounts that were found.
            if(!sourceProfiles.Contains(userProperties.SourceEmail, StringComparer.OrdinalIgnoreCase))
            {
                Log.Information($"ODM response SourceEmail ({userProperties.SourceEmail}) address could not be found among Outlook profiles.");
                if(sourceProfiles.Contains(userProperties.TargetEmail, StringComparer.OrdinalIgnoreCase))
                {
                    Log.Information($"ODM response TargetEmail address was found among Outlook profiles. Assuming domain move scenario. SourceEmail = {userProperties.TargetEmail}.");
                    userProperties.SourceEmail = userProperties.TargetEmail;
                }
                else
                {
                    Log.Warning($"ODM response TargetEmail address ({userProperties.TargetEmail}) could not be found among Outlook profiles: {string.Join(", ", sourceProfiles)}");
                }
            }
        }

        /// <summary>
        /// On load, if a reboot decision is stored and the last reboot was at or before it, the user
        /// must reboot first and the form closes. After an autostart reboot, only the account saved
        /// in "SelectedAccount" is used.
        /// </summary>
        private void AgentWizardForm_Load(object sender, EventArgs e)
        {
            this.SetSafe(() => lblProgressSubtitle.Text = Resources.AppSubTitleDesktop);

            // MinValue means no restart decision is stored. If the last boot was at or before the
            // stored decision time, the machine has not restarted since, so the user is told to
            // restart first and the form closes.
            var rebootDecisionTime = RebootInventory.GetRebootDecisionTime();
            if (rebootDecisionTime != DateTime.MinValue && RebootInventory.GetLastRebootTime().ToUniversalTime() <= rebootDecisionTime)
            {
                MessageBox.Show(Owner, Resources.AskToRebootBeforeLaunch, Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }

            // Gather the email addresses
            if (m_ProgramArgs.RebootAutostart)
            {
                // After an autostart only the saved account is processed; an empty value leaves
                // the list empty, so the form closes below.
                var address = DuaAppReg.GetStringValue("SelectedAccount");
                if (!string.IsNullOrEmpty(address))
                {
                    DiscoveredEmailAddresses.Add(address);
                }
            }
            else
            {
                DiscoveredEmailAddresses = GatherRegistryAccounts();
            }

            if (DiscoveredEmailAddresses.Count <= 0)
            {
                Log.Warning($"{Resources.NoEmailAddresses}");
                Close();
                return ;
            }
	        // LoadData runs on a worker thread; in Windows Forms, RunWorkerCompleted is raised on
	        // the thread that started the worker, here the UI thread, so LoadDataCompleted can
	        // touch controls.
	        BackgroundWorker = new BackgroundWorker();
		
			// Work with the API in the background
			BackgroundWorker.DoWork += (sndr, ea) => {
				LoadData();
			};
			BackgroundWorker.RunWorkerCompleted += (sndr, ea) => {
                LoadDataCompleted();
			};
			BackgroundWorker.RunWorkerAsync();

            ProgressPane_Secondary_RestartButton.Text = Resources.BtnTextRetry;
            ConfigPane_StartButton.Text = Resources.BtnTextStart;
            SetButtonText(ProgressPane_Secondary_CancelButton,ButtonStates.Cancel);
            // Draws the initial status rows from the default flags; SetToDo redraws them once data
            // has loaded.
            ShowStatuses();
        }

        private List<string> GatherRegistryAccounts()
        {
            // Find Ol Profiles of any version
            var accounts = new List<string>();

            accounts.AddRange(OutlookOps.FindAccounts());
            accounts.AddRange(NewOutlookOps.FindAccounts());

            accounts.AddRange(TeamsConfiguration.FindAccounts());

            accounts.AddRange(ODBConfiguration.FindAccounts());
            accounts.AddRange(RegistryAccountsLocator.FindOfficeAccounts());
            accounts.AddRange(RegistryAccountsLocator.FindIdentityCRLAccounts());

            //early-on is fine to remove dups here so that incoming request list
            //can be shorter
            return accounts.Distinct().OrderBy(a => a).ToList();
        }

        #endregion

        /// <summary>
        /// Cancels the close whenever ShouldClose refuses.
        /// </summary>
        private void AgentWizardForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!ShouldClose())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Reselecting the current source address does nothing. A new choice resets every step
        /// state to NotStarted and clears Address and UserName, which makes UpdateProgramArgs
        /// reload all settings for the chosen entry.
        /// </summary>
        private void cbProfileNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            var profileEmailPairing = (SwitchAppsOptionsWithPreviousRunsProxy)cbProfileNames.SelectedItem;

            if (profileEmailPairing.SourceEmail.CompareIgnoreCase(m_ProgramArgs.PreviousAddress))
            {
                // Nothing changed
                return;
            }

            Log.Verbose($"Selected profile for {profileEmailPairing.SourceEmail}");
            OutlookSuccess = OutlookState.NotStarted;
            TeamSuccess = OutlookState.NotStarted;
            OneDriveSuccess = OutlookState.NotStarted;
            LicenseSuccess = OutlookState.NotStarted;
            PreProcessingState = OutlookState.NotStarted;
            PostProcessingState = OutlookState.NotStarted;
            m_ProgramArgs.Address = null;
            m_ProgramArgs.UserName = null;

            m_ProgramArgs.PreviousAddress = profileEmailPairing.SourceEmail;
            if (!UpdateProgramArgs())
            {
                SetContinue(false);
            }
            else
            {
                // Show result details for all steps
                SetContinue(true);
                SetToDo(profileEmailPairing);
                UpdateStartButton();
                cbProfileNames.Focus();
            }
        }

        /// <summary>
        /// Will update all Do* properties that mark what actions can and should be performed for the profile
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool SetToDo(SwitchAppsOptionsWithPreviousRunsProxy message)
        {
            if (String.Equals(message.SourceEmail, message.TargetEmail, StringComparison.OrdinalIgnoreCase))
            {
                // Source and target are coming out as the same email
                lblAddressHint.Text = string.Format(Resources.AddressRemainsHint, m_ProgramArgs.Address);
            }
            else
            {
                // A new email was returned so use it
                lblAddressHint.Text = string.Format(Resources.AddressHint, m_ProgramArgs.Address);
            }

            // Only a log line; the per-app checks below still run.
            if (!DoOutlookApp && !DoODBApp && !DoTeamsApp && !DoLicense && !RunPreProcessingScript && !RunPostProcessingScript)
            {
                Log.Verbose("No tasks were configured for this profile.");
            }

            if (!DoOutlookApp)
            {
                OutlookSuccess = OutlookState.NotStarted;
            }
            else
            {
                // No client installed gives NotInstalled; no accounts in either client drops the
                // step but leaves its state unchanged.
                if (!NewOutlookOps.IsOutlookInstalled() && !OutlookOps.IsOutlookInstalled())
                {
                    OutlookSuccess = OutlookState.NotInstalled;
                    DoOutlookApp = false;
                    OutlookMessage = "NotInstalled";
                    Log.Information("Outlook reconfiguration will be skipped because no Outlook client has been found");
                }
                if (!OutlookOps.FindAccounts().Any() && !NewOutlookOps.FindAccounts().Any())
                {
                    DoOutlookApp = false;
                    Log.Information("Outlook reconfiguration will be skipped because no Outlook accounts were dicovered");
                }
            }

            if (!DoTeamsApp)
            {
                TeamSuccess = OutlookState.NotStarted;
            }
            else
            {
                bool oldTeamsConfigured = new TeamsConfiguration().IsTeamsInstalledAndConfigured();
                bool newTeamsConfigured = new NewTeamsConfiguration().IsTeamsInstalledAndConfigured();
                if (!(oldTeamsConfigured || newTeamsConfigured))
                {
                    DoTeamsApp = false;
                    TeamSuccess = OutlookState.NotInstalled;
                    TeamsMessage = TeamsConfigurationErrors.ErrorNotInstalled;
                } else
                {
                    // On an Azure AD joined device only new Teams is reconfigured; classic Teams
                    // alone makes the step Skipped.
                    if (JoinStatus != null && JoinStatus.AzureAdJoined == true && newTeamsConfigured == false)
                    {
                        Log.Information($"Teams reconfiguration will be skipped because of {nameof(JoinStatus.AzureAdJoined)} == {JoinStatus.AzureAdJoined} and " +
                            "the New Teams client isn't installed");
                        DoTeamsApp = false;
                        TeamsMessage = TeamsConfigurationErrors.ErrorAzureAdJoinedDevice;
                        TeamSuccess = OutlookState.Skipped;
                    }
                    else
                    {
                        if (String.IsNullOrWhiteSpace(m_ProgramArgs.TargetUserObjectId))
                        {
                            DoTeamsApp = false;
                            TeamsMessage = TeamsConfigurationErrors.ErrorTargetUserObjectIdNotSet;
                            TeamSuccess = OutlookState.Skipped;
                            Log.Information("TargetUserObjectId is not set");
                        }
                    }
                }
            }

            if (!DoODBApp)
            {
                OneDriveSuccess = OutlookState.NotStarted;
            }
            else
            {
                // These checks run in sequence and later ones overwrite earlier ones, e.g. not
                // installed plus an empty TargetTenantId ends as Skipped with
                // ErrorTargetInfoIncomplete.
                ODBRegistry odbRegistry = new ODBRegistry();
                if (!odbRegistry.IsODBInstalled())
                {
                    OneDriveSuccess = OutlookState.NotInstalled;
                    DoODBApp = false;
                    OneDriveMessage = ODBConfigurationErrors.ErrorNotInstalled;
                    Log.Information("ODB reconfiguration will be skipped because no ODB client has been found");
                }
                // At least one of these identities most match the OneDrive configuration for the source email address to reconfigure.
                 bool shouldReconfigureODB = IsOneDriveConfiguredForSourceAccount(odbRegistry);

                if (DoODBApp && !shouldReconfigureODB)
                {
                    OneDriveSuccess = OutlookState.Skipped;
                    DoODBApp = false;
                    OneDriveMessage = ODBConfigurationErrors.ErrorNotConfigured;
                    Log.Verbose($"{Resources.ODBAccountConflictFormat}",$"({m_ProgramArgs.PreviousAddress}, {m_ProgramArgs.PreviousUserName}, {m_ProgramArgs.SourceUserObjectId})");
                }

                if (String.IsNullOrWhiteSpace(m_ProgramArgs.TargetTenantId))
                {
                    DoODBApp = false;
                    OneDriveSuccess = OutlookState.Skipped;
                    OneDriveMessage = ODBConfigurationErrors.ErrorTargetInfoIncomplete;
                    Log.Information("TargetTenantId is not set");
                }

                if (String.IsNullOrWhiteSpace(m_ProgramArgs.TargetTenantName))
                {
                    DoODBApp = false;
                    OneDriveSuccess = OutlookState.Skipped;
                    OneDriveMessage = ODBConfigurationErrors.ErrorTargetInfoIncomplete;
                    Log.Information("TargetTenantName is not set");
                }
            }

            if (!DoLicense)
            {
                LicenseSuccess = OutlookState.NotStarted;
            } else
            {
                // Licensing needs its service running; otherwise the step is Skipped with
                // ServiceIsNotRunning.
                if (!AgentLibUtils.IsLicSvcRunning())
                {
                    OfficeActivationMessage = "ServiceIsNotRunning";
                    Log.Information(OfficeActivationMessage + " License reconfiguration will be skipped.");

                    LicenseSuccess = OutlookState.Skipped;
                    DoLicense = false;
                }
            }
            // Previously run values can mark steps as already completed
            ConsiderPreviousRun(GetPreviousRun(message));
            ShowStatuses();

            // Counts only app steps, so a profile with only script steps returns false; both
            // callers ignore the value.
            return DoOutlookApp || DoODBApp || DoTeamsApp || DoLicense;
        }

        /// <summary>
        /// Checks the previous address, then the previous user name, then the source object id,
        /// stopping at the first match. logMatchedIdentity always returns true, so the final
        /// &amp;&amp; only adds a log line to the id result.
        /// </summary>
        private bool IsOneDriveConfiguredForSourceAccount(ODBRegistry odbRegistry)
        {
            Func<string, bool> logMatchedIdentity = (name) =>
            {
                Log.Verbose($"OneDrive is configured for '{name}'");
                return true;
            };

            if (odbRegistry.IsODBConfiguredForThisEmail(m_ProgramArgs.PreviousAddress))
            {
                return logMatchedIdentity(m_ProgramArgs.PreviousAddress);
            }
            if (odbRegistry.IsODBConfiguredForThisEmail(m_ProgramArgs.PreviousUserName))
            {
                return logMatchedIdentity(m_ProgramArgs.PreviousUserName);
            }

            return odbRegistry.IsODBConfiguredForThisCID(m_ProgramArgs.SourceUserObjectId) && logMatchedIdentity(m_ProgramArgs.SourceUserObjectId);
        }

        /// <summary>
        /// Restore values previously written for steps that could be skipped in a retry.
        /// If a step was skipped due to not being needed, it will stay as skipped.
        /// If a step has already completed successfully, mark it as skippable.
        /// Else just leave it as is.
        /// </summary>
        /// <param name="previousRun"></param>
        private void ConsiderPreviousRun(ObvaTro.DUA.Common.Api.Models.PreviousRun previousRun)
        {
            // No previous run on this machine leaves every flag as SetToDo set it.
            if (previousRun == null)
            {
                return;
            }
            (PreProcessingState, RunPreProcessingScript) =
                ConsiderPreviousResult(RunPreProcessingScript, PreProcessingState,
                    previousRun.PowershellBeforeStatus,
                    RunPreProcessingScriptEveryTime);

            (OutlookSuccess, DoOutlookApp) =
                ConsiderPreviousResult(DoOutlookApp, OutlookSuccess,
                    previousRun.OutlookStatus);

            (OneDriveSuccess, DoODBApp) =
                ConsiderPreviousResult(DoODBApp, OneDriveSuccess,
                    previousRun.OneDriveStatus);

            (TeamSuccess, DoTeamsApp) =
                ConsiderPreviousResult(DoTeamsApp, TeamSuccess,
                    previousRun.TeamsStatus);

            (LicenseSuccess, DoLicense) =
                ConsiderPreviousResult(DoLicense, LicenseSuccess,
                    previousRun.OfficeStatus);

            (PostProcessingState, RunPostProcessingScript) =
                ConsiderPreviousResult(RunPostProcessingScript, PostProcessingState,
                    previousRun.PowershellAfterStatus,
                    RunPostProcessingScriptEveryTime);
        }

        /// <summary>
        /// Returns the state to show and whether to run the step. Planned with a previous
        /// "Completed" gives (Success, false), unless runEveryTime is set outside a reboot
        /// autostart, which gives (current, true); any other planned case gives (current, true).
        /// Not planned gives the previous state and false, e.g. "Failed" gives (Error, false) and
        /// "" gives (NotStarted, false), replacing any state SetToDo chose, such as NotInstalled.
        /// </summary>
        private (OutlookState, bool) ConsiderPreviousResult(bool processingPlanned, OutlookState currentState, string previousState,
            bool runEveryTime = false)  {
            if (processingPlanned)
            {
                if (DeserializeEnum(previousState) == OutlookState.Success)
                {
                    if (!runEveryTime || m_ProgramArgs.RebootAutostart)
                    {
                        // Restore state in case previous run had succeeded
                        return (OutlookState.Success, false);
                    }
                }
                return (currentState, true);
            }
            return (DeserializeEnum(previousState), false);
        }

        /// <summary>
        /// At least one profile was found. If more than one is found, the list
        /// is enabled and the email address is set to read only.
        /// </summary>
        private void UpdateStartButton()
        {
            // Acts when a list entry is selected or the single address box is filled; otherwise
            // the UI is left as is. If anything is pending, Start is enabled; if not, Start is
            // disabled, the secondary button becomes Close and the text tells whether steps were
            // done earlier or none were configured.
            bool singleInOut = SwitchAppsOptions.Count <= 1 && !String.IsNullOrEmpty(tbEmailAddress.Text);
            bool selectedFromList = cbProfileNames.SelectedIndex >= 0;

            if (selectedFromList || singleInOut)
            {

                // One profile found and configured properly
                // Turn on the Start button so the process can continue
                if (IsAnyStepPending())
                {
                    ConfigPane_StartButton.Enabled = true;
                    this.SetSafe(() => ConfigPane_StartButton.BackColor = QColor.ReserveBlueColor);
                    this.SetSafe(() => ConfigPane_StartButton.ForeColor = Color.White);
                    if (IsAnyStepCompleted())
                    {
                        this.SetSafe(() => lblUserActionText.Text = Resources.SomeReconfigurationStepsWerePreviouslyCompleted);
                    }
                    else
                    {
                        this.SetSafe(() => lblUserActionText.Text = Resources.ChooseStartToBeginReconfiguration);
                    }
                    ConfigPane_StartButton.Focus();
                }
                else
                {
                    this.SetSafe(() => ConfigPane_StartButton.Enabled = false);
                    this.SetSafe(() => lblAddressHint.Text = "");
                    this.SetSafe(() => ConfigPane_StartButton.BackColor = Color.WhiteSmoke);
                    if (IsAnyStepCompleted())
                    {
                        this.SetSafe(() => lblUserActionText.Text = Resources.AllReconfigurationStepsWerePreviouslyCompleted);
                    }
                    else
                    {
                        this.SetSafe(() => lblUserActionText.Text = Resources.NoAgentMessages);
                    }
                    this.SetSafe(() => SetButtonText(ProgressPane_Secondary_CancelButton,ButtonStates.Close));
                    this.ProgressPane_Secondary_CancelButton.Focus();
                    Log.Information(Resources.NoAgentMessages + " " + Resources.NoStepsCouldBePerformed);
                }
            }
        }

        private void SetContinue(bool bcontinue = true)
        {
            if (bcontinue)
            {
                ConfigPane_StartButton.Enabled = true;
            } else
            {
                ConfigPane_StartButton.Enabled = false;
            }
        }

        /// <summary>
        /// Use the new data found to properly fill in the command message
        /// </summary>
        /// <returns></returns>
        private bool UpdateProgramArgs()
        {
            // Fills ProgramArguments from the API entry matching PreviousAddress and picks a free
            // Outlook profile name. A missing API endpoint or an invalid target address shows an
            // error and returns false; a cancellation returns false without a message; other
            // exceptions show the API error and return false.
            bool success = false;

            try
            {
                if (string.IsNullOrEmpty(m_ProgramArgs.APIEndpoint))
                {
                    Log.Error("Program argument: API endpoint, is null or empty");
                    ShowErrorMessageBox(Resources.EndpointErrorMessage);
                    return success;
                }

                // For Not Yet Created Profiles, we have to complete it first, and then create the profile.
                if (string.IsNullOrEmpty(m_ProgramArgs.Address) || string.IsNullOrEmpty(m_ProgramArgs.UserName) || string.IsNullOrEmpty(m_ProgramArgs.PreviousAddress))
                {
                    // Matches SourceEmail exactly and case-sensitively; First throws when no entry
                    // matches, which lands in the general catch below.
                    var userData = SwitchAppsOptions.First(s => s.SourceEmail == m_ProgramArgs.PreviousAddress);
                    m_ProgramArgs.SourceProfileName = new OutlookRegistry().FindProfileNameForEmailAddress(userData.SourceEmail);
                    m_ProgramArgs.Identity = userData.UserId;
                    m_ProgramArgs.PreviousAddress = userData.SourceEmail;
                    m_ProgramArgs.PreviousUserName = userData.SourceUserPrincipalName;
                    m_ProgramArgs.Address = userData.TargetEmail;
                    m_ProgramArgs.UserName = userData.TargetUserPrincipalName;
                    m_ProgramArgs.MigrateSignatures = userData.DuaMigrateSignature;
                    RemoveOriginalProfile = userData.DuaRemoveSourceOutlookProfile;
                    RunPreProcessingScript = userData.DuaPowershellExecuteBefore ?? false;
                    StopOnPreProcessingScriptError = userData.DuaPowershellBeforeStop;
                    PreProcessingExecutionMode = userData.DuaPowershellBeforeExecutionType;
                    RunPreProcessingScriptEveryTime = userData.DuaPowershellExecuteBeforeEveryRun ?? false;

                    RunPostProcessingScript = userData.DuaPowershellExecuteAfter ?? false;
                    IgnoreErrorBeforePostProcessingScript = userData.DuaPowershellAfterStop;
                    PostProcessingExecutionMode = userData.DuaPowershellAfterExecutionType;
                    RunPostProcessingScriptEveryTime = userData.DuaPowershellExecuteAfterEveryRun ?? false;
                    m_ProgramArgs.SourceTenantName = userData.SourceTenantName;
                    m_ProgramArgs.TargetTenantName = userData.TargetTenantName;

                    // A null or unknown folder-location string falls back to the enum's default
                    // value.
                    if (Enum.TryParse(userData.DuaOneDriveLocalFolderLocation, out OneDriveLocalFolderLocation oneDriveLocalFolderLocation))
                    {
                        m_ProgramArgs.OneDriveLocalFolderLocation = oneDriveLocalFolderLocation;
                    }
                    else
                    {
                        m_ProgramArgs.OneDriveLocalFolderLocation = default;
                    }
                    DoLicense = userData.DuaOfficeActivation;
                    DoTeamsApp = userData.DuaTeamsApp;
                    DoOutlookApp = userData.DuaOutlookApp;
                    DoODBApp = userData.DuaOneDriveApp;
                    m_ProgramArgs.AadAuthority = userData.AadAuthority;
                    m_ProgramArgs.ExchangeEndpoint = userData.ExchangeEndpoint;
                    m_ProgramArgs.SourceTenantId = userData.SourceTenantId;
                    m_ProgramArgs.TargetTenantId = userData.TargetTenantId;
                    m_ProgramArgs.TargetUserObjectId = userData.TargetUserObjectId;
                    m_ProgramArgs.Adal = userData.ADAL;
                    // null becomes "" so later identity checks get a string.
                    m_ProgramArgs.SourceUserObjectId = userData.SourceUserObjectId == null ? "" : userData.SourceUserObjectId;
                    m_ProgramArgs.UnlinkSourceOneDrive = userData.OneDriveDropConnection;
                    m_ProgramArgs.RemoveSourceOutlookProfile = userData.DuaRemoveSourceOutlookProfile;

                    if (string.IsNullOrEmpty(m_ProgramArgs.Address) || !Regex.IsMatch(m_ProgramArgs.Address, EmailRegex))
                    {
                        Log.Error("Program argument: email address is not valid");
                        ShowErrorMessageBox(Resources.SmtpErrorMessage);
                        return success;
                    }

                    // A missing or non-address user name falls back to the target address.
                    if (string.IsNullOrEmpty(m_ProgramArgs.UserName) || !Regex.IsMatch(m_ProgramArgs.UserName, EmailRegex))
                    {
                        m_ProgramArgs.UserName = m_ProgramArgs.Address;
                    }

                    // A previous address that does not look like an address is cleared rather than
                    // rejected.
                    if (!string.IsNullOrEmpty(m_ProgramArgs.PreviousAddress) && !Regex.IsMatch(m_ProgramArgs.PreviousAddress, EmailRegex))
                    {
                        m_ProgramArgs.PreviousAddress = string.Empty;
                    }

                }


                int sameCount = 1;
                string newProfile = m_ProgramArgs.Address;
                List<string> profileNames = new OutlookRegistry().GetProfileNameList();
                if (profileNames != null)
                {
                    while (profileNames.Contains(newProfile))
                    {
                        newProfile = $"{m_ProgramArgs.Address}({sameCount++})";
                    }
                }

                ProfileName = newProfile;
                success = true;

                if (m_ProgramArgs.RebootAutostart)
                {
                    return true;
                }
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception exa)
            {
                Log.Error(exa);
                ShowErrorMessageBox($"{Resources.APIInitErrorText}: " + exa.Message);
            }

            return success;
        }


        /// <summary>
        /// Handles the data sending part of the requests handling
        /// </summary>
        /// <returns></returns>
        private bool SendResults()
        {
            // Marks the stage Completed, builds one status and message per step and posts them,
            // blocking until the API call ends. Status strings come from GetEnumDescription, so
            // states such as InProgress are sent as "". Failures are logged and give false.
            try
            {
                m_ConfigStage = ConfigurationStages.Completed;
                // The Teams message is tagged with the flavour chosen at startup; the Outlook
                // message gets a tag for each active client, both when both are set.
                var tMsg = $"{TeamsMessage} {(TeamsConfiguration is NewTeamsConfiguration ? "[New Teams]" : "[Classic Teams]")}";
                var oMsg = $"{OutlookMessage} {(this.ClassicOutlookIsActive ? "[Classic Outlook]" : "")}{(this.NewOutlookIsActive ? "[New Outlook]" : "")}";

                var sar = new SwitchAppsResults()
                    {
                        AgentVersion = Application.ProductVersion,
                        UserId = m_ProgramArgs.Identity,
                        Hostname = Dns.GetHostName(),
                        DuaOutlookStatus = GetEnumDescription(OutlookSuccess),
                        DuaTeamsStatus = GetEnumDescription(TeamSuccess),
                        DuaOneDriveStatus = GetEnumDescription(OneDriveSuccess),
                        DuaOfficeStatus = GetEnumDescription(LicenseSuccess),
                        DuaOfficeMessage = OfficeActivationMessage,
                        DuaOneDriveMessage = OneDriveMessage,
                        DuaOutlookMessage = oMsg,
                        DuaTeamsMessage = tMsg,
                        DuaPowershellBeforeStatus = GetEnumDescription(PreProcessingState),
                        DuaPowershellBeforeMessage = PreScriptMessage,
                        DuaPowershellAfterStatus = GetEnumDescription(PostProcessingState),
                        DuaPowershellAfterMessage = PostScriptMessage
                    };
                Log.Verbose("ODM result: " + JsonConvert.SerializeObject(sar, Formatting.Indented));
                GetApiRequest().SetSwitchAppsResultsAsync(AccessToken.OrganizationId, sar, this.AccessToken.TokenId).GetAwaiter().GetResult();
                return true;
            }
            catch (AggregateException exs)
            {
                foreach (var ex in exs.Flatten().InnerExceptions)
                {
                    Log.Error(ex);
                }
            }
            catch (Exception exa)
            {
                Log.Error(exa.ToString());
            }

            return false;
        }


        /// <summary>
        /// Support routine that pops a warning box to the user describing a problem that needs to be corrected.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <param name="quitAfterDisplay"></param>
        private void ShowErrorMessageBox(string errorMessage, bool quitAfterDisplay = false)
        {
            // Logs the text, then shows a modal error box titled with the assembly title through
            // SetSafe; callers include LoadData on the worker thread and the workflow thread as
            // well as the UI thread.
            Log.Error($"Message displayed: {errorMessage}");
            this.SetSafe(() => MessageBox.Show(this, errorMessage, Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title,
                MessageBoxButtons.OK, MessageBoxIcon.Error));

            if (quitAfterDisplay)
            {
                Log.Error("Quit after display");
                Close();
            }
        }


        /// <summary>
        /// Should Outlook post processing be performed? If so, then start it now.
        /// </summary>
        private bool DoOutlookPostProcessing()
        {
            // Returns true when signature migration failed or the profile section was not ready,
            // in which case the exit code is set to Fail; when the source profile is removed, the
            // removal result overwrites that flag. The signature step and the post-processing
            // helper only run once the section is ready.
            bool profileProcessingEncounteredAnError = false;
            try
            {
                if (OutlookPostProcessingRequired)
                {

                    Log.Verbose("DoOutlookPostProcessing started");
                    m_ProgramArgs.ProfileName = ProfileName;
                    bool msemsSectionReady = false;
                    if (ProfileRoutines.IsMSEMSDone(m_ProgramArgs.Address, ProfileName))
                    {
                        if (m_ProgramArgs.MigrateSignatures)
                        {
                            ProfileResults signatureMigration = ProfileRoutines.PostProcessProfileSignatures(m_ProgramArgs.SourceProfileName);
                            if (signatureMigration == ProfileResults.Fail)
                            {
                                profileProcessingEncounteredAnError = true;
                            }
                        }
                        StartBitAgentWithArgs(true, ConfigurationStages.OutlookPostProcessing);
                        WaitForBitAgentToExit();
                        msemsSectionReady = true;
                    }
                    if (!msemsSectionReady)
                    {
                        ProfileProcessExitCode = (int)ExitCodes.Fail; // general error
                        profileProcessingEncounteredAnError = true;
                        Log.Information(Resources.SignatureFail);
                    } 
                }

                // The source profile is removed only after both helper processes pass
                // ValidateRemovalOriginalProfile, and only when its name is known.
                if (m_ProgramArgs.RemoveSourceOutlookProfile && ValidateRemovalOriginalProfile()) {
                    if (String.IsNullOrWhiteSpace(m_ProgramArgs.SourceProfileName))
                    {
                        Log.Information("RemoveSourceOutlookProfile option is set, but source profile name is empty. Cannot remove the profile.");
                    }
                    else
                    {
                        Log.Information("Removing profile with email address: '" + m_ProgramArgs.PreviousAddress + "'");
                        profileProcessingEncounteredAnError = new OutlookRegistry().DeleteProfileAndOST(m_ProgramArgs.SourceProfileName);
                    }
                }
            }
            catch (Exception exa)
            {
                Log.Error(exa.ToString());
            }
            return profileProcessingEncounteredAnError;
        }

        #region Nice RunWorkflow with Exception Handling And After Work

        /// <summary>
        /// Copies the saved OneDriveAutostart value back only when none is set now, then deletes
        /// the four values the autostart run used, so the next start begins normally.
        /// </summary>
        private void CleanupAfterAutostart()
        {
            RebootInventory.CleanupAutostart();
            if (RebootInv.GetOneDriveAutostartValue() == null)
            {
                RebootInv.SetOneDriveAutostartValue(DuaAppReg.GetStringValue("OneDriveAutostart"));
            }
            DuaAppReg.DeleteValue("OneDriveAutostart");
            DuaAppReg.DeleteValue("RebootDecisionTime");
            DuaAppReg.DeleteValue("SelectedAccount");
            DuaAppReg.DeleteValue("NewDirectory");
        }

        /// <summary>
        /// Modal dialog; only a Yes answer gives true.
        /// </summary>
        private bool AskUserToRebootNow()
        {
            return (new RequestRestartForm().ShowDialog(this) == DialogResult.Yes);
        }

        /// <summary>
        /// Entry point of WorkflowThread. An exception that leaves RunWorkflow, after its finally
        /// block has run, is logged and reported as a failure for the stage named by m_ConfigStage.
        /// </summary>
        private void RunWorkflowNoThrow()
        {
            try
            {
                RunWorkflow();
            }
            catch (Exception exa)
            {
                Log.Error(exa);
                ProcessCompleteNoThrow(OperationResult.Failure(exa));
            }
        }

        /// <summary>
        /// The original Outlook profile may only be removed when the helper processes
        /// have finished successfully.
        /// </summary>
        private bool ValidateRemovalOriginalProfile()
        {
            // Each helper gets up to 1000 * 30 * 2 = 60000 ms. The PST helper must also end
            // successfully, while the MSG helper only has to end in time; a helper that was never
            // started does not block removal.
            bool canIproceed = true;
            if (PSTAgentProcess != null)
            {
                if (!PSTAgentProcess.WaitFor(1000 * ThreadExitTimeout * 2) || !PSTAgentProcess.IsTerminatedSuccess())
                {
                    canIproceed = false;
                }
            }

            if (canIproceed && MSGAgentProcess != null)
            {
                if (!MSGAgentProcess.WaitFor(1000 * ThreadExitTimeout * 2))
                    canIproceed = false;
            }
            return canIproceed;
        }

        #region State Checking
        /// <summary>
        /// Is Outlook processing pending?
        /// </summary>
        /// <returns></returns>
        private bool IsOutlookPending()
        {
            // Pending means planned and not yet Success; Error, Skipped and NotStarted all count
            // as pending while the flag is set.
            return (this.DoOutlookApp && OutlookSuccess != OutlookState.Success);
        }

        /// <summary>
        /// Is Teams processing pending?
        /// </summary>
        /// <returns></returns>
        private bool IsTeamsPending()
        {
            return (this.DoTeamsApp && TeamSuccess != OutlookState.Success);
        }

        /// <summary>
        /// Is OneDrive for Business processing pending?
        /// </summary>
        /// <returns></returns>
        private bool IsODBPending()
        {
            return (this.DoODBApp && OneDriveSuccess != OutlookState.Success);
        }

        /// <summary>
        /// Is Office Activation processing pending?
        /// </summary>
        /// <returns></returns>
        private bool IsLicensePending()
        {
            return (this.DoLicense && LicenseSuccess != OutlookState.Success);
        }

        /// <summary>
        /// Is Pre-Process processing pending?
        /// </summary>
        /// <returns></returns>
        private bool IsPreProcessingPending()
        {
            return (RunPreProcessingScript && PreProcessingState != OutlookState.Success);
        }

        /// <summary>
        /// Is Post-Process processing pending?
        /// </summary>
        /// <returns></returns>
        private bool IsPostProcessingPending()
        {
            return (RunPostProcessingScript && PostProcessingState != OutlookState.Success);
        }

        /// <summary>
        /// Is any reconfiguration step pending or will PowerShell run every time?
        /// </summary>
        /// <returns></returns>
        private bool IsAnyStepPending()
        {
            // Includes the script steps, so a planned script keeps the workflow pausing between
            // steps and the Start button enabled.
            return (IsOutlookPending() || IsTeamsPending() || IsODBPending() || IsLicensePending() || IsPreProcessingPending() || IsPostProcessingPending());
        }

        private bool IsAnyStepCompleted()
        {
            return (OutlookSuccess == OutlookState.Success || TeamSuccess == OutlookState.Success || OneDriveSuccess == OutlookState.Success || LicenseSuccess == OutlookState.Success || PreProcessingState == OutlookState.Success || PostProcessingState == OutlookState.Success);
        }

        /// <summary>
        /// Counts Error only; Skipped and NotInstalled are not failures here.
        /// </summary>
        private bool IsAnyStepFailed()
        {
            return (OutlookSuccess == OutlookState.Error || TeamSuccess == OutlookState.Error || OneDriveSuccess == OutlookState.Error || LicenseSuccess == OutlookState.Error || PreProcessingState == OutlookState.Error || PostProcessingState == OutlookState.Error);
        }

        #endregion

        /// <summary>
        /// Configure the Next button for operating async, and wait for it to be clicked.
        /// </summary>
        /// <returns>true means that user action caused operation to be abnormally terminated</returns>
        private bool WaitUserAction()
        {
            // Enables Next and blocks on NextButtonClicked and ForceQuit together. WaitAny gives
            // the index of the signalled handle, and the lower index when both are set: 0 for Next
            // disables the button and returns false, 1 for a quit returns true and leaves Next
            // enabled. Because ForceQuit is manual-reset, once set every later call returns true
            // at once.
            this.SetSafe(() => btnNext.BackColor = QColor.ReserveBlueColor);
            this.SetSafe(() => btnNext.ForeColor = Color.White);
            btnNext.SetSafe(() => btnNext.Enabled = true);
            btnNext.SetSafe(() => btnNext.Focus());
            int eventIx = WaitHandle.WaitAny(new WaitHandle[] { NextButtonClicked, ForceQuit });
            if (eventIx == 1)
            {
                return true;

            }
            btnNext.SetSafe(() => btnNext.Enabled = false);
            this.SetSafe(() => btnNext.BackColor = Color.WhiteSmoke);
            return false;
        }

        /// <summary>
        /// If the workflow is interrupted through an exception, then we may not know which process that is running failed, so
        /// if no error encountered before this exception, make aure we at least know there was one for the last step
        /// </summary>
        /// <param name="result"></param>
        private void ProcessCompleteNoThrow(OperationResult result)
        {
            // Clears ProcessReturnedSuccess and replays the failure path for the stage in
            // m_ConfigStage; script stages and stages after Teams have no case and are left
            // unchanged. Exceptions here are only logged.
            try
            {
                ProcessReturnedSuccess = false;
                switch (m_ConfigStage)
                {
                    case ConfigurationStages.OutlookProfile:
                        ProcessOutlookComplete(result);
                        break;
                    case ConfigurationStages.TeamsProfile:
                        ProcessTeamsComplete(result);
                        break;
                    case ConfigurationStages.ODBProfile:
                        ProcessODBComplete(result);
                        break;
                    case ConfigurationStages.LicenseCleanup:
                        ProcessLicenseComplete(result);
                        break;
                }
            }
            catch (Exception exa)
            {
                Log.Error(exa);
            }
        }

        /// <summary>
        /// A new request object per call, built from the AccessToken read by LoadData.
        /// </summary>
        private IApiRequest GetApiRequest() => new ODMApiRequest(AccessToken);

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// Releases one WaitUserAction; a click while nothing waits stays signalled until the next
        /// wait.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            NextButtonClicked.Set();
        }

        /// <summary>
        /// Opens the URL stored as LinkData of the first link, which SetBottomPanelText sets.
        /// </summary>
        private void lblProgressSubtitle_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            LinkLabel linkLabel = sender as LinkLabel;
            if (linkLabel != null && linkLabel.Links.Count > 0)
            {
                Process.Start(linkLabel.Links[0].LinkData as string);
            }
        }

        /// <summary>
        /// Acts only while a wait loop has set LinkClickHandlerOverride; the sender passed on is
        /// this label, whose text names the app to close.
        /// </summary>
        private void lblUserActionText_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (LinkClickHandlerOverride != null)
            {
                LinkClickHandlerOverride.Invoke(sender, e);
            }
        }

        /// <summary>
        /// The log path is wrapped in quotes so a path with spaces stays one argument to
        /// explorer.exe.
        /// </summary>
        private void ShowLogs()
        {
            var explorer = new Process();
            explorer.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            explorer.StartInfo.Arguments = "\"" + Log.LogFilePath + "\"";
            explorer.Start();
        }

        /// <summary>
        /// E.g. "  Next: visible, not enabled" for a visible, disabled button.
        /// </summary>
        private void LogButtonState(Button button)
        {
            Log.Information("  " + button.Text + ": " + (button.Visible ? "" : "not ") + "visible, " + (button.Enabled ? "" : "not ") + "enabled" + (button.Focused ? ", has focus" : ""));
        }

        private void LogStepState(LinkLabel label)
        {
            Log.Information("  " + label.Name + " " + label.Text);
        }

        private void LogSteps()
        {
            // Shows the step counter while a step is active, else whether anything is still
            // pending.
            Log.Information(" Step status: " + (lblSteps.Visible ? lblSteps.Text : IsAnyStepPending() ? "Not started" : "Finished"));
            LogStepState(lblPreScriptStatus);
            LogStepState(lblOutlookStatus);
            LogStepState(lblLicenseStatus);
            LogStepState(lblOneDriveStatus);
            LogStepState(lblTeamsStatus);
            LogStepState(lblPostScriptStatus);
        }

        /// <summary>
        /// Writes a snapshot of button and step states to the log just before the log is opened.
        /// </summary>
        private void LogUIState()
        {
            Log.Information("Log requested from Agent UI");
            Log.Information("UI state -->");
            Log.Information(" Controls");
            LogButtonState(ConfigPane_StartButton);
            LogButtonState(ProgressPane_Secondary_CancelButton);
            LogButtonState(ProgressPane_Secondary_RestartButton);
            LogButtonState(btnNext);
            if (cbProfileNames.Items.Count > 0)
            {
                Log.Information("  Account selector has " + cbProfileNames.Items.Count.ToString() + " items");
            }
            LogSteps();
            Log.Information("<-- UI state");
        }

        private void logsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            LogUIState();
            ShowLogs();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (AboutBox aboutBox = new AboutBox())
            {
                aboutBox.ShowDialog(this);
            }
        }

        private void btnOptions_Click(object sender, EventArgs e)
        {
            // Opens the menu below the button unless the computed screen Y plus the menu height
            // passes the primary screen's working area, then above it. E.g. Y 1000 with a
            // 120-pixel menu and a working area 1040 high gives 1120 > 1040, so it opens upward.
            if (btnOptions.PointToScreen(new Point(btnOptions.Left, btnOptions.Bottom)).Y + ctxMenuStripOptions.Size.Height > Screen.PrimaryScreen.WorkingArea.Height)
            {
                ctxMenuStripOptions.Show(btnOptions, new Point(0, -ctxMenuStripOptions.Size.Height));
                return;
            }
            ctxMenuStripOptions.Show(btnOptions, new Point(0, btnOptions.Height));
        }

        /// <summary>
        /// Close calls run on the thread pool so the UI stays responsive; the workflow's wait loop
        /// then sees Outlook gone. Classic Outlook is closed only if running, while new Outlook's
        /// close is always called.
        /// </summary>
        private async void lblOutlookStatus_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SetOutlookStatus(OutlookState.InProgress, string.Format(Resources.ClosingNow, "Microsoft Outlook"));
            await Task.Run(() =>
            {
                if (this.OutlookOps.IsOutlookRunning())
                {
                    this.OutlookOps.CloseOutlook();
                }
            });
            await Task.Run(() =>
            {
                this.NewOutlookOps.CloseOutlook();
            });
            LinkClickHandlerOverride = null;
        }

        /// <summary>
        /// Closes Teams in the background; the wait loop in StartTeamsConfig then sees it gone.
        /// </summary>
        private async void lblTeamsStatus_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SetTeamsStatus(OutlookState.InProgress, string.Format(Resources.ClosingNow, "Microsoft Teams"));
            await Task.Run(() =>
            {
                TeamsConfiguration.CloseTeams();
            });
            LinkClickHandlerOverride = null;
        }

        /// <summary>
        /// Reached through LinkClickHandlerOverride from lblUserActionText, whose text was set by
        /// one of ConfigureODB's two waits; a text mentioning Outlook closes Outlook, anything
        /// else, or a null sender, closes OneDrive.
        /// </summary>
        private async void lblOneDriveStatus_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (((LinkLabel)sender)?.Text.Contains("Outlook") ?? false)
            {
                SetOneDriveStatus(OutlookState.InProgress, string.Format(Resources.ClosingNow, "Microsoft Outlook"));
                await Task.Run(() =>
                {
                    if (this.OutlookOps.IsOutlookRunning())
                    {
                        this.OutlookOps.CloseOutlook();
                    }
                });
                await Task.Run(() =>
                {
                    this.NewOutlookOps.CloseOutlook();
                });
                LinkClickHandlerOverride = null;
            }
            else
            {
                SetOneDriveStatus(OutlookState.InProgress, string.Format(Resources.ClosingNow, "Microsoft OneDrive"));
                await Task.Run(() =>
                {
                    ODBConfiguration.CloseOneDrive();
                });
                LinkClickHandlerOverride = null;
            }
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer container; Dispose below also frees the cancellation source and worker only
        /// when it exists.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The cancellation source and BackgroundWorker are disposed only on explicit disposal with
        /// a designer container present.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                CancelTokenSource?.Dispose();
                BackgroundWorker?.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: every control sits in ProgressPanel; Start is the AcceptButton, so
        /// Enter clicks it; the account combo shows each entry's SourceEmail and allows list
        /// choices only; the subtitle and user-action labels have UseMnemonic off so an &amp; in
        /// text shows as is; status icons start grey until ShowStatuses sets them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AgentWizardForm));
            this.lblAccount = new System.Windows.Forms.Label();
            this.tbEmailAddress = new System.Windows.Forms.TextBox();
            this.lblAddressHint = new System.Windows.Forms.Label();
            this.ConfigPane_StartButton = new System.Windows.Forms.Button();
            this.cbProfileNames = new System.Windows.Forms.ComboBox();
            this.ProgressPanel = new System.Windows.Forms.Panel();
            this.lblHDiv = new System.Windows.Forms.Label();
            this.lblMarker = new System.Windows.Forms.Label();
            this.lblSteps = new System.Windows.Forms.Label();
            this.btnOptions = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.lblLicense = new System.Windows.Forms.Label();
            this.lblLicenseStatus = new System.Windows.Forms.LinkLabel();
            this.picLicenseStatus = new System.Windows.Forms.PictureBox();
            this.ProgressPane_Secondary_CancelButton = new System.Windows.Forms.Button();
            this.ProgressPane_Secondary_RestartButton = new System.Windows.Forms.Button();
            this.lblOneDrive = new System.Windows.Forms.Label();
            this.lblTeams = new System.Windows.Forms.Label();
            this.lblOutlook = new System.Windows.Forms.Label();
            this.lblPreScript = new System.Windows.Forms.Label();
            this.lblPostScript = new System.Windows.Forms.Label();
            this.lblOneDriveStatus = new System.Windows.Forms.LinkLabel();
            this.lblTeamsStatus = new System.Windows.Forms.LinkLabel();
            this.lblOutlookStatus = new System.Windows.Forms.LinkLabel();
            this.lblPreScriptStatus = new System.Windows.Forms.LinkLabel();
            this.lblPostScriptStatus = new System.Windows.Forms.LinkLabel();
            this.picOneDriveStatus = new System.Windows.Forms.PictureBox();
            this.picTeamsStatus = new System.Windows.Forms.PictureBox();
            this.picOutlookStatus = new System.Windows.Forms.PictureBox();
            this.picPreScriptStatus = new System.Windows.Forms.PictureBox();
            this.picPostScriptStatus = new System.Windows.Forms.PictureBox();
            this.lblProgressIcon = new System.Windows.Forms.PictureBox();
            this.lblProgressTitle = new System.Windows.Forms.Label();
            this.lblProgressSubtitle = new System.Windows.Forms.LinkLabel();
            this.lblUserActionGroupbox = new System.Windows.Forms.GroupBox();
            this.lblUserActionText = new System.Windows.Forms.LinkLabel();
            this.lblUserActionIcon = new System.Windows.Forms.PictureBox();
            this.ctxMenuStripOptions = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.logsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ProgressPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLicenseStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picOneDriveStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picTeamsStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picOutlookStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picPreScriptStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picPostScriptStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblProgressIcon)).BeginInit();
            this.lblUserActionGroupbox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lblUserActionIcon)).BeginInit();
            this.ctxMenuStripOptions.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblAccount
            // 
            resources.ApplyResources(this.lblAccount, "lblAccount");
            this.lblAccount.ForeColor = System.Drawing.SystemColors.WindowText;
            this.lblAccount.Name = "lblAccount";
            // 
            // tbEmailAddress
            // 
            resources.ApplyResources(this.tbEmailAddress, "tbEmailAddress");
            this.tbEmailAddress.Name = "tbEmailAddress";
            this.tbEmailAddress.AccessibleDescription = OutlookAgent.Properties.Resources.EmailAddressAccessibleDescription;
            this.tbEmailAddress.ReadOnly = true;
            // 
            // lblAddressHint
            // 
            resources.ApplyResources(this.lblAddressHint, "lblAddressHint");
            this.lblAddressHint.Name = "lblAddressHint";
            // 
            // ConfigPane_StartButton
            // 
            resources.ApplyResources(this.ConfigPane_StartButton, "ConfigPane_StartButton");
            this.ConfigPane_StartButton.BackColor = System.Drawing.Color.White;
            this.ConfigPane_StartButton.ForeColor = QColor.ReserveBlueColor;
            this.ConfigPane_StartButton.Name = "ConfigPane_StartButton";
            this.ConfigPane_StartButton.UseVisualStyleBackColor = false;
            this.ConfigPane_StartButton.Click += new System.EventHandler(this.ConfigPane_StartButton_Click);
            // 
            // cbProfileNames
            // 
            this.cbProfileNames.BackColor = System.Drawing.Color.White;
            this.cbProfileNames.DisplayMember = "SourceEmail";
            this.cbProfileNames.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.cbProfileNames, "cbProfileNames");
            this.cbProfileNames.FormattingEnabled = true;
            this.cbProfileNames.Name = "cbProfileNames";
            this.cbProfileNames.AccessibleName = OutlookAgent.Properties.Resources.UserProfileListAccessibleName;
            this.cbProfileNames.AccessibleDescription = OutlookAgent.Properties.Resources.UserProfileListAccessibleDescription;
            this.cbProfileNames.SelectedIndexChanged += new System.EventHandler(this.cbProfileNames_SelectedIndexChanged);
            // 
            // ProgressPanel
            // 
            resources.ApplyResources(this.ProgressPanel, "ProgressPanel");
            this.ProgressPanel.Controls.Add(this.lblHDiv);
            this.ProgressPanel.Controls.Add(this.lblMarker);
            this.ProgressPanel.Controls.Add(this.lblSteps);
            this.ProgressPanel.Controls.Add(this.ConfigPane_StartButton);
            this.ProgressPanel.Controls.Add(this.btnOptions);
            this.ProgressPanel.Controls.Add(this.lblAddressHint);
            this.ProgressPanel.Controls.Add(this.btnNext);
            this.ProgressPanel.Controls.Add(this.lblLicense);
            this.ProgressPanel.Controls.Add(this.cbProfileNames);
            this.ProgressPanel.Controls.Add(this.lblLicenseStatus);
            this.ProgressPanel.Controls.Add(this.picLicenseStatus);
            this.ProgressPanel.Controls.Add(this.ProgressPane_Secondary_CancelButton);
            this.ProgressPanel.Controls.Add(this.ProgressPane_Secondary_RestartButton);
            this.ProgressPanel.Controls.Add(this.lblAccount);
            this.ProgressPanel.Controls.Add(this.tbEmailAddress);
            this.ProgressPanel.Controls.Add(this.lblOneDrive);
            this.ProgressPanel.Controls.Add(this.lblTeams);
            this.ProgressPanel.Controls.Add(this.lblOutlook);
            this.ProgressPanel.Controls.Add(this.lblPreScript);
            this.ProgressPanel.Controls.Add(this.lblPostScript);
            this.ProgressPanel.Controls.Add(this.lblOneDriveStatus);
            this.ProgressPanel.Controls.Add(this.lblTeamsStatus);
            this.ProgressPanel.Controls.Add(this.lblOutlookStatus);
            this.ProgressPanel.Controls.Add(this.lblPreScriptStatus);
            this.ProgressPanel.Controls.Add(this.lblPostScriptStatus);
            this.ProgressPanel.Controls.Add(this.picOneDriveStatus);
            this.ProgressPanel.Controls.Add(this.picTeamsStatus);
            this.ProgressPanel.Controls.Add(this.picOutlookStatus);
            this.ProgressPanel.Controls.Add(this.picPreScriptStatus);
            this.ProgressPanel.Controls.Add(this.picPostScriptStatus);
            this.ProgressPanel.Controls.Add(this.lblProgressIcon);
            this.ProgressPanel.Controls.Add(this.lblProgressTitle);
            this.ProgressPanel.Controls.Add(this.lblProgressSubtitle);
            this.ProgressPanel.Controls.Add(this.lblUserActionGroupbox);
            this.ProgressPanel.Name = "ProgressPanel";
            // 
            // lblHDiv
            // 
            this.lblHDiv.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            resources.ApplyResources(this.lblHDiv, "lblHDiv");
            this.lblHDiv.Name = "lblHDiv";
            // 
            // lblMarker
            // 
            this.lblMarker.BackColor = QColor.QuestOrangeColor;
            resources.ApplyResources(this.lblMarker, "lblMarker");
            this.lblMarker.Name = "lblMarker";
            // 
            // lblSteps
            // 
            resources.ApplyResources(this.lblSteps, "lblSteps");
            this.lblSteps.Name = "lblSteps";
            // 
            // btnOptions
            // 
            this.btnOptions.BackgroundImage = OutlookAgent.Properties.Resources.cog;
            resources.ApplyResources(this.btnOptions, "btnOptions");
            this.btnOptions.Name = "btnOptions";
            this.btnOptions.AccessibleName = OutlookAgent.Properties.Resources.OptionsButtonAccessibleName;
            this.btnOptions.AccessibleDescription = OutlookAgent.Properties.Resources.OptionsButtonAccessibleDescription;
            this.btnOptions.UseVisualStyleBackColor = true;
            this.btnOptions.Click += new System.EventHandler(this.btnOptions_Click);
            // 
            // btnNext
            // 
            resources.ApplyResources(this.btnNext, "btnNext");
            this.btnNext.BackColor = System.Drawing.Color.WhiteSmoke;
            this.btnNext.ForeColor = QColor.ReserveBlueColor;
            this.btnNext.Name = "btnNext";
            this.btnNext.UseVisualStyleBackColor = false;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // lblLicense
            // 
            resources.ApplyResources(this.lblLicense, "lblLicense");
            this.lblLicense.Name = "lblLicense";
            // 
            // lblLicenseStatus
            // 
            this.lblLicenseStatus.AutoEllipsis = true;
            resources.ApplyResources(this.lblLicenseStatus, "lblLicenseStatus");
            this.lblLicenseStatus.Name = "lblLicenseStatus";
            // 
            // picLicenseStatus
            // 
            this.picLicenseStatus.Image = OutlookAgent.Properties.Resources.not_started_grey;
            resources.ApplyResources(this.picLicenseStatus, "picLicenseStatus");
            this.picLicenseStatus.Name = "picLicenseStatus";
            this.picLicenseStatus.TabStop = false;
            // 
            // ProgressPane_Secondary_CancelButton
            // 
            resources.ApplyResources(this.ProgressPane_Secondary_CancelButton, "ProgressPane_Secondary_CancelButton");
            this.ProgressPane_Secondary_CancelButton.BackColor = System.Drawing.Color.White;
            this.ProgressPane_Secondary_CancelButton.ForeColor = QColor.ReserveBlueColor;
            this.ProgressPane_Secondary_CancelButton.Name = "ProgressPane_Secondary_CancelButton";
            this.ProgressPane_Secondary_CancelButton.UseVisualStyleBackColor = false;
            this.ProgressPane_Secondary_CancelButton.Click += new System.EventHandler(this.ProgressPane_Secondary_CancelButton_Click);
            // 
            // ProgressPane_Secondary_RestartButton
            // 
            resources.ApplyResources(this.ProgressPane_Secondary_RestartButton, "ProgressPane_Secondary_RestartButton");
            this.ProgressPane_Secondary_RestartButton.BackColor = System.Drawing.Color.White;
            this.ProgressPane_Secondary_RestartButton.ForeColor = QColor.ReserveBlueColor;
            this.ProgressPane_Secondary_RestartButton.Name = "ProgressPane_Secondary_RestartButton";
            this.ProgressPane_Secondary_RestartButton.UseVisualStyleBackColor = false;
            this.ProgressPane_Secondary_RestartButton.Click += new System.EventHandler(this.ProgressPane_Secondary_RestartButton_Click);
            // 
            // lblOneDrive
            // 
            resources.ApplyResources(this.lblOneDrive, "lblOneDrive");
            this.lblOneDrive.Name = "lblOneDrive";
            // 
            // lblTeams
            // 
            resources.ApplyResources(this.lblTeams, "lblTeams");
            this.lblTeams.Name = "lblTeams";
            // 
            // lblOutlook
            // 
            resources.ApplyResources(this.lblOutlook, "lblOutlook");
            this.lblOutlook.Name = "lblOutlook";
            // 
            // lblPreScript
            // 
            resources.ApplyResources(this.lblPreScript, "lblPreScript");
            this.lblPreScript.Name = "lblPreScript";
            // 
            // lblPostScript
            // 
            resources.ApplyResources(this.lblPostScript, "lblPostScript");
            this.lblPostScript.Name = "lblPostScript";
            // 
            // lblOneDriveStatus
            // 
            this.lblOneDriveStatus.AutoEllipsis = true;
            resources.ApplyResources(this.lblOneDriveStatus, "lblOneDriveStatus");
            this.lblOneDriveStatus.Name = "lblOneDriveStatus";
            this.lblOneDriveStatus.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblOneDriveStatus_LinkClicked);
            // 
            // lblTeamsStatus
            // 
            this.lblTeamsStatus.AutoEllipsis = true;
            resources.ApplyResources(this.lblTeamsStatus, "lblTeamsStatus");
            this.lblTeamsStatus.Name = "lblTeamsStatus";
            this.lblTeamsStatus.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblTeamsStatus_LinkClicked);
            // 
            // lblOutlookStatus
            // 
            this.lblOutlookStatus.AutoEllipsis = true;
            resources.ApplyResources(this.lblOutlookStatus, "lblOutlookStatus");
            this.lblOutlookStatus.Name = "lblOutlookStatus";
            this.lblOutlookStatus.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblOutlookStatus_LinkClicked);
            // 
            // lblPreScriptStatus
            // 
            this.lblPreScriptStatus.AutoEllipsis = true;
            resources.ApplyResources(this.lblPreScriptStatus, "lblPreScriptStatus");
            this.lblPreScriptStatus.Name = "lblPreScriptStatus";
            // 
            // lblPostScriptStatus
            // 
            this.lblPostScriptStatus.AutoEllipsis = true;
            resources.ApplyResources(this.lblPostScriptStatus, "lblPostScriptStatus");
            this.lblPostScriptStatus.Name = "lblPostScriptStatus";
            // 
            // picOneDriveStatus
            // 
            this.picOneDriveStatus.Image = OutlookAgent.Properties.Resources.not_started_grey;
            resources.ApplyResources(this.picOneDriveStatus, "picOneDriveStatus");
            this.picOneDriveStatus.Name = "picOneDriveStatus";
            this.picOneDriveStatus.TabStop = false;
            // 
            // picTeamsStatus
            // 
            this.picTeamsStatus.Image = OutlookAgent.Properties.Resources.not_started_grey;
            resources.ApplyResources(this.picTeamsStatus, "picTeamsStatus");
            this.picTeamsStatus.Name = "picTeamsStatus";
            this.picTeamsStatus.TabStop = false;
            // 
            // picOutlookStatus
            // 
            this.picOutlookStatus.Image = OutlookAgent.Properties.Resources.not_started_grey;
            resources.ApplyResources(this.picOutlookStatus, "picOutlookStatus");
            this.picOutlookStatus.Name = "picOutlookStatus";
            this.picOutlookStatus.TabStop = false;
            // 
            // picPreScriptStatus
            // 
            this.picPreScriptStatus.Image = OutlookAgent.Properties.Resources.not_started_grey;
            resources.ApplyResources(this.picPreScriptStatus, "picPreScriptStatus");
            this.picPreScriptStatus.Name = "picPreScriptStatus";
            this.picPreScriptStatus.TabStop = false;
            // 
            // picPostScriptStatus
            // 
            this.picPostScriptStatus.Image = OutlookAgent.Properties.Resources.not_started_grey;
            resources.ApplyResources(this.picPostScriptStatus, "picPostScriptStatus");
            this.picPostScriptStatus.Name = "picPostScriptStatus";
            this.picPostScriptStatus.TabStop = false;
            // 
            // lblProgressIcon
            // 
            resources.ApplyResources(this.lblProgressIcon, "lblProgressIcon");
            this.lblProgressIcon.Image = OutlookAgent.Properties.Resources.info;
            this.lblProgressIcon.Name = "lblProgressIcon";
            this.lblProgressIcon.TabStop = false;
            // 
            // lblProgressTitle
            // 
            resources.ApplyResources(this.lblProgressTitle, "lblProgressTitle");
            this.lblProgressTitle.Name = "lblProgressTitle";
            // 
            // lblProgressSubtitle
            // 
            this.lblProgressSubtitle.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this.lblProgressSubtitle, "lblProgressSubtitle");
            this.lblProgressSubtitle.Name = "lblProgressSubtitle";
            this.lblProgressSubtitle.UseMnemonic = false;
            this.lblProgressSubtitle.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblProgressSubtitle_LinkClicked);
            // 
            // lblUserActionGroupbox
            // 
            this.lblUserActionGroupbox.Controls.Add(this.lblUserActionText);
            this.lblUserActionGroupbox.Controls.Add(this.lblUserActionIcon);
            resources.ApplyResources(this.lblUserActionGroupbox, "lblUserActionGroupbox");
            this.lblUserActionGroupbox.Name = "lblUserActionGroupbox";
            this.lblUserActionGroupbox.TabStop = false;
            // 
            // lblUserActionText
            // 
            resources.ApplyResources(this.lblUserActionText, "lblUserActionText");
            this.lblUserActionText.Name = "lblUserActionText";
            this.lblUserActionText.UseMnemonic = false;
            this.lblUserActionText.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblUserActionText_LinkClicked);
            // 
            // lblUserActionIcon
            // 
            resources.ApplyResources(this.lblUserActionIcon, "lblUserActionIcon");
            this.lblUserActionIcon.Image = OutlookAgent.Properties.Resources.info;
            this.lblUserActionIcon.Name = "lblUserActionIcon";
            this.lblUserActionIcon.TabStop = false;
            // 
            // ctxMenuStripOptions
            // 
            this.ctxMenuStripOptions.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.ctxMenuStripOptions.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.logsToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.ctxMenuStripOptions.Name = "contextMenuStrip1";
            resources.ApplyResources(this.ctxMenuStripOptions, "ctxMenuStripOptions");
            // 
            // logsToolStripMenuItem
            // 
            this.logsToolStripMenuItem.Name = "logsToolStripMenuItem";
            resources.ApplyResources(this.logsToolStripMenuItem, "logsToolStripMenuItem");
            this.logsToolStripMenuItem.Click += new System.EventHandler(this.logsToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            resources.ApplyResources(this.aboutToolStripMenuItem, "aboutToolStripMenuItem");
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // AgentWizardForm
            // 
            this.AcceptButton = this.ConfigPane_StartButton;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.ProgressPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "AgentWizardForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AgentWizardForm_FormClosing);
            this.Load += new System.EventHandler(this.AgentWizardForm_Load);
            this.ProgressPanel.ResumeLayout(false);
            this.ProgressPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLicenseStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picOneDriveStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picTeamsStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picOutlookStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picPreScriptStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picPostScriptStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblProgressIcon)).EndInit();
            this.lblUserActionGroupbox.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.lblUserActionIcon)).EndInit();
            this.ctxMenuStripOptions.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Controls created in InitializeComponent; the internal ones can be reached from other
        /// classes in this assembly.
        /// </summary>
        internal System.Windows.Forms.Label lblAccount;
        internal System.Windows.Forms.TextBox tbEmailAddress;
        private System.Windows.Forms.Panel ProgressPanel;
        internal System.Windows.Forms.LinkLabel lblProgressSubtitle;
        internal System.Windows.Forms.Label lblProgressTitle;
        internal System.Windows.Forms.Button ConfigPane_StartButton;
        internal System.Windows.Forms.Button ProgressPane_Secondary_CancelButton;
        /// <summary>
        /// A PictureBox despite its name; OdbConfigCheckTimer_Abandon uses it to get onto the UI
        /// thread.
        /// </summary>
        internal System.Windows.Forms.PictureBox lblProgressIcon;
        internal System.Windows.Forms.GroupBox lblUserActionGroupbox;
        internal System.Windows.Forms.Button ProgressPane_Secondary_RestartButton;
        private System.Windows.Forms.ComboBox cbProfileNames;
        private System.Windows.Forms.Label lblOneDrive;
        private System.Windows.Forms.Label lblTeams;
        private System.Windows.Forms.Label lblOutlook;
        private System.Windows.Forms.Label lblPreScript;
        private System.Windows.Forms.Label lblPostScript;
        private System.Windows.Forms.LinkLabel lblOneDriveStatus;
        private System.Windows.Forms.LinkLabel lblTeamsStatus;
        private System.Windows.Forms.LinkLabel lblOutlookStatus;
        private System.Windows.Forms.LinkLabel lblPreScriptStatus;
        private System.Windows.Forms.LinkLabel lblPostScriptStatus;
        private System.Windows.Forms.PictureBox picOneDriveStatus;
        private System.Windows.Forms.PictureBox picTeamsStatus;
        private System.Windows.Forms.PictureBox picOutlookStatus;
        private System.Windows.Forms.PictureBox picPreScriptStatus;
        private System.Windows.Forms.PictureBox picPostScriptStatus;
        private System.Windows.Forms.Label lblLicense;
        private System.Windows.Forms.LinkLabel lblLicenseStatus;
        private System.Windows.Forms.PictureBox picLicenseStatus;
        /// <summary>
        /// Enabled while WaitUserAction waits; SetFinishButton covers it with the Finish button at
        /// the end.
        /// </summary>
        internal System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Label lblAddressHint;
        private System.Windows.Forms.ContextMenuStrip ctxMenuStripOptions;
        private System.Windows.Forms.ToolStripMenuItem logsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.Button btnOptions;
        private System.Windows.Forms.Label lblHDiv;
        private System.Windows.Forms.Label lblMarker;
        private System.Windows.Forms.Label lblSteps;
        internal System.Windows.Forms.LinkLabel lblUserActionText;
        internal System.Windows.Forms.PictureBox lblUserActionIcon;

        #endregion
    }
#pragma warning restore S1192 // String literals should not be duplicated
}
