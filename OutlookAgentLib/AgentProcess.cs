using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace OutlookAgentLib
{
    /// <summary>
    /// One switch of a helper's command line: "-Cmd Value", or "-Cmd" alone when Value is empty.
    /// </summary>
    public class ProcessArg
    {
        public string Cmd { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Starts the helper that matches the bitness of the installed Outlook (OutlookAgent64.exe or
    /// OutlookAgent32.exe, beside this program) and reports how it ended.
    /// </summary>
    public class AgentProcess
    {
        private Process m_Process;

        /// <summary>
        /// Raised when the helper ends, if it was started with bWait.
        /// </summary>
        public event EventHandler Exited;

        public int ExitCode => m_Process.ExitCode;

        /// <summary>
        /// Text fit for a command line: quotes are removed and the text is quoted; a blank text
        /// gives an empty string.
        /// </summary>
        public static string ValidatedText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return "\"" + text.Replace("\"", string.Empty) + "\"";
        }

        public void Start(List<ProcessArg> args, bool bWait)
        {
            var exeName = OutlookRegistry.GetBitnessOfInstalledOutlookVersion() == 64 ? "OutlookAgent64.exe" : "OutlookAgent32.exe";
            var arguments = string.Join(" ", args.Select(a => string.IsNullOrEmpty(a.Value) ? "-" + a.Cmd : "-" + a.Cmd + " " + ValidatedText(a.Value)));

            m_Process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName),
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = bWait
            };
            m_Process.Exited += (sender, e) => Exited?.Invoke(this, e);
            Log.Information("Starting {0} {1}", exeName, arguments);
            m_Process.Start();
        }

        public bool WaitFor(int milliseconds)
        {
            return m_Process.WaitForExit(milliseconds);
        }

        /// <summary>
        /// True when the helper has ended with a success exit code.
        /// </summary>
        public bool IsTerminatedSuccess()
        {
            return m_Process.HasExited && AgentLibUtils.IsExitCodeSuccess((ExitCodes)m_Process.ExitCode);
        }

        public void Kill()
        {
            try
            {
                if (!m_Process.HasExited)
                    m_Process.Kill();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in AgentProcess.Kill()");
            }
        }
    }
}
