using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OutlookAgentLib;
using OutlookAgent.Properties;

namespace OutlookAgent
{
  /// <summary>
  /// Outlook Agent entry point.
  /// </summary>
  internal static class Program
  {
    /// <summary>
    /// Improve readability by isolating call to Dll function.
    /// </summary>
    /// <returns>DLL call.</returns>
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      try
      {
        // Only Exception objects are logged; other thrown objects are ignored.
        AppDomain.CurrentDomain.UnhandledException +=
            new UnhandledExceptionEventHandler(delegate (object sender, UnhandledExceptionEventArgs arg)
            {
              var ex = arg.ExceptionObject as Exception;
              if (ex != null)
              {
                Log.Error($"Unhandled exception: {ex}");
              }
            });
        var settings = new Settings();
        // Case-insensitive parse. An unknown level name throws and ends in the message box below.
        Log.LoggingLevel = (TraceLevel)Enum.Parse(typeof(TraceLevel), settings.LogLevel, true);
        var programArgs = ProgramArguments.ParseCommandLine(args);
        Log.Init(programArgs.LogFilePath);
        var currentDate = DateTime.Now.ToString("MM/dd/yyyy");
        Log.Information($"Version {FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion} main agent started. ");
        Log.Information("Current date (MM/dd/yyyy): " + currentDate);
        Log.Verbose(settings.LogLevel + " logs.");
        // Major version 6 and up is Vista or later, where SetProcessDPIAware exists; other systems have no user32.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6)
        {
          SetProcessDPIAware();
        }
        // Must run before any window is created, or WinForms throws.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var controller = new SingleInstanceController();
        controller.Run(args);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        // Fatal startup errors are shown to the user, titled with the assembly title.
        MessageBox.Show(ex.ToString(),
            Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }
  }
}
