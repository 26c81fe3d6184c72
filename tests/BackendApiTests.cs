using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObvaTro.DUA.AccessToken;
using ObvaTro.DUA.Common.Api.Models;
using ObvaTro.DUA.RestAPI.Client;
using ObvaTro.DUA.RestAPI.Client.Exceptions;
using OutlookAgent;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The wizard's backend calls (ODMApiRequest over 008) against the backend and sign-in
    /// stand-ins that tests/run.sh starts.
    /// </summary>
    public class BackendApiTests
    {
        private const string OrgId = "0b8e6d1a-3c57-4e2f-9a41-5d7f2c8e9b06";
        private const string KnownEmail = "ann.lee@old.contoso.example";

        private static DuaAccessToken InstalledToken()
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                var reply = web.UploadString("http://127.0.0.1:5080/stub/IssueToken", JsonConvert.SerializeObject(new { OrgId, Passphrase = "test passphrase" }));
                return new AccessTokenHandler().DeserializeToken("test passphrase", (string)JObject.Parse(reply)["Token"]);
            }
        }

        [Fact]
        public async Task SwitchOptionsComeBackWithTheRunTheAgentRecorded()
        {
            var token = InstalledToken();
            var api = new ODMApiRequest(token);
            var request = new GetSwitchAppsOptionsRequest { UserEmails = new List<string> { KnownEmail, "nobody@old.contoso.example" } };

            // Two addresses are sent but Single expects exactly one result, so the backend must
            // return options only for the address it knows.
            var options = (await api.GetSwitchAppsOptionsListAsync(token.OrganizationId, request, token.TokenId)).Single();
            Assert.Equal(KnownEmail, options.SourceEmail);

            // A fresh hostname per run lets the later lookup pick out this run's record among any
            // left by earlier runs.
            var hostname = "host-" + Guid.NewGuid();
            await api.SetSwitchAppsResultsAsync(token.OrganizationId, new SwitchAppsResults { UserId = options.UserId, Hostname = hostname, DuaOutlookStatus = "Completed" }, token.TokenId);

            var again = (await api.GetSwitchAppsOptionsListAsync(token.OrganizationId, request, token.TokenId)).Single();
            Assert.Equal("Completed", again.PreviousRuns.Single(r => r.Hostname == hostname).OutlookStatus);
        }

        [Fact]
        public async Task TheVersionAndACallAlongsideItReachTheirOwnAddresses()
        {
            var token = InstalledToken();
            var client = new OdmDuaApiClient(token.DuaEndpoint).WithAadAuth(token.ApplicationId, token.ApplicationSecret, token.TenantIdName);
            var request = new GetSwitchAppsOptionsRequest { UserEmails = new List<string> { KnownEmail } };

            // Both calls start before either is awaited, so the two requests are in flight
            // together and each must get its own reply.
            var version = client.GetVersion();
            var options = client.GetSwitchAppsOptionsList(token.OrganizationId, request, token.TokenId);

            Assert.False(string.IsNullOrEmpty(await version));
            Assert.Equal(KnownEmail, (await options).Single().SourceEmail);
        }

        [Fact]
        public async Task ATokenIdTheBackendDidNotIssueIsRefused()
        {
            var token = InstalledToken();
            var request = new GetSwitchAppsOptionsRequest { UserEmails = new List<string> { KnownEmail } };

            // The token's credentials are valid but the token id is a new Guid, so only the id
            // check can cause the refusal.
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => new ODMApiRequest(token).GetSwitchAppsOptionsListAsync(OrgId, request, Guid.NewGuid().ToString()));

            // The ApiException may arrive wrapped in another exception, so the inner exception is
            // checked when there is one.
            Assert.IsType<ApiException>(refused.InnerException ?? refused);
        }
    }
}
