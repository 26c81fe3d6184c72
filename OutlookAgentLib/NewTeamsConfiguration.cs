using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace OutlookAgentLib
{
    public class NewTeamsConfiguration : ITeamsConfiguration
    {
        private readonly string TeamsExeName = "ms-teams.exe";

        /// <summary>
        /// Order matters: Teams is closed and signed out before its account files and caches are
        /// removed, and the new config is written before Teams restarts.
        /// </summary>
        public ProfileResults ReconfigureTeamsForNewUser(ProgramArguments programArgs, CancellationToken cancel)
        {
            try
            {
                CloseTeams();
                OneAuthAccountUtils.SignOutNewTeams(new string[] {
                    programArgs.PreviousAddress,
                    programArgs.PreviousUserName
                });

                // 1. Delete the old account config file
                string accountFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\OneAuth\\accounts";
                // The account config file is named by the user's object id, one file per account
                // in this folder.
                string oldConfigPath = Path.Combine(accountFolder, programArgs.SourceUserObjectId);
                FileProxy fileProxy = new FileProxy();
                try
                {
                    Log.Information($"Deleting file: '{oldConfigPath}'");
                    // A failed delete is only logged, so the rest of the reset still runs.
                    fileProxy.DeleteFile(oldConfigPath);
                }
                catch (Exception ex)
                {
                    Log.Error($"Failed to delete file: '{oldConfigPath}'. {ex.Message}");
                }

                // 2. Delete the identity cache since this too is user specific.
                string identityCacheFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\IdentityCache";
                // Clear the outer IdentityCache folder so that when Teams is consuming this identity cache, because it is user specific, it will not work for this new user.
                var dirProxy = new DirectoryProxy();
                dirProxy.ClearDirectory(identityCacheFolder);

                // Clear the MSTeams_* package folders for the same reason, since Teams caches user specific data there.
                var msTeamsFolders = Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Packages", "MSTeams_*");
                // Every installed MSTeams_* package folder is cleared, not only the newest one.
                foreach (var msTeamsFolder in msTeamsFolders)
                {
                    dirProxy.ClearDirectory(msTeamsFolder);
                }

                string sharedCacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Publishers\\8wekyb3d8bbwe\\TeamsSharedConfig\\tma_settings.json");
                try
                {
                    if (File.Exists(sharedCacheFilePath))
                    {
                        Log.Information("Deleting Teams shared config at: " + sharedCacheFilePath);
                        File.Delete(sharedCacheFilePath);
                    }
                    else
                    {
                        Log.Information("Teams shared config not present at: " + sharedCacheFilePath);
                    }
                }
                catch (Exception ex)
                {
                    // Failure to delete this shared settings file is logged but does not stop the
                    // reset.
                    Log.Error($"Failed to delete teams meeting add-in at: '{sharedCacheFilePath}'. {ex.Message}");
                }

                // 3. Create new file for new user
                string newConfigPath = Path.Combine(accountFolder, programArgs.TargetUserObjectId);
                // An existing target config is updated in place rather than rewritten, so its
                // current contents are kept.
                if (File.Exists(newConfigPath))
                {
                    Log.Information($"Account config file already exists: {newConfigPath}");
                    // Since the file already existed, we can assumed One Auth will pick it up and transform it as soon as Teams starts.
                    OneAuthAccountUtils.UpdateAccountConfig(newConfigPath);
                }
                else
                {
                    var accountConfig = OneAuthAccountUtils.CreateAccountConfig(programArgs);
                    // The accounts folder may not exist yet on a machine that never signed in, so
                    // it is created before the file is written.
                    if (!dirProxy.Exists(accountFolder))
                    {
                        Log.Information($"Creating directory: {accountFolder}");
                        dirProxy.CreateDirectory(accountFolder);
                    }
                    Log.Information($"Creating account file: {newConfigPath}");
                    fileProxy.WriteAllText(newConfigPath, accountConfig);
                }

                // 4. Hold a lock on the old account config path while Teams starts
                using (new FileLock(Path.Combine(accountFolder, programArgs.SourceUserObjectId)))
                {

                    // Start teams.exe so that it transforms the contents of the file.
                    var result = StartTeams();
                    // When Teams cannot be started, the method returns before waiting, and the
                    // lock is released as the using block ends.
                    if (!result)
                    {
                        Log.Error("Failed to start New Teams");
                        return ProfileResults.TeamsStartFailed;
                    }

                    // Wait until One Auth finish transforming the config file.

                    // Remember One Auth is writing to this file. Automatically during start-up.
                    // Once this wait call returns, the file lock is released and One Auth will consume the new account information.
                    if (!OneAuthAccountUtils.WaitForConfigFileToBeUpdated(newConfigPath, cancel))
                    {
                        // A timeout or cancellation here is only a warning; the method still
                        // returns Success.
                        Log.Warning("Awaiting for Teams to complete configuration has failed.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any uncaught exception, such as a missing Packages folder, turns the whole reset
                // into Fail.
                Log.Error(ex);
                return ProfileResults.Fail;
            }

            return ProfileResults.Success;
        }

        public bool IsActive()
        {
            return TeamsBase.IsActive("MSTeams");
        }

        public void CloseTeams()
        {
            ProcessRoutines.KillAllProcessesOfExecutable(TeamsExeName);
        }

        private bool StartTeams()
        {
            // Teams is launched through explorer.exe with an AppsFolder shell path because it is a
            // packaged app, not a plain executable.
            string exePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

            string exeArg = "shell:AppsFolder\\MSTeams_8wekyb3d8bbwe!MSTeams";

            Log.Information("Starting New Teams: " + exePath + " " + exeArg);
            return ProcessRoutines.SpawnProcess(exePath, exeArg, "");
        }

        public bool IsTeamsRunningAsUser(string userName)
        {
            return ProcessRoutines.IsAppRunningAsUser(userName, TeamsExeName);
        }

        public bool IsTeamsInstalledAndConfigured()
        {
            return WinPackages.IsPackageInstalled(PackageNameId.NewTeams, PackagePublisherId.Microsoft);
        }

        public IEnumerable<string> FindAccounts()
        {
            return OneAuthAccountUtils.FindAccountsNewTeams();
        }
    }
}
