/*
 * Stands in for the API with canned data. Each options lookup turns every requested email into a
 * fixed record whose target address and principal name are derived from that email, and uploaded
 * results are dropped. Both calls block for half a second and then return completed tasks. No
 * state is kept between calls.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using OutlookAgentLib;
using OutlookAgent;
using ObvaTro.DUA.AccessToken;
using System.Threading;
using ObvaTro.DUA.Common.Api.Models;

namespace OutlookAgent
{
    /// <summary>
    /// Has no fields, so instances are interchangeable and no call depends on an earlier one.
    /// </summary>
    public class TestApiRequest : IApiRequest
    {
        /// <summary>
        /// The access token is neither stored nor used.
        /// </summary>
        public TestApiRequest(DuaAccessToken accessToken)
        { }

        public Task<List<SwitchAppsOptionsWithPreviousRunsProxy>> GetSwitchAppsOptionsListAsync(string orgId, GetSwitchAppsOptionsRequest requestBody, string duaTokenId)
        {
            // Blocks the calling thread for 500 ms before returning an already-completed task, so
            // awaiting this never yields.
            Thread.Sleep(500);
            List<SwitchAppsOptionsWithPreviousRunsProxy> result = new List<SwitchAppsOptionsWithPreviousRunsProxy>();
            // An empty email list gives an empty result.
            foreach (string email in requestBody.UserEmails)
            {
                result.Add(new SwitchAppsOptionsWithPreviousRunsProxy()
                {
                    SourceEmail = email,
                    TargetEmail = email.Replace("@", "@target."),
                    DuaOutlookApp = true,
                    DuaTeamsApp = true,
                    DuaOneDriveApp = true,
                    DuaOfficeActivation = true,
                    DuaMigrateSignature = true,
                    DuaRemoveSourceOutlookProfile = true,
                    SourceUserObjectId = "suoi",
                    AadAuthority = "auth",
                    ExchangeEndpoint = "exch",
                    TargetUserObjectId = "trguid",
                    SourceTenantId = "srctenant",
                    TargetTenantId = "trgtenant",
                    OneDriveDropConnection = true,
                    SourceTenantName = "srctenantname",
                    TargetTenantName = "trgtenantname",
                    DuaOneDriveLocalFolderLocation = "PreserveExisting",
                    UserId = "11111",
                    SourceUserPrincipalName = email.Replace("@", "@upn."),
                    PreviousRuns = new PreviousRun[] { new PreviousRun() { Hostname = "host" } },
                    DuaPowershellExecuteBefore = true,
                    DuaPowershellBeforeStop = false,
                    DuaPowershellExecuteAfter = true,
                    DuaPowershellAfterStop = false,
                    DuaPowershellBeforeExecutionType = PowershellExecutionType.LoggedInUser,
                    DuaPowershellAfterExecutionType = PowershellExecutionType.LoggedInUser
                });
            }

            return Task.FromResult(result);
        }
        /// <summary>
        /// Discards the results after the same 500 ms blocking delay.
        /// </summary>
        public Task SetSwitchAppsResultsAsync(string orgId, SwitchAppsResults switchAppsResults, string duaTokenId)
        {
            // Nothing in switchAppsResults is read, so any value, null included, is accepted.
            Thread.Sleep(500);
            // The 0 only builds a completed task, and callers see a plain Task.
            return Task.FromResult(0);
        }
    }
}
