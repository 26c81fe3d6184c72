/*
 * Reads and clears the Teams sign-in values kept under the Teams registry path, opening the key
 * through RegistryBase. IsTeamsRegistryConfigured reports true only when a home UPN and a positive
 * LoggedInOnce count are both present. RemoveStartupRegEntries deletes the UPN and web account
 * values. FindAccounts returns the stored UPN as a list of zero or one entries. The first two
 * methods log any exception and return false, while FindAccounts lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;


namespace OutlookAgentLib
{
    public class TeamsRegistry : RegistryBase
    {
        private const string TeamsRegistryRootPath = @"Software\Microsoft\Office\Teams";
        private const string LoginCountMessage = "Teams Registry check: User {0} has never logged in";
        private const string KeyCheckMessage = "Teams Registry check: key '{0}' does not exist";

        public bool IsTeamsRegistryConfigured()
        {
            bool bSkip = false;
            try
            {
				using (RegistryKey teamsKey = RegistryBase.GetBasePathRegistryKey(TeamsRegistryRootPath, false))
                {
                    // A missing Teams key means Teams was never set up, so the method reports
                    // false after logging.
                    if (teamsKey == null)
                    {
                        Log.Verbose(KeyCheckMessage, TeamsRegistryRootPath);
                        return bSkip;
                    }

                    string upn = teamsKey.GetKeyText("HomeUserUpn", true);
                    int loggedin = teamsKey.GetKeyDword("LoggedInOnce");

                    // Both conditions are required. For example, a UPN with LoggedInOnce = 0 gives
                    // false and logs the never-logged-in message.
                    if (!String.IsNullOrWhiteSpace(upn) && 0 < loggedin)
                    {
                        // We have a logged in account, work is done
                        bSkip = true;
                    }
                    else
                    {
                        if (String.IsNullOrWhiteSpace(upn))
                        {
                            Log.Verbose(KeyCheckMessage, "HomeUserUpn");
                        }

                        // Only a count of exactly zero is logged, so a negative count returns
                        // false with no message.
                        if (0 == loggedin)
                        {
                            Log.Verbose(LoginCountMessage, upn);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception in IsTeamsRegistryConfigured()");
            }

            return bSkip;
        }

        public bool RemoveStartupRegEntries()
        {
            bool bSkip = false;
            try
            {
				// The key is opened writable here because values are deleted from it.
				using (RegistryKey teamsKey = RegistryBase.GetBasePathRegistryKey(TeamsRegistryRootPath, true))
                {
                    if (teamsKey == null)
                    {
                        Log.Verbose(KeyCheckMessage, TeamsRegistryRootPath);
                        return bSkip;
                    }

                    teamsKey.DeleteValueAndName("HomeUserUpn");
                    teamsKey.DeleteValueAndName("webAccountId");

                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception in RemoveStartupRegEntries");
            }

            return bSkip;
        }

        public IEnumerable<string> FindAccounts()
        {
            List<string> result = new List<string>();

            using (RegistryKey teamsKey = RegistryBase.GetBasePathRegistryKey(TeamsRegistryRootPath, false))
            {
                // If the key is missing, the null-conditional yields null, so the list comes back
                // empty.
                string account = teamsKey?.GetKeyText("HomeUserUpn", true);

                if (!string.IsNullOrWhiteSpace(account))
                {
                    result.Add(account);
                }
            }

            return result;
        }
    }
}
