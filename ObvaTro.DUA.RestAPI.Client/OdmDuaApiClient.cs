/*
 * A typed client for the DUA service built on ApiClientBase. The constructors pick either the
 * factory-named HttpClient or the shared one, and optionally set AAD authorization. Each endpoint
 * method posts a body to a route constant and passes org and DUA token headers for that call only,
 * built by GetAdditionalHeaders. Call WithAadAuth before any request that needs a token.
 */
using Microsoft.Extensions.Logging;
using ObvaTro.DUA.Common.Api.Models;
using ObvaTro.DUA.RestAPI.Client.Authorization;
using ObvaTro.DUA.RestAPI.Client.Extensions;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using static ObvaTro.DUA.Common.Api.RestAPIConstants;

namespace ObvaTro.DUA.RestAPI.Client
{
    public class OdmDuaApiClient : Api.ApiClientBase
    {
        public OdmDuaApiClient(IHttpClientFactory httpClientFactory, string baseUrl, Dictionary<string, string> additionalHeaders = null, ILogger logger = null)
            : base(httpClientFactory, baseUrl, API_NAME, additionalHeaders, logger)
        {
        }

        /// <summary>
        /// Without a factory, every request goes through ApiClientBase's static shared HttpClient.
        /// </summary>
        public OdmDuaApiClient(string baseUrl, Dictionary<string, string> additionalHeaders = null, ILogger logger = null)
            : this(null, baseUrl, additionalHeaders, logger)
        {
        }

        /// <summary>
        /// If the options leave AadAuthorization null, requests carry no Authorization header.
        /// </summary>
        public OdmDuaApiClient(Microsoft.Extensions.Options.IOptions<OdmDuaApiClientOptions> options, IHttpClientFactory httpClientFactory = null, ILogger logger = null)
            : this(httpClientFactory, options.Value.BaseUrl, options.Value.AdditionalHeaders, logger)
        {
            AadAuthorization = options.Value.AadAuthorization;
        }

        /// <summary>
        /// Replaces any earlier authorization on this instance and returns the same instance so
        /// calls can be chained.
        /// </summary>
        public OdmDuaApiClient WithAadAuth(string clientId, string clientSecret, string tenantIdName)
        {
            AadAuthorization = new DuaAadAuth(clientId, clientSecret, tenantIdName);
            return this;
        }

        public async Task<string> GetVersion()
        {
            // GetVersion is served at the unversioned root. Its address is made for this call
            // alone, so other calls on the same instance keep the versioned base.
            var versionUri = new System.Uri(new System.Uri(_baseUri.OriginalString.Replace("/v2.0", string.Empty)), GET_VERSION);
            // An absolute URI overrides the versioned base inside InvokeAsync. With string as the
            // response type, the raw body comes back unparsed.
            return await InvokeAsync<object, string>(HttpMethod.Get.Method, versionUri.AbsoluteUri);
        }

        public async Task<List<SwitchAppsOptionsWithPreviousRuns>> GetSwitchAppsOptionsList(string orgId, GetSwitchAppsOptionsRequest requestBody, string duaTokenId)
        {
            return await InvokeAsync<object, List<SwitchAppsOptionsWithPreviousRuns>>(HttpMethod.Post.Method, GET_SWITCH_APPS_OPTIONS_ROUTE, requestBody, GetAdditionalHeaders(orgId, duaTokenId));
        }

        public async Task SetSwitchAppsResults(string orgId, SwitchAppsResults switchAppsResults, string duaTokenId)
        {
            // Only failures are reported, as ApiException; a success body is not read.
            await InvokeAsync<SwitchAppsResults>(HttpMethod.Post.Method, SET_SWITCH_APPS_RESULTS_ROUTE, switchAppsResults, GetAdditionalHeaders(orgId, duaTokenId));
        }

        public async Task SetInstallationResults(string orgId, InstallationResults agentInstallationResults, string duaTokenId)
        {
            await InvokeAsync<InstallationResults>(HttpMethod.Post.Method, SET_INSTALLATION_RESULTS_ROUTE, agentInstallationResults, GetAdditionalHeaders(orgId, duaTokenId));
        }

        public async Task<HasSwitchJobResult> HasSwitchJobResult(string orgId, HasSwitchJobRequest requestBody, string duaTokenId)
        {
            return await InvokeAsync<object, HasSwitchJobResult>(HttpMethod.Post.Method, HAS_SWITCH_JOB_ROUTE, requestBody, GetAdditionalHeaders(orgId, duaTokenId));
        }

        /// <summary>
        /// A fresh dictionary is built on each call. These headers are applied last, so they
        /// replace instance headers with the same names.
        /// </summary>
        private Dictionary<string, string> GetAdditionalHeaders(string orgId, string duaTokenId)
        {
            return new Dictionary<string, string>
            {
                { DUA_ORG_ID_HEADER, orgId },
                { DUA_TOKEN_ID_HEADER, duaTokenId }
            };
        }
    }
}
