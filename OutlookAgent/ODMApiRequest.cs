using OutlookAgentLib;
using ObvaTro.DUA.AccessToken;
using ObvaTro.DUA.Common.Api.Models;
using ObvaTro.DUA.RestAPI.Client;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OutlookAgent
{
  /// <summary>
  /// Wrapper class for OdmDuaApiClient calls.
  /// </summary>
  public class ODMApiRequest : IApiRequest
  {
    /// <summary>
    /// Client used to make API requests to the ODM DUA REST API.
    /// </summary>
    private OdmDuaApiClient OdmApiClient { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ODMApiRequest"/> class.
    /// </summary>
    /// <param name="accessToken"><see cref="DuaAccessToken"/> to use for authentication / authorization.</param>
    public ODMApiRequest(DuaAccessToken accessToken)
    {
      // Every request made through this instance uses this endpoint and the app credentials and
      // tenant from the token.
      OdmApiClient = new OdmDuaApiClient(accessToken.DuaEndpoint);
      OdmApiClient.WithAadAuth(accessToken.ApplicationId, accessToken.ApplicationSecret, accessToken.TenantIdName);
    }

    /// <summary>
    /// Gets list <see cref="GetSwitchAppsOptionsRequest"/> using OdmApiClient.GetSwitchAppsOptionsList.
    /// </summary>
    /// <param name="orgId">Organization Id.</param>
    /// <param name="requestBody"></param>
    /// <param name="duaTokenId">DUA Token Id.</param>
    /// <returns>List of <see cref="SwitchAppsOptionsWithPreviousRunsProxy"/>.</returns>
    public async Task<List<SwitchAppsOptionsWithPreviousRunsProxy>> GetSwitchAppsOptionsListAsync(string orgId, GetSwitchAppsOptionsRequest requestBody, string duaTokenId)
    {
      // If the request faults, t.Result throws an AggregateException wrapping the original error,
      // and the await rethrows it.
      return await OdmApiClient.GetSwitchAppsOptionsList(orgId, requestBody, duaTokenId)
        .ContinueWith(t =>
      {
        // Each item is converted one to one, keeping the server's order.
        return t.Result.Select(s => SwitchAppsOptionsWithPreviousRunsProxy.Convert(s)).ToList();
      });
    }

    /// <summary>
    /// Sets switch apps result using OdmApiClient.SetSwitchAppsResults.
    /// </summary>
    /// <param name="orgId">Organization Id.</param>
    /// <param name="switchAppsResults">List of <see cref="SwitchAppsResults"/>.</param>
    /// <param name="duaTokenId">DUA Token Id.</param>
    public async Task SetSwitchAppsResultsAsync(string orgId, SwitchAppsResults switchAppsResults, string duaTokenId)
    {
      await OdmApiClient.SetSwitchAppsResults(orgId, switchAppsResults, duaTokenId);
    }
  }
}
