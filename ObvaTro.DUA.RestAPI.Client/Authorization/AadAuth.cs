/*
 * Wraps an MSAL confidential client that uses a client id and secret to get app-only tokens for
 * one authority and one scope. It hands each token back as a ready Authorization header value.
 */
using Microsoft.Identity.Client;
using System;
using System.Threading.Tasks;

namespace ObvaTro.DUA.RestAPI.Client.Authorization
{
    public class AadAuth
    {
        private const int RETRY_COUNT = 5;

        private IConfidentialClientApplication _confidentialClient;
        private string _clientId;
        private string _clientSecret;
        private string _authority;
        private string _scope;

        public AadAuth(string clientId, string clientSecret, string authority, string scope)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _authority = authority;
            _scope = scope;
            _confidentialClient = ConfidentialClientApplicationBuilder
                .Create(clientId)
                .WithClientSecret(clientSecret)
                .WithAuthority(new Uri(authority), true)
                .Build();
        }

        /// <summary>
        /// Each call asks the client for a token for the single stored scope. It returns the token
        /// type, a space, then the access token; a null result yields a single space.
        /// </summary>
        public async Task<string> GetAuthorizationHeader()
        {
            var authenticationResult = await _confidentialClient
                .AcquireTokenForClient(new string[] { _scope })
                .ExecuteAsync();
            return authenticationResult?.TokenType + " " + authenticationResult?.AccessToken;
        }


    }
}
