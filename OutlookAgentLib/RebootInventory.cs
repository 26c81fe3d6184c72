using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace OutlookAgentLib
{
	/// <summary>
	/// Sets autostart after reboot operation and initiate reboot
	/// </summary>
	public class RebootInventory : IRebootInventory
	{
		const string AutostartRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\";
		public const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

		[DllImport("kernel32.dll")]
		public static extern UInt32 GetLastError();

		/// <summary>Adds a autostart entry for the DesktopUpdateAgent to HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run</summary>
		public void ScheduleAutostart()
		{
			// The value name is the title of the assembly that contains this class.
			// ScheduleAutostart and CleanupAutostart therefore agree on it whichever executable
			// calls them.
			string AutostartKeyname = GetAutostartAppSubkeyName();
			string executablePath = Assembly.GetEntryAssembly().Location;

			using (RegistryKey current = RegistryBase.GetBaseCurrentUserKey())
			using (RegistryKey SoftwareEntry = current.CreateSubKey(AutostartRegKey, true))
			{
				// At next logon Windows runs "<exe path> -autostart", the path quoted so that spaces
				// in it stay, and ParseCommandLine turns that into RebootAutostart = true.
				SoftwareEntry.SetValue(AutostartKeyname, $"\"{executablePath}\" -autostart", RegistryValueKind.String);
				Log.Information("Autostart entry added.");
			}
		}


		/// <summary>
		/// Remove the autostart entry from HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run
		/// </summary>
		public static void CleanupAutostart()
		{
			try
			{
				using (RegistryKey current = RegistryBase.GetBaseCurrentUserKey())
				using (RegistryKey SoftwareEntry = current.CreateSubKey(AutostartRegKey, true))
				{
					string AutostartKeyname = GetAutostartAppSubkeyName();
					// DeleteValue throws when the value is absent. The catch below logs it, so
					// cleaning up twice logs an error but never throws.
					SoftwareEntry.DeleteValue(AutostartKeyname);

					Log.Information("Autostart entry removed.");
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "");
			}
		}

		/// <summary>
		/// Get the OneDrive autostart value
		/// </summary>
		/// <returns>OneDrive autostart value</returns>
		public string GetOneDriveAutostartValue()
		{
			// Returns null when there is no OneDrive value. CreateSubKey creates the Run key if it
			// does not exist.
			using (RegistryKey current = RegistryBase.GetBaseCurrentUserKey())
			using (RegistryKey SoftwareEntry = current.CreateSubKey(AutostartRegKey, false)) // Read-Only
			{
				return (string)SoftwareEntry.GetValue("OneDrive", null);
			}
		}

		/// <summary>
		/// Removes the OneDrive autostart from the registry 
		/// </summary>
		public void DeleteOneDriveAutostartValue()
		{
			using (RegistryKey current = RegistryBase.GetBaseCurrentUserKey())
			using (RegistryKey SoftwareEntry = current.CreateSubKey(AutostartRegKey, true)) // Writable
			{
				// Throws ArgumentException when no OneDrive value exists, and nothing here catches
				// it. Read it first with GetOneDriveAutostartValue so it can be restored.
				SoftwareEntry.DeleteValue("OneDrive");
				
				Log.Information("OneDrive Autostart temporarily removed.");
			}
		}

		/// <summary>
		/// Restores the onedrive value by writing the original value back to the registry.
		/// This should be done before the application exits, so OneDrive is started during the next logon.
		/// </summary>
		/// <param name="value">See the original OneDrive registry value in 'HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run'</param>
		public void SetOneDriveAutostartValue(string value)
		{
			using (RegistryKey current = RegistryBase.GetBaseCurrentUserKey())
			using (RegistryKey SoftwareEntry = current.CreateSubKey(AutostartRegKey, true)) // Writable
			{
				SoftwareEntry.SetValue("OneDrive", value, RegistryValueKind.String);
				Log.Information("OneDrive Autostart restored.");
			}
		}

		/// <summary>
		/// Get autostart registry entry for the DesktopUpdateAgent
		/// This will be used as the Registry Key Name under HKCU\SOFTWARE\Microsoft\Windows\CurrentVersion\Run
		/// </summary>
		/// <returns>The title of the executing assembly.</returns>
		private static string GetAutostartAppSubkeyName() 
        {
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			AssemblyTitleAttribute titleAttribute = executingAssembly.GetCustomAttribute<AssemblyTitleAttribute>();

			// Throws NullReferenceException if the assembly has no AssemblyTitleAttribute.
			return titleAttribute.Title;
        }

		/// <summary>
		/// Start a cmd.exe to initiate a system restart after about 30s
		/// </summary>
		public static void InitiateSystemRestart()
		{
			System.Diagnostics.Process reboot = new System.Diagnostics.Process();
			var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
			var cmdexe = Path.Combine(systemFolder, "cmd.exe");

			reboot.StartInfo.FileName = cmdexe;
			reboot.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
			// Returns as soon as cmd starts, and Windows restarts about 30 seconds later. Running
			// "shutdown -a" within that window cancels it.
			reboot.StartInfo.Arguments = "/c shutdown -r -t 30";
			reboot.Start();
		}

		public static OperationResult MoveFileAfterReboot(string existingName, string newName)
		{
			// The move is only registered now; Windows performs it at the next boot. This flag
			// needs administrator or LocalSystem rights.
			if (!MoveFileEx(existingName, newName, MOVEFILE_DELAY_UNTIL_REBOOT))
			{
				var error = Marshal.GetLastWin32Error();
				Log.Error($"MoveFileEx error: '{error}'");
				return OperationResult.Failure($"MoveFileEx error: '{error}'");
			}

			Log.Information("Directory will be renamed after reboot: " + existingName + " => " + newName);
			return OperationResult.Success();
		}

		/// <summary>
		/// Queries the DateTime of the last time a computer restarted. It is a static method, so no need to call it on an instance.
		/// e.g. var lastReboot = RebootInventory.GetLastRebootTime();
		/// </summary>
		/// <returns>DateTime of the last reboot. DateTime.MinValue on error</returns>
		public static DateTime GetLastRebootTime()
		{
			try
			{
				// Primary=true restricts the query to the running operating system instance.
				ObjectQuery objectQuery = new ObjectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary=true");
				ManagementObjectSearcher mos = new ManagementObjectSearcher(objectQuery);
				var objects = mos.Get().Cast<ManagementBaseObject>().ToList();
				if (objects.Any())
				{
					var firstObject = objects.First();
					// LastBootUpTime is a CIM DATETIME string; the converter returns it as local
					// time.
					return ManagementDateTimeConverter.ToDateTime(firstObject.Properties["LastBootUpTime"].Value.ToString());
				}
			}
			catch (Exception ex)
			{
				Log.Warning(ex.ToString());
			}

			// Reached on any error, or when WMI returns no row.
			return DateTime.MinValue;
		}

		/// <summary>
		/// Queries DuaAppRegistry.GetBinaryValue("RebootDecisionTime"). It is a static method, so no need to call it on an instance.
		/// </summary>
		/// <returns>DateTime.MinValue on error</returns>
		public static DateTime GetRebootDecisionTime()
		{
			try
			{
				var value = DuaAppRegistry.GetBinaryValue("RebootDecisionTime");
				if (value != null)
				{
					// Reads the first 8 bytes as a DateTime.ToBinary value. A shorter array throws
					// ArgumentException, which is logged and yields DateTime.MinValue.
					return DateTime.FromBinary(BitConverter.ToInt64(value, 0));
				}
			}
			catch (Exception ex)
			{
				Log.Warning(ex.ToString());
			}

			return DateTime.MinValue;
		}
	}
}
