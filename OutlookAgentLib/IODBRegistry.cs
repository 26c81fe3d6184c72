/*
 * Registry contract for OneDrive for Business: find the executable and accounts, read user
 * folders, and unlink, undo or clear backups.
 */
using Microsoft.Win32;

namespace OutlookAgentLib
{
    public interface IODBRegistry
    {
        string GetOneDriveExecutablePath();
        string FindOneDriveBusinessAccount(string findKey, string findValue);
        string GetUserFolderValue(string accountKeyName);
        bool UnlinkAccount(string accountKeyName, string folderPath);
        void UndoUnlinkAccount();
        void ClearBackupFiles();
    }
}
