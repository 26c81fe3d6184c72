/*
 * A plain holder for an access token, its type, a refresh token and its expiry time; it has no
 * behavior.
 */
using Microsoft.Identity.Client;
using System;

namespace ObvaTro.DUA.RestAPI.Client.Authorization
{
    public class TokenResponse
    {
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpiresOn { get; set; }

    }
}
