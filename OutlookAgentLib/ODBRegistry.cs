/*
 * Reads and changes the current user's OneDrive for Business registry data. It checks whether
 * OneDrive is present and has Business accounts, matches an account by email or cid, and unlinks
 * an account by deleting its Accounts subkey and its Explorer desktop namespace entry. Before each
 * deletion it exports the key with reg.exe to a temp file and keeps that file's path in a
 * property. UndoUnlinkAccount imports those files again, and ClearBackupFiles deletes them, so
 * either call belongs after UnlinkAccount. It also sets and removes the per-tenant
 * DisableCustomRoot policy value under HKEY_USERS for a given SID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace OutlookAgentLib
{
    public class ODBRegistry : RegistryBase, IODBRegistry
    {
        private const string ODBRegistryRootPath = @"Software\Microsoft\OneDrive";

        public const string OneDriveRoot = @"Software\Policies\Microsoft\OneDrive";
        /// <summary>
        /// Subkey of OneDriveRoot. Its value names are tenant IDs, not settings.
        /// </summary>
        public const string OneDriveDisableCustomRoot = @"Software\Policies\Microsoft\OneDrive\DisableCustomRoot";


        /// <summary>
        /// Returns the OneDriveTrigger text, or an empty string when the OneDrive key is missing or
        /// a read throws, since the exception is logged and swallowed.
        /// </summary>
        public string GetOneDriveExecutablePath()
        {
            var oneDrivePath = string.Empty;
            try
            {
                using var odRk = GetBasePathRegistryKey(ODBRegistryRootPath, false);
                if (odRk == null)
                {
                    Log.Verbose("Registry key '{0}' does not exist", ODBRegistryRootPath);
                    return oneDrivePath;
                }

                oneDrivePath = odRk.GetKeyText("OneDriveTrigger", true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in GetPathToODBexe()");
            }

            return oneDrivePath;
        }

        /// <summary>
        /// True exactly when the OneDrive base key can be opened. This check has no catch, so an
        /// exception from GetBasePathRegistryKey reaches the caller.
        /// </summary>
        public bool IsODBInstalled()
        {
            var installed = false;
            using var odRk = GetBasePathRegistryKey(ODBRegistryRootPath, false);
            if (odRk != null)
            {
                installed = true;
            }

            return installed;
        }

        /// <summary>
        /// True when any subkey name under Accounts contains "Business", ignoring case, for example
        /// "Business1". The values inside those subkeys are not read. A missing key or an exception
        /// gives false.
        /// </summary>
        public bool IsODBConfigured()
        {
            var configured = false;
            try
            {
                using var odRk = GetBasePathRegistryKey(ODBRegistryRootPath, false);
                if (odRk == null)
                {
                    Log.Verbose("OneDrive Registry key '{0}' does not exist", ODBRegistryRootPath);
                    return configured;
                }

                using var accountsRk = odRk.OpenSubKey("Accounts");
                if (accountsRk == null)
                {
                    Log.Verbose("OneDrive Registry key 'Accounts' does not exist");
                    return configured;
                }

                var keyNames = accountsRk.GetSubKeyNames().ToList();
                var subKeyName = keyNames?.FirstOrDefault(w => w.ContainsIgnoreCase("Business"));
                if (subKeyName != null)
                {
                    configured = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in IsODBConfigured");
            }

            return configured;
        }

        /// <summary>
        /// A blank address gives false without touching the registry. Otherwise it looks for a
        /// Business account whose UserEmail value matches.
        /// </summary>
        public bool IsODBConfiguredForThisEmail(string emailAddress)
        {
            var configured = false;
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return configured;
            }

            configured = CheckODBConfiguredForKeyValuePair("UserEmail", emailAddress);
            return configured;
        }

        /// <summary>
        /// Same as the email check, but it matches against the account's cid value.
        /// </summary>
        public bool IsODBConfiguredForThisCID(string cid)
        {
            var configured = false;
            if (string.IsNullOrWhiteSpace(cid))
            {
                return configured;
            }

            configured = CheckODBConfiguredForKeyValuePair("cid", cid);
            return configured;
        }

        /// <summary>
        /// Looks for the Desktop\NameSpace subkey whose default (unnamed) value equals folderName,
        /// ignoring case. It backs up that one subkey and deletes it. It returns true on the first
        /// match, and also when the NameSpace key is absent. It returns false when nothing matches.
        /// </summary>
        private bool ClearNameSpace(string folderName)
        {
            using (var cuRK = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace", true))
            {

                if (cuRK == null)
                {
                    Log.Information(@"Registry key not found: HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace");
                    // Success because ultimately the end result is the same, there is no cuRK.
                    return true;
                }

                foreach (var subKeyName in cuRK.GetSubKeyNames())
                {
                    using (var curSubKey = cuRK.OpenSubKey(subKeyName))
                    {
                        // The empty name reads the key's default value. A non-string default makes
                        // this cast throw, and UnlinkAccount's catch turns that into false.
                        if (String.Equals((string)curSubKey.GetValue(""), folderName, StringComparison.OrdinalIgnoreCase))
                        {
                            // The RegistryKey's string form is its full name, including the hive,
                            // which is what reg.exe export expects. Only the most recent backup
                            // path is kept.
                            NameSpaceBackupFilePath = BackupRegistryKey(cuRK + "\\" + subKeyName);
                            Log.Information("Deleting registry key " + curSubKey.Name);
                            // DeleteSubKey throws if the entry has child keys. Unlike the account
                            // deletion, this is not a tree delete.
                            cuRK.DeleteSubKey(subKeyName);
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Hold the temp file paths from the last UnlinkAccount. They are read by UndoUnlinkAccount
        /// and ClearBackupFiles. An empty value means there is nothing to restore or delete.
        /// </summary>
        private string AccountBackupFilePath { get; set; }
        private string NameSpaceBackupFilePath { get; set; }

        public bool UnlinkAccount(string accountKeyName, string folderPath)
        {

            try
            {
                // The namespace entry is matched by the last folder name only. For example,
                // C:\Users\a\OneDrive - Org gives "OneDrive - Org".
                var folderName = System.IO.Path.GetFileName(folderPath);
                // The namespace is cleared first, so if it fails the account key is left untouched
                // and false is returned.
                if (!ClearNameSpace(folderName))
                {
                    Log.Error("Failed to clear namespace with UserFolder='" + folderName + "'");
                    return false;
                }
                using (var odbRk = Registry.CurrentUser.OpenSubKey(ODBRegistryRootPath + "\\Accounts", true))
                {
                    // Takes the last path segment. For example,
                    // "HKEY_CURRENT_USER\Software\Microsoft\OneDrive\Accounts\Business1" gives
                    // "Business1".
                    var key = accountKeyName.Split('\\').Last();
                    AccountBackupFilePath = BackupRegistryKey(odbRk + "\\" + key);
                    Log.Information("Deleting registry key " + accountKeyName);
                    // Removes the account key with all its children, after its export above.
                    odbRk.DeleteSubKeyTree(key);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(UnlinkAccount)}({nameof(accountKeyName)}:'{accountKeyName}', {nameof(folderPath)}:'{folderPath}'). Exception: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Restores the account key first, then the namespace entry. A restore is skipped when its
        /// path is blank, including after a failed backup that returned "".
        /// </summary>
        public void UndoUnlinkAccount()
        {
            RestoreRegistryKey(AccountBackupFilePath);
            RestoreRegistryKey(NameSpaceBackupFilePath);
        }

        /// <summary>
        /// Delete failures are logged as warnings and never thrown. If deleting the first file
        /// throws, the second is not attempted.
        /// </summary>
        public void ClearBackupFiles()
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(AccountBackupFilePath))
                {
                    Log.Information("Deleting temporary file '" + AccountBackupFilePath + "'");
                    System.IO.File.Delete(AccountBackupFilePath);
                }
                if (!String.IsNullOrWhiteSpace(NameSpaceBackupFilePath))
                {
                    Log.Information("Deleting temporary file '" + NameSpaceBackupFilePath + "'");
                    System.IO.File.Delete(NameSpaceBackupFilePath);
                }
            }
            catch (Exception e)
            {
                Log.Warning(e.ToString());
            }
        }

        /// <summary>
        /// Resolves the cid to a Business account key name, then reads that key's UserFolder. It
        /// gives null when no account matches or UserFolder is not a string.
        /// </summary>
        public string FindUserFolderByCid(string cid)
        {
            var accountKeyName = FindOneDriveBusinessAccount("cid", cid);
            if (accountKeyName == null)
                return null;
            using (var accountKey = Registry.CurrentUser.OpenSubKey(TrimKeyName(accountKeyName)))
                return accountKey.GetValue("UserFolder") as string;
        }

        /// <summary>
        /// Takes a full key name such as one from FindOneDriveBusinessAccount, and opens it
        /// relative to HKEY_CURRENT_USER.
        /// </summary>
        public string GetUserFolderValue(string accountKeyName)
        {
            if(accountKeyName == null)
                return null;
            using (var accountKey = Registry.CurrentUser.OpenSubKey(TrimKeyName(accountKeyName)))
                return accountKey.GetValue("UserFolder") as string;
        }

        /// <summary>
        /// Drops everything up to and including the first backslash. For example,
        /// "HKEY_CURRENT_USER\Software\X" becomes "Software\X". A name with no backslash is
        /// returned whole, because IndexOf gives -1 and Substring(0) is used.
        /// </summary>
        private static string TrimKeyName(string keyName)
        {
            return keyName.Substring(keyName.IndexOf('\\') + 1);
        }

        // HKEY_USERS\{sid}\Software\Policies\Microsoft\OneDrive\DisableCustomRoot value {tenantId}
        /// <summary>Sets DisableCustomRoot.</summary>
        /// <returns>Success, or a failure holding the error message or exception.</returns>
        public OperationResult SetDisableCustomRootValue(string tenantId, string userSID)
        {
            try
            {

                // If this doesn't exist we're ok, results will be identical
                // but don't want to create it and leave some other registry trace.
                var keyPath = userSID + "\\" + OneDriveRoot;
                // Opening with write access but no create means a missing root policy key is
                // skipped silently.
                using (var rootKey = Registry.Users.OpenSubKey(keyPath, true))
                    rootKey?.SetValue("DisableCustomRoot", 1, RegistryValueKind.DWord);

                // Tenant specific key - we'll create if not present
                var tenantKey = userSID + "\\" + OneDriveDisableCustomRoot;
                RegistryKey tenantSubKey = Registry.Users.OpenSubKey(tenantKey, true);
                // A missing tenant key is created, unlike the root key above.
                if (tenantSubKey == null)
                    tenantSubKey = Registry.Users.CreateSubKey(tenantKey);
                if (tenantSubKey == null)
                    return OperationResult.Failure("Registry key not found and could not be created. '" + tenantKey + "'");
                // The using disposes the key whether it was opened or created.
                using (tenantSubKey)
                    tenantSubKey.SetValue(tenantId, 1, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                return OperationResult.Failure(e);
            }
            return OperationResult.Success();
        }

        // HKEY_USERS\{sid}\Software\Policies\Microsoft\OneDrive\DisableCustomRoot value {tenantId}
        /// <summary>Deletes DisableCustomRoot.</summary>
        /// <returns>Success, or a failure holding the exception.</returns>
        public OperationResult DeleteDisableCustomRootValue(string tenantId, string userSID)
        {
            try
            {
                var keyPath = userSID + "\\" + OneDriveRoot;
                using (var rootKey = Registry.Users.OpenSubKey(keyPath, true))
                    rootKey?.DeleteValue("DisableCustomRoot", throwOnMissingValue: false);

                var tenantKey = userSID + "\\" + OneDriveDisableCustomRoot;
                using (var tenantSubKey = Registry.Users.OpenSubKey(tenantKey, true))
                    tenantSubKey?.DeleteValue(tenantId, throwOnMissingValue: false);
            }
            catch (Exception e)
            {
                return OperationResult.Failure(e);
            }
            return OperationResult.Success();
        }

        /// <summary>
        /// Exports keyPath to a randomly named file in the temp folder and returns that path. On an
        /// exception it returns "". The returned path does not show whether reg.exe actually
        /// succeeded.
        /// </summary>
        public string BackupRegistryKey(string keyPath)
        {
            try
            {
                var filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                // A clash with an existing file triggers one more random name, which is not
                // checked again. With /y, reg.exe overwrites without prompting.
                if (System.IO.File.Exists(filePath))
                {
                    filePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                }
                Log.Information("Backing up registry key '" + keyPath + "' to '" + filePath + "'.");
                ProcessRoutines.SpawnProcess(System.IO.Path.Combine(Environment.SystemDirectory, "reg.exe"), " export \"" + keyPath + "\" \"" + filePath + "\" /y", "");
                return filePath;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                return "";
            }
        }

        /// <summary>
        /// Imports a .reg file through reg.exe. Blank paths are ignored so unset backups are
        /// harmless.
        /// </summary>
        public void RestoreRegistryKey(string filePath)
        {
            if (String.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            Log.Information("Restoring registry key from '" + filePath + "'.");
            ProcessRoutines.SpawnProcess(System.IO.Path.Combine(Environment.SystemDirectory, "reg.exe"), " import \"" + filePath + "\"", "");
        }

        private bool CheckODBConfiguredForKeyValuePair(string findKey, string findValue)
        {
            var configured = false;

            var accountKeyName = FindOneDriveBusinessAccount(findKey, findValue);
            if (accountKeyName != null)
            {
                configured = true;
            }

            return configured;
        }

        /// <summary>
        /// Returns the full registry name of the first Accounts subkey whose name contains
        /// "Business" (ignoring case) and whose findKey value matches findValue under
        /// CompareIgnoreCase. Order follows GetSubKeyNames. Blank arguments, missing keys, no match
        /// or an exception all give null.
        /// </summary>
        public string FindOneDriveBusinessAccount(string findKey, string findValue)
        {
            string noFind = null;
            if (string.IsNullOrWhiteSpace(findKey) || string.IsNullOrWhiteSpace(findValue))
            {
                return noFind;
            }

            try
            {
                using var odRk = GetBasePathRegistryKey(ODBRegistryRootPath, false);
                if (odRk == null)
                {
                    Log.Verbose("OneDrive Registry key '{0}' does not exist", ODBRegistryRootPath);
                    return noFind;
                }

                using var accountsRk = odRk.OpenSubKey("Accounts");
                if (accountsRk == null)
                {
                    Log.Verbose("OneDrive Registry key 'Accounts' does not exist");
                    return noFind;
                }

                var keyNames = accountsRk.GetSubKeyNames().ToList();
                if (!keyNames.Any())
                {
                    Log.Verbose("OneDrive Registry key 'Accounts' does not have any subkeys");
                    return noFind;
                }

                // Non-Business subkeys, such as a personal account, are never searched.
                var bizKeys = keyNames.Where(w => w.ContainsIgnoreCase("Business")).ToList();
                if (bizKeys.Count == 0)
                {
                    Log.Verbose("OneDrive Registry key 'Accounts' does not have any 'Business' subkeys");
                    return noFind;
                }

                foreach (var bizKey in bizKeys)
                {
                    using var acctRk = accountsRk.OpenSubKey(bizKey);
                    var value = acctRk.GetKeyText(findKey, false);
                    if (value.CompareIgnoreCase(findValue))
                    {
                        // Name includes the hive prefix, which is why callers pass it through
                        // TrimKeyName or Split.
                        return acctRk.Name;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception in FindOneDriveBusinessAccount key:'" + findKey + " value: '" + findValue);
            }

            return noFind;
        }

        /// <summary>
        /// Collects the UserEmail value of each Business account. Accounts with a blank or missing
        /// email are left out. A missing Accounts key gives an empty list, never null.
        /// </summary>
        public IEnumerable<string> FindAccounts()
        {
            var accountList = new List<string>();
            using var accountsRK = GetBasePathRegistryKey(ODBRegistryRootPath + "\\Accounts", false);
            var accounts = accountsRK?.GetSubKeyNames();
            foreach (var account in accounts ?? Enumerable.Empty<string>())
            {
                if (!account.ContainsIgnoreCase("Business")) continue;

                using var singleAccountRK = accountsRK?.OpenSubKey(account);
                var acctUpn = (string)singleAccountRK?.GetValue("UserEmail");
                if (!string.IsNullOrWhiteSpace(acctUpn))
                {
                    accountList.Add(acctUpn);
                }
            }
            return accountList;
        }
    }
}
