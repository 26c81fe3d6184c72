/*
 * Windows service host that starts and stops the activity set and, from the command line, can also
 * install or uninstall itself. OnStart first reads the Mode argument, installing or uninstalling
 * the service through ManagedInstallerClass when asked, then creates and starts the Activities.
 * OnStop stops them, and Dispose releases them along with the component container. RunAsConsole
 * drives the same OnStart and OnStop pair around a console prompt, or prints usage when a help
 * flag is given.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;


namespace DUALicenseManagementService
{
   public class DUA_LMS : ServiceBase
   {
      public static string DUAServiceName = "DUALicenseManagementService";
      public static string DUAServiceDisplayName = "Desktop Update Agent Licensing";
      public static string DUAServiceDescription = "Contoso Desktop Update Agent Licensing monitor";
      private Activities activities;
      private IContainer components;
      private bool disposed = false;

      public DUA_LMS()
      {
         InitializeComponent();
      }

      /// <summary>
      /// Lets the service run without the service control manager. A help flag goes straight to
      /// usage; otherwise the activities run until Console.ReadLine returns, and then OnStop stops
      /// them.
      /// </summary>
      public void RunAsConsole(string[] args)
      {
         if (IsArgumentFlagExists(args, "help", "-help", "--help", "?", "/?", "-?"))
         {
            PrintUsage();
            return;
         }

         OnStart(args);

         Console.WriteLine("Press any key to exit...");
         Console.ReadLine();

         OnStop();
      }

      protected override void OnStart(string[] args)
      {
         try
         {
            base.OnStart(args);


            // optionally run
            InitializeAgent(args);
            activities = new Activities();

            activities.StartActivities();
         }
         catch (Exception ex)
         {
            // Rethrown so that a start that runs no activities is reported as failed.
            Log.Error(ex, "Exception in OnStart()");
            throw;
         }
      }

      /// <summary>
      /// If OnStart failed before activities was assigned, the call below throws a
      /// NullReferenceException, which is only logged here.
      /// </summary>
      protected override void OnStop()
      {
         try
         {
            activities.StopActivities();
         }
         catch(Exception ex)
         {
            Log.Error(ex, "Exception in OnStop()");
         }
      }

      /// <summary>
      /// The disposed flag makes a second call return at once.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposed)
            return;
         if (disposing)
         {
            components?.Dispose();
            activities?.Dispose();
         }
         
         base.Dispose(disposing);
         disposed = true;
      }

      private void InitializeComponent()
      {
         components = new System.ComponentModel.Container();
         this.ServiceName = DUA_LMS.DUAServiceName;
      }

      /// <summary>
      /// Reads Mode:VALUE as an AgentMode name, ignoring case, and defaults to Service when it is
      /// absent. An unknown name makes Enum.Parse throw, which OnStart logs and rethrows. Only the
      /// install and uninstall modes act here; every other mode falls through.
      /// </summary>
      private void InitializeAgent(string[] args)
      {
         //check if we need to install service
         AgentMode mode = GetArgumentValue(args, "mode", (a) => { return (AgentMode)Enum.Parse(typeof(AgentMode), a, true); }, AgentMode.Service);
         switch (mode)
         {
            case AgentMode.Install:
            case AgentMode.InstallForce:
               InstallService(mode == AgentMode.InstallForce);
               return;
            case AgentMode.Uninstall:
               UninstallService();
               return;
         }
      }

      /// <summary>
      /// With force set, an existing service is removed first. A Win32 error 1073 that the
      /// installer wraps as the inner exception counts as success, so installing a service that is
      /// already present is not an error; any other failure is rethrown.
      /// </summary>
      private void InstallService(bool force)
      {
         if (force)
            UninstallService();

         try
         {
            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
         }
         catch (InvalidOperationException invOpEx)
         {
            var win32Ex = invOpEx.InnerException as Win32Exception;
            if (win32Ex != null)
            {
               if (win32Ex.NativeErrorCode == 1073) //FAILED_SERVICE_ALREADY_EXISTS
                  return;
            }
            throw;
         }
      }

      /// <summary>
      /// Mirrors InstallService: error 1060 from the innermost exception counts as success, so
      /// uninstalling an absent service is not an error.
      /// </summary>
      private void UninstallService()
      {
         try
         {
            ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
         }
         catch (Exception invInstallEx) when (invInstallEx is InstallException || invInstallEx is InvalidOperationException)
         {
            // InstallHelper wraps the installer's error in an InvalidOperationException.
            var win32Ex = invInstallEx.GetBaseException() as Win32Exception;
            if (win32Ex != null)
            {
               if (win32Ex.NativeErrorCode == 1060) //FAILED_SERVICE_DOES_NOT_EXIST
                  return;
            }
            throw;
         }
      }

      private void PrintUsage()
      {
         string exec_Name = AppDomain.CurrentDomain.FriendlyName;
         Console.WriteLine("{0} - Command Line Usage", DUAServiceDescription);
         Console.WriteLine(" Command line arguments are separated by a space character.");
         Console.WriteLine(" Argument values containing a space should be surrounded by double quotes. e.g. \"ARG:Value With Space\"");
         Console.WriteLine(" Arguments and values are separated by colon character. e.g. ARG:VAL");
         Console.WriteLine();

         Console.WriteLine("{0} [Config:] [Mode:]", exec_Name);
         Console.WriteLine();
         Console.WriteLine(" Mode - Service Execution Mode");
         Console.WriteLine("  {0}\t{1}", nameof(AgentMode.Console), "Run from console (Default when executing from command line)");
         Console.WriteLine("  {0}\t{1}", nameof(AgentMode.Config), "Dump config to console");
         Console.WriteLine("  {0}\t{1}", nameof(AgentMode.Install), "Add Windows Service");
         Console.WriteLine("  {0}\t{1}", nameof(AgentMode.InstallForce), "Add Windows Service (Remove existing)");
         Console.WriteLine("  {0}\t{1}", nameof(AgentMode.Uninstall), "Removes Windows Service");
         Console.WriteLine();

         Console.WriteLine("{0} Help", exec_Name);
         Console.WriteLine();
         Console.WriteLine(" Help - Display this usage statement");
         Console.WriteLine();
      }

      /// <summary>
      /// Finds the single argument that starts with arg and passes the text after its first colon
      /// to retFunc; for example, "Mode:Install" gives "Install". Without a colon, IndexOf returns
      /// -1, so the whole argument is passed. Two matching arguments make SingleOrDefault throw an
      /// InvalidOperationException, and null or empty args give defaultValue.
      /// </summary>
      private T GetArgumentValue<T>(string[] args, string arg, Func<string, T> retFunc, T defaultValue = default(T))
      {
         if (null != args && 0 < args.Length)
         {
            string arg_value = args.SingleOrDefault(a => a.StartsWith(arg, StringComparison.InvariantCultureIgnoreCase));
            if (!string.IsNullOrEmpty(arg_value))
               return retFunc(arg_value.Substring(arg_value.IndexOf(':') + 1));
         }
         return defaultValue;
      }

      /// <summary>
      /// Matches whole arguments exactly, ignoring case, so "-help" counts but "-helpme" does not.
      /// With no arguments it returns false before flagValues is checked.
      /// </summary>
      private bool IsArgumentFlagExists(string[] args, params string[] flagValues)
      {
         if (null != args && 0 < args.Length)
         {
            if (null == flagValues || 0 == flagValues.Length)
               throw new ArgumentNullException("flagValues", "Must pass flagValues to search for");
                        
            return args.Any(a => flagValues.Any(f => f.Equals(a, StringComparison.InvariantCultureIgnoreCase)));
         }
         return false;
      }
   }
}
