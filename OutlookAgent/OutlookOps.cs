/*
 * Handles classic desktop Outlook. It finds Outlook.exe through the registry, launches it with a
 * named profile, closes it through COM interop, and reports whether it is active. GetOutlookPath
 * is shared by IsOutlookInstalled and LaunchOutlookWithProfile. IsActive reuses the new Outlook
 * registry flag and inverts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OutlookAgentLib;

namespace OutlookAgent
{
  public class OutlookOps : IOutlookOps
  {
    public void CloseOutlook()
    {
      try
      {
        // Creating the interop Application object and calling Quit asks Outlook to close. Any COM
        // failure, for example Outlook not being installed, is logged as a warning and swallowed.
        var outlook = new Microsoft.Office.Interop.Outlook.Application();
        outlook.Quit();
      }
      catch (Exception ex)
      {
        Log.Warning(ex.Message);
      }
    }

    public IEnumerable<string> FindAccounts()
    {
      var reg = new OutlookRegistry();
      return reg.FindAccounts();
    }

    /// <summary>
    /// The App Paths key is tried first and the Click-to-Run store second; if neither gives a path,
    /// the result is an empty string.
    /// </summary>
    public string GetOutlookPath()
    {
      var path = GetOutlookPathFromAppPaths();
      if (!string.IsNullOrEmpty(path))
        return path;
      path = GetOutlookPathFromClickToRun();
      if (!string.IsNullOrEmpty(path))
        return path;
      return string.Empty;

    }

    public bool IsOutlookInstalled()
    {
      var outlookPath = GetOutlookPath();
      if (outlookPath.Length == 0)
        return false;
      // A registry entry alone is not enough; the file must also exist on disk.
      if (File.Exists(outlookPath))
      {
        return true;
      }
      return false;
    }

    private static string GetOutlookPathFromAppPaths()
    {
      try
      {
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE"))
        {
          if (key == null)
          {
            return "";
          }
          // App Paths stores a directory, so the file name is appended, e.g. C:\Office\root gives
          // C:\Office\root\Outlook.exe. A missing or non-string value yields "".
          var path = key.GetValue(@"Path") as string;
          if (!string.IsNullOrEmpty(path))
          {
            if (!path.EndsWith(@"\"))
              path += @"\";
            path += "Outlook.exe";
          }
          return path ?? "";
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex.ToString());
      }
      return "";
    }

    private static string GetOutlookPathFromClickToRun()
    {
      try
      {
        // The registry view matches the OS bitness, so a 32-bit process on 64-bit Windows reads
        // the 64-bit hive instead of the redirected one.
        var viewType = System.Environment.Is64BitOperatingSystem
          ? Microsoft.Win32.RegistryView.Registry64
          : Microsoft.Win32.RegistryView.Registry32;
        using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, viewType))
        using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Office\16.0\ClickToRunStore\Applications"))
        {
          var path = key?.GetValue("Outlook") as string;
          return path ?? string.Empty;
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex.ToString());
      }
      return string.Empty;
    }

    public bool IsOutlookRunning()
    {
      return OutlookAgentLib.ProcessRoutines.IsAppRunning("outlook");
    }

    public OperationResult LaunchOutlookWithProfile(string profileName)
    {
      try
      {
        var exePath = GetOutlookPath();
        var profile = AgentProcess.ValidatedText(profileName);
        var strExeWorkingDir = System.IO.Path.GetDirectoryName(exePath);

        if (!string.IsNullOrEmpty(profile))
        {
          var info = new System.Diagnostics.ProcessStartInfo
          {
            Arguments = string.Format("/profile {0}", profile),
            FileName = exePath,
            UseShellExecute = false,
            WorkingDirectory = strExeWorkingDir
          };
          Log.Information("Starting Outlook " + exePath + " with profile " + profileName);
          var process = System.Diagnostics.Process.Start(info);
          // Waits up to 60000 ms for Outlook to become idle, then reports Success whether or not
          // it did.
          process?.WaitForInputIdle(Convert.ToInt32(TimeSpan.FromMinutes(1).TotalMilliseconds));
          return OperationResult.Success();
        }
        else
        {
          return OperationResult.Failure("Profile name is null or empty.");
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex.ToString());
        return OperationResult.Failure(ex);
      }
    }

    public bool? IsActive()
    {
      // New Outlook enabled means classic is inactive, so the flag is inverted; null stays null.
      var reading = NewOutlookOps.GetRegistryUseNewOutlookValue();
      if (!reading.HasValue)
        return null;
      return !reading.Value;
    }
  }
}
