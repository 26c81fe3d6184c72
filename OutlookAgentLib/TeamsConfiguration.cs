using Ionic.Zip;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace OutlookAgentLib
{
    /// <summary>
    ///     Class implementing methods and constants related to Teams configuration 
    /// </summary>
    public class TeamsConfiguration : ITeamsConfiguration
    {
        #region Static Messages
        private const string CheckMessage = "Checking if Teams is Installed and Configured";
        private const string ExeNotFoundMessage = "Teams executable was not found in {0}";
        private const string ExeNotCorrectMessage = "Teams executable was not recognized";
        private const string UserIdsNotFoundMessage = "Expected userId values not found in desktop-config.json";
        private const string ConfigFileProblemMessage = "desktop-config.json was missing or empty";
        #endregion

        /// <summary> 
        ///     Look for the Teams executable.
        ///     Look for the Teams UI Configuration
        /// </summary>
        /// <returns>
        ///     returns true if we find the the Teams executablt and its configuration directory
        /// </returns>
        public bool IsTeamsInstalledAndConfigured()
        {
            bool bRet = false;          // our return value
            string path = string.Empty;         

            Log.Verbose(CheckMessage);

            // Check registry Keys for Teams
            // Check existence of Teams exe and its config
            try {
                // Constructed before any path check so the registry test below runs even when the
                // executable is missing.
                TeamsRegistry teamsRegistry = new TeamsRegistry();
                bool checkDesktopConfig = false;
                bool registryConfigured = teamsRegistry.IsTeamsRegistryConfigured();

                // Teams config files are in <APPDATA-Roaming>\Microsoft\Teams
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + @"Microsoft\Teams";

                // Get executable path the Teams
                if (string.IsNullOrWhiteSpace(GetPathToTeams())) {
                    Log.Warning(ExeNotFoundMessage, path);
                    return bRet;
                }
                // Get the Teams config file content
                var fileContent = GetJSONFileAsDictionary(path, "desktop-config.json");

                // Check for configuration in desktop-config.json
                if (fileContent != null && 0 < fileContent.Count) {
                    // Teams has a desktop-config file
                    // Check for UserIds
                    checkDesktopConfig = !string.IsNullOrWhiteSpace(GetJSONFileDictionaryStringValue(fileContent, @"userOid")) &&
                        !string.IsNullOrWhiteSpace(GetJSONFileDictionaryStringValue(fileContent, @"userTid"));
                    if (!checkDesktopConfig) {
                        Log.Verbose(UserIdsNotFoundMessage);
                    }
                }
                else {
                    Log.Verbose(ConfigFileProblemMessage);
                }

                // Registry configuration alone is enough to report true; the desktop-config.json
                // check only adds a second way to succeed.
                bRet = registryConfigured | checkDesktopConfig;
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in IsTeamsInstalledAndConfigured");
            }

            return bRet;
        }  // end IsTeamsInstalledAndConfigured 

        public ProfileResults ReconfigureTeamsForNewUser(ProgramArguments programArgs, CancellationToken cancel)
        {
            bool teamsBackedUp = false;
            string rootFolderForTeams = string.Empty;
            string pathToTeams = string.Empty;
            string pathZipBackup = string.Empty;
            try {
                rootFolderForTeams = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Microsoft\Teams";
                pathToTeams = GetPathToTeams();
                // No separator is inserted, so the zip lands beside the Teams folder, e.g.
                // "...\Microsoft\Teams133500000000000000_FolderBackup.zip", and is not removed by
                // the deletes.
                pathZipBackup = string.Format(@"{0}{1}_{2}.zip", rootFolderForTeams, DateTime.Now.ToFileTime(), @"FolderBackup");
                if (!Directory.Exists(rootFolderForTeams) || string.IsNullOrWhiteSpace(pathToTeams)) {
                    Log.Error(@"Microsoft Teams is not installed. Cannot reconfigure. Exiting...");
                    return ProfileResults.NotInstalled;
                }
                string userName = Environment.UserDomainName + @"\" + Environment.UserName;

                // Determine if Teams is running
                bool isRunning = IsTeamsRunningAsUser(userName);
                if (isRunning) {
                    // Stop the Teams Proccess?
                    ProcessRoutines.SpawnProcess(pathToTeams, "--logout", "");  // This is required so credentials are not sent to currently configured account
                    Thread.Sleep(5000);
                    Log.Information(@"Shutting down 'Microsoft Teams'");
                    if (!ProcessRoutines.SpawnProcess(pathToTeams, "--quit", "")) {
                        Log.Error(@"Unable to shutdown Microsoft Teams. Exiting...");
                        return ProfileResults.TeamsStopFailed;
                    }

                    // Waits as long as a Teams process stays alive for this user, or until the run
                    // is cancelled.
                    while (isRunning) {
                        cancel.ThrowIfCancellationRequested();
                        Log.Information(@"Waiting for 'Teams' to exit");
                        Thread.Sleep(5000); // wait 5 seconds
                        isRunning = IsTeamsRunningAsUser(userName);     // Teams may take +5 seconds to shutdown
                    }
                }

                // File will contain User folders for Teams
                Log.Information(@"Modifying 'Microsoft Teams' folder '{0}'", rootFolderForTeams);
                // Relative path, so the list is read from the current working directory; a missing
                // or empty file skips both backup and deletes.
                var deleteList = ExtractFromCSV(@".\TeamsFilesAndFoldersToRemove.csv");
                if (0 < deleteList.Count) {
                    // Backup must finish before deletes so the catch below can restore what was
                    // removed.
                    teamsBackedUp = DoTeamZipBackup(rootFolderForTeams, pathZipBackup, deleteList);
                    // Nothing is deleted without a backup to restore it from.
                    if (!teamsBackedUp)
                        return ProfileResults.Fail;
                    DoTeamDeletes(rootFolderForTeams, deleteList);
                }
                // These rewrites run even when no delete list was found; a failed one restores the
                // backup through the catch below.
                if (!UpdateTeamsDesktopConfigJSON(rootFolderForTeams, programArgs) ||
                    !UpdateTeamsStorageJSON(rootFolderForTeams, programArgs) ||
                    !UpdateTeamsHooksJSON(rootFolderForTeams))
                    throw new IOException("Unable to update the Teams configuration files");
                // Remove registry items
                TeamsRegistry teamsRegistry = new TeamsRegistry();
                teamsRegistry.RemoveStartupRegEntries();

                Log.Information(@"Starting up 'Microsoft Teams'");
                if (!ProcessRoutines.SpawnProcess(pathToTeams, "", "")) {
                    Log.Error(@"Unable to Start Microsoft Teams.");
                    return ProfileResults.TeamsStartFailed;
                }
                return ProfileResults.Success;
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in ReconfigureTeamsForNewUser");
                // Restore only happens when the backup succeeded; an exception before that point
                // leaves files as they are.
                if (teamsBackedUp) {
                    DoTeamZipRestore(rootFolderForTeams, pathZipBackup);
                }
            }
            return ProfileResults.Fail;
        } // end ReconfigureTeamsForNewUser

        /// <summary>
        ///     Deletes File and Folder entries from deleteList while ignoring blank entries
        ///     Skips any File or Folder entries not expected by this application
        /// </summary>
        /// <param name="rootFolder">Full path to TEAM appdata folder</param>
        /// <param name="deleteList">File and Folder entries to remove from rootFolder</param>
        /// <returns>true on success</returns>
        public bool DoTeamDeletes(string rootFolder, List<TeamsFileAndFolderDetail> deleteList)
        {
            bool ret = false;   // our return value

            try {
                foreach (var val in deleteList) {
                    if (!string.IsNullOrWhiteSpace(val.Name)) {
                        try {
                            // Name is joined without validation, so a list entry containing ".."
                            // or a path can reach outside the Teams folder.
                            string entryPath = rootFolder + @"\" + val.Name;
                            if (val.IsFile) {
                                if (File.Exists(entryPath)) File.Delete(entryPath);
                                // Files skip the folder check; an entry that is neither kind falls
                                // through and is ignored.
                                continue;
                            }
                            if (val.IsFolder) {
                                if (Directory.Exists(entryPath)) Directory.Delete(entryPath, true);
                            }
                            // Programmer error if val was not valid, we should not have any bogus entries in deleteList
                        }
                        catch (Exception ex) {
                            // A failure on one entry is logged and the loop continues with the
                            // rest, so the method still returns true.
                            Log.Error(ex, @"Exception processing {0}: '{1}", val.FileOrFolder, val.Name);
                        }
                    }
                    else {
                        Log.Warning("Null entry not processed in remove-list");
                    }
                }
                ret = true;
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in DoTeamDeletes");
            }

            return ret;
        }  // end DoTeamDeletes

        public bool DoTeamZipBackup(string rootFolder, string backupZipFileName, List<TeamsFileAndFolderDetail> deleteList)
        {
            bool ret = false;
            if (string.IsNullOrWhiteSpace(rootFolder) || string.IsNullOrWhiteSpace(backupZipFileName)) {
                Log.Error(@"Invalid arguments to DoTeamZipBackup");
                return ret;
            }
            // Ensure that our base path has a '\'
            if (!rootFolder.EndsWith(@"\")) rootFolder = rootFolder + @"\";
            try {
                // Folders to be put into zip
                var folderList = deleteList.Where(w => w.IsFolder).Select(s => s.Name).ToList();
                // Files to be placed in zip
                var fileList = deleteList.Where(w => w.IsFile).Select(s => s.Name).ToList();

                // add any additional files not listed to the file list
                fileList.Add("storage.json");
                // The two JSON files are always added since they are rewritten later, even if not
                // in the delete list.
                fileList.Add("desktop-config.json");
                using (var zip = new ZipFile(backupZipFileName)) {

                    foreach (var folder in folderList) {
                        var fullFolderPath = rootFolder + folder;
                        if (Directory.Exists(fullFolderPath)) {
                            // Folder is stored under its own name so extracting to the root puts
                            // it back in place.
                            zip.AddItem(fullFolderPath, folder);
                        }
                     }

                    foreach (var file in fileList) {
                        var fullFilePath = rootFolder + file;
                        if (File.Exists(fullFilePath)) {
                            // Files go to the zip root, matching their location directly under the
                            // Teams folder.
                            zip.AddItem(fullFilePath, @"");
                        }
                    }

                    zip.Save();
                }
                ret = true;
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in DoTeamZipBackup");
            }
            return ret;
        } // end DoTeamZipBackup

        public bool DoTeamZipRestore(string rootFolder, string backupZipFileName)
        {
            bool ret = false;

            if (string.IsNullOrWhiteSpace(rootFolder) || string.IsNullOrWhiteSpace(backupZipFileName)) {
                Log.Error(@"Invalid arguments to DoTeamZipRestore");
                return ret;
            }
            try {
                // Ensure that our base path has a '\'
                if (!rootFolder.EndsWith(@"\")) rootFolder = rootFolder + @"\";

                if (!File.Exists(backupZipFileName)) {
                    Log.Error("Requested backup file to restore does not exist. Returning...");
                    return ret;
                }

                using (var zip = new ZipFile(backupZipFileName)) {
                    // Existing files are overwritten, but files created after the backup are left
                    // in place.
                    zip.ExtractAll(rootFolder, ExtractExistingFileAction.OverwriteSilently);
                }
                ret = true;
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in DoTeamZipRestore");
            }
            return ret;
        } // end DoTeamZipRestore

        public bool UpdateTeamsDesktopConfigJSON(string pathToConfigDirectory, ProgramArguments programArgs)
        {
            bool ret = false;
            var jsonFileContentDict = new Dictionary<string, object>();

            try {
                string productName = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion")?.GetValue(@"productName") as string;
                // Only non-Windows 10 systems keep existing keys; on Windows 10 or a missing
                // product name the file is rebuilt with just the three keys.
                if (productName != null && !productName.Contains(@"10")) {
                    jsonFileContentDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(GetFileContentAsString(pathToConfigDirectory, "desktop-config.json"));
                }
                else {
                    jsonFileContentDict = new Dictionary<string, object>();
                }
                AddOrUpdateKey(jsonFileContentDict, @"upnWindowUserUpn", programArgs.UserName);
                AddOrUpdateKey(jsonFileContentDict, @"userUpn", programArgs.UserName);
                AddOrUpdateKey(jsonFileContentDict, @"userOid", programArgs.TargetUserObjectId);
                SaveFileContentAsString(jsonFileContentDict, pathToConfigDirectory, "desktop-config.json", true);
                ret = true;
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in UpdateTeamsDesktopConfigJSON");
            }
            return ret;
        } // end UpdateTeamsDesktopConfigJSON

        public bool UpdateTeamsStorageJSON(string pathToConfigDirectory, ProgramArguments programArgs)
        {
            bool ret = false;
            try {
                string domainName = programArgs.UserName.Substring(programArgs.UserName.IndexOf(@"@")+1);
                // The file is replaced with only these three keys; any other existing storage.json
                // content is discarded.
                var jsonFileAsDictionary = new Dictionary<string, object>();
                AddOrUpdateKey(jsonFileAsDictionary, @"cachedUpnDomain", domainName);
                AddOrUpdateKey(jsonFileAsDictionary, @"userUpn", programArgs.UserName);    // string for the user
                AddOrUpdateKey(jsonFileAsDictionary, @"homeUserUpn", programArgs.UserName);    // string for the user

                SaveFileContentAsString(jsonFileAsDictionary, pathToConfigDirectory, "storage.json", true);
                ret = true;
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in UpdateTeamsStorageJSON");
            }
            return ret;
        } // end UpdateTeamsStorageJSON

        internal bool UpdateTeamsHooksJSON(string pathToConfigDirectory)
        {
            try {
                var jsonFileAsDictionary = new Dictionary<string, object>() { { @"enableProcessIntegrityLevel", false } };
                SaveFileContentAsString(jsonFileAsDictionary, pathToConfigDirectory, "hooks.json", true);
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in UpdateTeamsHooksJSON");
                return false;
            }
            return true;
        }  // end UpdatedTeamsHooksJSON

        public Dictionary<string, object> GetJSONFileAsDictionary(string pathToDirectory, string filename)
        {
            Dictionary<string, object> fileContent = new Dictionary<string, object>();
            try {
                // A missing file yields an empty string, which deserializes to null, so callers
                // must handle a null return as well as an empty dictionary.
                fileContent = JsonConvert.DeserializeObject<Dictionary<string, object>>(GetFileContentAsString(pathToDirectory, filename));
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in GetJSONFileAsDictionary");
            }
            return fileContent;
        }  // end GetJSONFileAsDictionary

        /// <summary>
        ///     Get a string value from a dictionary based on the key/name passed as argument
        ///     Values may be non-string types and expect an exception
        /// </summary>
        /// <param name="jsonContent">File content as a dictionary</param>
        /// <param name="key">key name to find</param>
        /// <returns>Empty string if any error occurs or is not found</returns>
        public string GetJSONFileDictionaryStringValue(Dictionary<string, object> jsonContent, string key)
        {
            string ret = string.Empty;

            try {
                // A non-string value makes the cast throw; the catch then returns the empty
                // default.
                ret = (string)jsonContent.Where(w => w.Key == key).Select(s => s.Value).FirstOrDefault();
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in GetJSONFileDictionaryStringValue");
            }
            return ret;
        }  // end GetJSONFileDictionaryStringValue

        public bool AddOrUpdateKey(Dictionary<string, object> jsonContent, string key, string value)
        {
            bool ret = false;
            try {
                if (jsonContent.ContainsKey(key)) {
                    // Comparison ignores case, so a value differing only in case is left
                    // unchanged; a non-string existing value throws and returns false.
                    if (!((string)jsonContent[key]).CompareIgnoreCase(value))
                        jsonContent[key] = value;
                }
                else {
                    jsonContent.Add(key, value);
                }
                ret = true;
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in AddOrUpdateKey");
            }
            return ret;
        }  // end AddOrUpdateKey

        internal string GetFileContentAsString(string pathToConfigDirectory, string filename)
        {
            string ret = string.Empty;

            if (string.IsNullOrWhiteSpace(pathToConfigDirectory) || string.IsNullOrWhiteSpace(filename)) {
                Log.Error(@"Invalid arguments to GetFileContentAsString");
                return ret;
            }

            try {
                // Ensure the path ends with a '\'
                if (!pathToConfigDirectory.EndsWith("\\")) pathToConfigDirectory += "\\";
                if (!Directory.Exists(pathToConfigDirectory)) {
                    Log.Error("Path to directory '{0}' does not exist. exiting...", pathToConfigDirectory);
                    return ret;
                }

                // The compound assignment also changes pathToConfigDirectory, so the log below
                // shows the full file path.
                string pathToConfigFile = pathToConfigDirectory += filename;
                if (!File.Exists(pathToConfigFile)) {
                    Log.Error("File: '{0}' does not exist at path '{1}'. Exiting...", filename, pathToConfigDirectory);
                    return ret;
                }

                ret = File.ReadAllText(pathToConfigFile);
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in GetFileContentAsString");
            }

            return ret;
        }  // end GetFileContentAsString

        internal bool SaveFileContentAsString(Dictionary<string, object> jsonContent, string pathToConfigDirectory, string filename, bool bBackupOriginalFile = true)
        {
            bool ret = false;

            if (string.IsNullOrWhiteSpace(pathToConfigDirectory) || string.IsNullOrWhiteSpace(filename)) {
                Log.Error(@"Invalid arguments to SaveFileContentAsString");
                return ret;
            }

            try {
                // Ensure the path ends with a '\'
                if (!pathToConfigDirectory.EndsWith("\\")) pathToConfigDirectory += "\\";
                if (!Directory.Exists(pathToConfigDirectory)) {
                    Log.Error("Path to directory '{0}' does not exist. exiting...", pathToConfigDirectory);
                    return ret;
                }

                // Build path to the file
                string pathToConfigFile = pathToConfigDirectory + filename;
                if (bBackupOriginalFile && File.Exists(pathToConfigFile)) {
                    // Backup the file with target name in the name
                    File.Copy(pathToConfigFile, string.Format("{0}{1}_{2}.bak", pathToConfigDirectory, DateTime.Now.ToFileTime(), filename), true);
                }

                var modifiedFileContent = JsonConvert.SerializeObject(jsonContent);
                // Serializing a null dictionary gives "null", which is still written.
                if (!string.IsNullOrWhiteSpace(modifiedFileContent)) {
                    File.WriteAllText(pathToConfigFile, modifiedFileContent);
                    ret = true;
                }
            }
            catch (Exception ex) {
                Log.Error(ex, @"Exception in SaveFileContentAsString");
            }
            return ret;
        }  // end SaveFileContentAsString

        public void TeamProcess()
        {
            try {
                string pathToTeams = GetPathToTeams();
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in TeamProcess");
            }

        }  // end TeamProcess

        /// <summary>
        ///  Get the path and name of the Teams executable
        /// </summary>
        /// <returns></returns>
        public string GetPathToTeams()
        {
            string path = string.Empty;
            try {
                // get the path on teams to the executable
                var pathNew = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + @"Microsoft\Teams\current\Teams.exe";
                if (IsThisMicrosoftTeamsExe(pathNew)) {
                    path = pathNew;    // found Teams exe, and it is MS Teams
                }
                else {
                    Log.Warning(ExeNotFoundMessage, pathNew);
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in GetPathToTeams");
            }

            return path;
        } // end GetPathToTeams

        /// <summary>
        ///     Determine is Teams is running as specific user
        /// </summary>
        /// <param name="userName">use form for userName is DOMAIN\USERNAME</param>
        /// <returns>true if teams is running as argument userName</returns>
        public bool IsTeamsRunningAsUser(string userName)
        {
           return ProcessRoutines.IsAppRunningAsUser(userName, "teams.exe");
        }


        /// <summary>
        ///     Checks file version information to see if the file is the Microsoft Teams executable.
        /// </summary>
        /// <param name="pathToExe">File path to check if it is Teams executable</param>
        /// <returns>True if file agrees its Teams executable</returns>
        internal bool IsThisMicrosoftTeamsExe(string pathToExe)
        {
            bool isTeamsExe = false;

            try {
                if (File.Exists(pathToExe)) {
                    // Get the file version info for the executable
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(pathToExe);
                    // All three version fields must match; a null field throws, is logged, and
                    // returns false.
                    if (myFileVersionInfo.CompanyName.CompareIgnoreCase("Microsoft Corporation") &&
                        myFileVersionInfo.ProductName.CompareIgnoreCase("Microsoft Teams") &&
                        myFileVersionInfo.LegalCopyright.ContainsIgnoreCase("Microsoft")) {
                        isTeamsExe = true;
                    }
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in IsThisMicrosoftTeamsExe");
            }

            return isTeamsExe;
        }

        /// <summary>
        ///      Open a CSV file to get a list of file and folder name delete items
        /// </summary>
        /// <param name="fileToProcess">Path to file to process</param>
        /// <returns></returns>
        public List<TeamsFileAndFolderDetail> ExtractFromCSV(string fileToProcess)
        {
            var results = new List<TeamsFileAndFolderDetail>();

            // Missing or blank path returns an empty list, which callers treat as nothing to
            // delete.
            if (string.IsNullOrWhiteSpace(fileToProcess) || !File.Exists(fileToProcess)) {
                return results;
            }
            try {
                using (var parser = new TextFieldParser(fileToProcess)) {

                    // We know that lines are comma seperated and we expect 1 or 2 comma seperated per line. Delimiters for TextFieldParser
                    parser.SetDelimiters(",");

                    // Lines that start with '#' are comments
                    parser.CommentTokens = new string[] { "#"};

                    // Our spreadsheet cells or not likely to be enclosed in quotes, but it don't hurt to configure
                    parser.HasFieldsEnclosedInQuotes = true;

                    // Create a table and process the lines of field statements.. assume only strings (no fancy types in our CSV).
                    using (DataTable dt = DynamicCreateTable((new List<string>(parser.ReadLine().ToLower().Split(new Char[] { ',', ';' }))))) {
                        while (!parser.EndOfData) {
                            // Rows whose name is blank, including rows that failed to parse, are
                            // dropped.
                            var entry = DynamicProcessRow(dt, parser.ReadFields());
                            if (!string.IsNullOrWhiteSpace(entry.Name)) {
                                results.Add(entry);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in ExtractFromCSV");
            }
            return results;
        } // end ExtractFromCSV

        /// <summary>
        ///     Helper to create a DataTable from a List of strings where each string is to become DataColumn name for the table
        /// </summary>
        /// <param name="headerList">List of name strings</param>
        /// <returns>DataTable constructed from argument headerList</returns>
        private static DataTable DynamicCreateTable(List<string> headerList)
        {
            DataTable dt = new DataTable("TempTable");
            foreach (var entry in headerList) {
                var column = new DataColumn {
                    DataType = Type.GetType("System.String"),
                    ColumnName = entry.Trim(),
                    ReadOnly = false,
                    Unique = false
                };
                dt.Columns.Add(column);
            }
            return dt;
        } // end DynamicCreateTable

        private static TeamsFileAndFolderDetail DynamicProcessRow(DataTable dt, string[] fields)
        {
            // Add a row to the table based on ColumnNames
            var insertRow = dt.Rows.Add(fields);
            var entry = new TeamsFileAndFolderDetail();

            // Process the inserted table row for the File or Folder name
            try {
                // Attempt to create the expected entry
                string fname = insertRow.Field<string>("Name");
                string folderVal = insertRow.Field<string>("IsFolder");
                entry = new TeamsFileAndFolderDetail {
                    Name = string.IsNullOrWhiteSpace(fname) ? "" : fname,
                    FileOrFolder = string.IsNullOrWhiteSpace(folderVal) || !folderVal.Contains("1") ? FileOrFolder.File : FileOrFolder.Folder
                };
            }
            catch (Exception ex) {
                Log.Error(ex, "Exception in TeamsFileAndFolderDetail-DynamicProcessRow");
            }
            finally {
                // Don't want the inserted row remaining in the table
                insertRow.Delete();
            }
            return entry;
        } // end DynamicProcessRow

        public void CloseTeams()
        {
            try {
                var pathToTeams = GetPathToTeams();
                Log.Information(@"Shutting down 'Microsoft Teams'");
                // The quit result is ignored and no wait follows, unlike the reconfigure path.
                ProcessRoutines.SpawnProcess(pathToTeams, "--quit", "");
            }
            catch (Exception ex) { 
                Log.Warning(ex.Message);
            }
        }  // end CloseTeams

        /// <summary>
        ///     Reads through the registry info for teams and gathers the loooged in accounts
        /// </summary>
        /// <returns>emails they represent</returns>
        public IEnumerable<string> FindAccounts()
        {
            return new TeamsRegistry().FindAccounts();
        }

        /// <summary>
        ///     Check if Teams is the active application using foreground win API
        /// </summary>
        /// <returns></returns>
        public bool IsActive()
        {
            return TeamsBase.IsActive("Teams");
        }
    }
}
