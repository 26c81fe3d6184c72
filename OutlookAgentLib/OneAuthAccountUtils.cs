/*
 * Finds and signs out web accounts that the Windows web account manager holds for two fixed client
 * ids, and manages a JSON account config file. FindAccountIds and SignOut both call
 * FindAllAccounts, which queries the organizations provider for that client and yields an empty
 * list on a non-success status. CreateAccountConfig fills a template with the target user's ids.
 * Readiness means any of three properties is present; WaitForConfigFileToBeUpdated polls for it.
 * UpdateAccountConfig removes those properties, so the file reads as not ready until they
 * reappear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Security.Authentication.Web.Core;
using Windows.Security.Credentials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutlookAgentLib
{
    public class OneAuthAccountUtils
    {
        private const string OutlookClientId = "5d661950-3475-41cd-a2c3-d671a3162bc1";
        private const string TeamsClientId = "1fec8e78-bce4-4aaf-ab1b-5451cc387264";
        private static TimeSpan MaxWaitPeriod = TimeSpan.FromMinutes(30);
        /// <summary>
        /// The properties whose presence marks the config as ready; UpdateAccountConfig deletes
        /// these same names.
        /// </summary>
        private static List<string> JsonConfigPropertiesToCheckReadiness = new List<string>() { "telemetry_region", "sovereignty", "sovereignty2" };

        public static IEnumerable<string> FindAccountsNewOutlook()
        {
            return FindAccountIds(OutlookClientId);
        }

        public static IEnumerable<string> FindAccountsNewTeams()
        {
            return FindAccountIds(TeamsClientId);
        }

        public static void SignOutNewOutlook(params string[] users)
        {
            SignOut(OutlookClientId, users);
        }

        public static void SignOutNewTeams(params string[] users)
        {
            SignOut(TeamsClientId, users);
        }

        /// <summary>
        /// Duplicate user names across accounts are returned once; any exception is logged and
        /// gives an empty list.
        /// </summary>
        private static IEnumerable<string> FindAccountIds(string clientId)
        {
            try
            {
                var accounts = FindAllAccounts(clientId);
                return accounts.Select(a => a.UserName).Distinct();
            }
            catch (Exception e)
            {
                Log.Error(e, "");
            }

            return new List<string>();
        }


        /// <summary>
        /// Names match ignoring case through ToUpper, and the inner break stops after the first
        /// match for an account. A failure signing out one account is logged without stopping the
        /// rest, but FindAllAccounts is outside the try, so its exceptions reach the caller.
        /// </summary>
        private static void SignOut(string clientId, params string[] users)
        {
            var accounts = FindAllAccounts(clientId);

            foreach (var account in accounts)
            {
                try
                {
                    foreach (var userToDelete in users)
                    {
                        if (userToDelete.ToUpper().Equals(account.UserName.ToUpper()))
                        {
                            Log.Information($"Signing out - user name: '{account.UserName}' client id: '{clientId}'.");
                            account.SignOutAsync(clientId).GetAwaiter().GetResult();
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "");
                }
            }
        }

        /// <summary>
        /// Blocks on the async WinRT calls; a non-success status logs the provider error and
        /// returns an empty read-only list.
        /// </summary>
        private static IReadOnlyList<WebAccount> FindAllAccounts(string clientId)
        {
            var provider = WebAuthenticationCoreManager.FindAccountProviderAsync("https://login.microsoft.com", "organizations").GetAwaiter().GetResult();

            var result = WebAuthenticationCoreManager.FindAllAccountsAsync(provider, clientId).GetAwaiter().GetResult();

            if (result.Status != FindAllWebAccountsStatus.Success)
            {
                Log.Error($"{result.ProviderError.ErrorCode}: {result.ProviderError.ErrorMessage}");
                return new List<WebAccount>().AsReadOnly();
            }
            return result.Accounts;
        }

        /// <summary>
        /// Checks first, then sleeps five seconds between checks; returns false once more than 30
        /// minutes have elapsed by UtcNow.
        /// </summary>
        public static bool WaitForConfigFileToBeUpdated(string path, CancellationToken cancel)
        {
            var startTime = DateTime.UtcNow;
            var endTime = DateTime.Now + MaxWaitPeriod;

            while (!IsConfigFileUpdated(path))
            {
                if (cancel.IsCancellationRequested)
                {
                    break;
                }

                var elapsed = DateTime.UtcNow - startTime;
                if (elapsed > MaxWaitPeriod)
                {
                    return false;
                }

                Log.Information($"Waiting for target account configuration to complete. Will wait until: {endTime}");
                System.Threading.Thread.Sleep(5000);
            }

            return true;
        }

        /// <summary>
        /// Rewrites the file indented without the readiness properties; an absent property is
        /// simply skipped by Remove, while invalid JSON throws to the caller.
        /// </summary>
        public static void UpdateAccountConfig(string configPath)
        {
            var proxy = new FileProxy();
            var json = proxy.ReadAllText(configPath);
            var cfg = JObject.Parse(json);

            JsonConfigPropertiesToCheckReadiness.ForEach(p => cfg.Remove(p));

            var formatted = JsonConvert.SerializeObject(cfg, Formatting.Indented);
            proxy.WriteAllText(configPath, formatted);
        }

        private static bool IsConfigFileUpdated(string configPath)
        {
            var proxy = new FileProxy();
            try
            {
                var json = proxy.ReadAllText(configPath);
                var cfg = JObject.Parse(json);

                return JsonConfigPropertiesToCheckReadiness.Any(p => cfg.ContainsKey(p));
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is JsonReaderException)
            {
                // The app may be rewriting the file, or have it briefly absent: not updated yet.
                return false;
            }
        }

        /// <summary>
        /// Each placeholder is replaced everywhere it occurs, so the tenant id fills the issuer,
        /// authority, home_account_id and realm.
        /// </summary>
        public static string CreateAccountConfig(ProgramArguments programArgs)
        {
            return AccountConfigTemplate
                .Replace("{EMAIL}", programArgs.Address)
                .Replace("{UPN}", programArgs.UserName)
                .Replace("{USER_ID}", programArgs.TargetUserObjectId)
                .Replace("{TENANT_ID}", programArgs.TargetTenantId);
        }

        /// <summary>
        /// additional_properties is a JSON string embedded in the outer object, so its quotes are
        /// escaped twice in this verbatim literal, and the same Replace calls fill its
        /// placeholders.
        /// </summary>
        static string AccountConfigTemplate = @"{
  ""account_type"": ""AAD"",
  ""additional_properties"": ""{\n  \""email\"": \""{EMAIL}\"",\n  \""graph_url\"": \""https://graph.microsoft.com\"",\n  \""iss\"": \""https://login.microsoftonline.com/{TENANT_ID}/v2.0\"",\n  \""oid\"": \""{USER_ID}\"",\n  \""preferred_username\"": \""{UPN}\"",\n  \""sovereignty2\"": \""Global\"",\n  \""tid\"": \""{TENANT_ID}\""}"",
  ""authority"": ""https://login.microsoftonline.com/{TENANT_ID}"",
  ""email"": ""{EMAIL}"",
  ""home_account_id"": ""{USER_ID}.{TENANT_ID}"",
  ""id"": ""{USER_ID}"",
  ""login_name"": ""{UPN}"",
  ""provider_id"": ""{USER_ID}"",
  ""realm"": ""{TENANT_ID}""
}
";
    }
}
