/*
 * Declares the token contract: GenerateToken returns an encrypted text token, and DeserializeToken
 * recovers its DuaAccessToken given the same passphrase.
 */
using System;

namespace ObvaTro.DUA.AccessToken
{
    public interface IAccessTokenHandler
    {
        DuaAccessToken DeserializeToken(string passphrase, string token);
        string GenerateToken(string passphrase, string organizationId, string duaEndpoint,
            string applicationId = null, string applicationSecret = null,
            string tenantId = null, DateTime? expirationDate = null);
    }
}
