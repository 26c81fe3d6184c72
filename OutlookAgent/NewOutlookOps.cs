/*
 * Moves the new Outlook app from one signed-in user to another by editing local OneAuth account
 * files and identity caches, then relaunching the packaged app with an import file.
 * ReconfigureOutlookForNewUser drives the whole flow: it closes the app, signs out the previous
 * accounts, rewrites the account files, and then calls StartOutlook. StartOutlook writes the JSON
 * import file that lists the target account plus every account to keep.
 * GetRegistryUseNewOutlookValue is public and static, so the classic Outlook operations can read
 * the same registry flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using OutlookAgentLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutlookAgent
{
  public class NewOutlookOps : INewOutlookOps
  {
    /*
     * Outlook executable filename used to terminate all instances 
     */
    private readonly string OutlookExeName = "olk.exe";

    /// <summary>
    /// The order matters: Outlook is killed before any files are touched, and the account file is
    /// created or updated before Outlook is started. Any exception that escapes becomes
    /// Failure(ex), but a failed source-file delete is only logged.
    /// </summary>
    public OperationResult ReconfigureOutlookForNewUser(ProgramArguments programArgs, CancellationToken cancel)
    {
      try
      {
        // See what accounts do we need to keep during this migration.
        CloseOutlook();
        // Signs out the two previous accounts (the email address itself and UPN).
        var accountsToSignOut = new[] {programArgs.PreviousAddress, programArgs.PreviousUserName};
        // Both the previous SMTP address and the previous UPN are signed out, because an account
        // may have been registered under either name.
        OneAuthAccountUtils.SignOutNewOutlook(accountsToSignOut);
        // Except is deferred and drops duplicates, so the filtered list is only produced when the
        // import JSON is built inside StartOutlook.
        var accountsToKeep = OneAuthAccountUtils.FindAccountsNewOutlook().Except(accountsToSignOut);

        var oneAccountsDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Microsoft\OneAuth\accounts";
        var sourceFile = Path.Combine(oneAccountsDir, programArgs.SourceUserObjectId);
        var fileProxy = new FileProxy();
        try
        {
          Log.Information($"Deleting file: '{sourceFile}'");
          // The account file is named by the source user's object id. A failed delete is logged
          // and the migration carries on.
          fileProxy.DeleteFile(sourceFile);
        }
        catch (Exception ex)
        {
          Log.Error($"Failed to delete file: '{sourceFile}'. {ex.Message}");
        }

        var identityCacheDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Microsoft\IdentityCache";
        var directory = new DirectoryProxy();
        directory.ClearDirectory(identityCacheDir);

        // Apparently 24.1318.01123.407 still uses the identity cache under this location
        var legacyIdentityCacheDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Microsoft\Olk";
        directory.ClearDirectory(legacyIdentityCacheDir);

        var accountFile = Path.Combine(oneAccountsDir, programArgs.TargetUserObjectId);
        // A new target account file gets a freshly built config and its directory is created if
        // needed; an existing one is updated in place.
        if (!File.Exists(accountFile))
        {
          var accountConfig = OneAuthAccountUtils.CreateAccountConfig(programArgs);
          if (!directory.Exists(oneAccountsDir))
          {
            Log.Information("Creating directory: " + oneAccountsDir);
            directory.CreateDirectory(oneAccountsDir);
          }
          Log.Information("Creating account file: " + accountFile);
          fileProxy.WriteAllText(accountFile, accountConfig);
        }
        else
        {
          Log.Information("Account config file already exists: " + accountFile);
          OneAuthAccountUtils.UpdateAccountConfig(accountFile);
        }

        // The lock on the source account path is held while Outlook starts and configures itself.
        // It is released when the using block ends, including on the early StartFailed return.
        using (new FileLock(Path.Combine(oneAccountsDir, programArgs.SourceUserObjectId)))
        {
          var outlookStarted = StartOutlook(programArgs, accountsToKeep);
          if (!outlookStarted)
          {
            Log.Error("Failed to start New Outlook");
            return OperationResult.Failure("StartFailed");
          }

          // A timeout or cancellation here only logs a warning; the method still returns Success.
          if (!OneAuthAccountUtils.WaitForConfigFileToBeUpdated(accountFile, cancel))
          {
            Log.Warning("Awaiting for Outlook to complete configuration has failed.");
          }
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex);
        return OperationResult.Failure(ex);
      }

      return OperationResult.Success();
    }

    /// <summary>
    /// Kills every process with this executable name, whichever user owns it.
    /// </summary>
    public void CloseOutlook()
    {
      ProcessRoutines.KillAllProcessesOfExecutable(this.OutlookExeName);
    }

    public IEnumerable<string> FindAccounts()
    {
        return OneAuthAccountUtils.FindAccountsNewOutlook();
    }

    public bool IsOutlookInstalled()
    {
        return WinPackages.IsPackageInstalled(PackageNameId.NewOutlook, PackagePublisherId.Microsoft);
    }

    public bool IsOutlookRunning()
    {
      return ProcessRoutines.IsAppRunningAsUser(Environment.UserDomainName + "\\" + Environment.UserName, OutlookExeName);
    }

    /// <summary>
    /// The result is true when the cmd.exe process object was created; it does not confirm that
    /// Outlook itself started.
    /// </summary>
    private bool StartOutlook(ProgramArguments programArgs, IEnumerable<string> accountsToKeep)
    {
      var configurationImportFile = CreateOutlookConfigurationImportFile(programArgs, accountsToKeep);
      var command = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
      // The import file path is quoted so that spaces in the profile path stay one argument.
      var arguments = @"/c start shell:AppsFolder\Microsoft.OutlookForWindows_8wekyb3d8bbwe!Microsoft.OutlookForWindows --importConfigurationFile """ + configurationImportFile + @"""";
      var si = new ProcessStartInfo
      {
        FileName = command,
        Arguments = arguments,
        UseShellExecute = false,
      };
      Log.Information($"Starting New Outlook {command} {arguments}");
      using (var process = Process.Start(si))
        return null != process;
    }

    public bool? IsActive()
    {
      return GetRegistryUseNewOutlookValue();
    }

    public static bool? GetRegistryUseNewOutlookValue()
    {
      using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Microsoft\Office\16.0\Outlook\Preferences"))
      {
        var value = key?.GetValue("UseNewOutlook");
        if (value == null)
          return null;
        // The value is expected to be a DWORD: 0 gives false and any other number gives true, e.g.
        // 1 gives true. A missing key or value gives null.
        var intVal = (int?)value;
        return intVal != 0;
      }
    }

    private static string CreateOutlookConfigurationImportFile(ProgramArguments programArgs, IEnumerable<string> accountsToKeep)
    {
      var importData = CreateOutlookConfigurationImport(programArgs, accountsToKeep);
      var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ?? "";
      // The file is always written to the same path under LocalAppData\Temp, overwriting the
      // previous one.
      var importFilePath = Path.Combine(localAppData, @"Temp\OutlookConfigurationImport.json");
      File.WriteAllText(importFilePath, importData);
      return importFilePath;
    }

    /// <summary>
    /// {UPN} appears twice, in officeIdentity and in the first account, and both are replaced;
    /// {SMTP} appears once.
    /// </summary>
    private static string OutlookConfigurationImportTemplate = @"{
  ""version"":5,
  ""audienceGroupSnapshot"":""Production"",
  ""channelSnapshot"":""CC"",
  ""source"":""win32"",
  ""officeIdentity"":
  {
       ""upn"":""{UPN}"",
       ""providerHint"":""organization""
  },
  ""accounts"":[
  {
       ""smtp"":""{SMTP}"",
       ""upn"":""{UPN}"",
       ""providerHint"":""organization""
  }],
  ""settings"":
  {
       ""accountSettings"":[]
  },
  ""dataFiles"":[]
}
";

    private static string CreateOutlookConfigurationImport(ProgramArguments programArgs, IEnumerable<string> accountsToKeep)
    {
      var importData = OutlookConfigurationImportTemplate.Replace("{SMTP}", programArgs.Address).Replace("{UPN}", programArgs.UserName);
      dynamic import = JsonConvert.DeserializeObject(importData);
      foreach (var account in accountsToKeep.Select(acc => new
      {
        smtp = acc,
        upn = acc,
        providerHint = "organization"
      }
      ))
      {
        import["accounts"].Add(JToken.FromObject(account));
      }
      return JsonConvert.SerializeObject(import, Formatting.Indented);
    }
  }
}
