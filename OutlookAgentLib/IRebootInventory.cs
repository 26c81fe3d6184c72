using Microsoft.Win32;

namespace OutlookAgentLib
{
    /// <summary>
    /// Interface for managing things scheduled to occur on machine startup
    /// </summary>
    /// <remarks>
    ///     - GetOneDriveAutostartValue: Get the name of the OneDrive.exe Startup args value.
    ///     - DeleteOneDriveAutostartValue: Delete the OneDrive.exe Startup args value: HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run.
    ///     - SetOneDriveAutostartValue: Sets the OneDrive.exe Startup args value: HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run.
    ///     - ScheduleAutostart: Schedule a task to run on system startup.
    /// </remarks>
    public interface IRebootInventory
    {
        /// <summary>
        /// The Get, Delete and Set methods let a caller save OneDrive's Run value, remove it during
        /// migration and restore it afterwards.
        /// </summary>
        string GetOneDriveAutostartValue();
        void DeleteOneDriveAutostartValue();
        void SetOneDriveAutostartValue(string value);
        /// <summary>
        /// Schedules the agent to run again on the next system startup.
        /// </summary>
        void ScheduleAutostart();
    }
}
