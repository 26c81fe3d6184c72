using OutlookAgentLib;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObvaTro.DUA.Common.Api.Models;

namespace OutlookAgent
{
    public interface IApiRequest
    {
        /// <summary>
        /// TestApiRequest returns one entry per email of the request.
        /// </summary>
        Task<List<SwitchAppsOptionsWithPreviousRunsProxy>> GetSwitchAppsOptionsListAsync(string orgId, GetSwitchAppsOptionsRequest requestBody, string duaTokenId);
        Task SetSwitchAppsResultsAsync(string orgId, SwitchAppsResults switchAppsResults, string duaTokenId);
    }
}
