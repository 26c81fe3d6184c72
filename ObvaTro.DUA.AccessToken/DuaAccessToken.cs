/*
 * Holds the fields carried inside an access token; AccessTokenHandler serializes it to JSON before
 * encryption and reads it back after decryption.
 */
using System;

namespace ObvaTro.DUA.AccessToken
{
    public class DuaAccessToken
    {
        public string OrganizationId { get; set; }
        public string DuaEndpoint { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationSecret { get; set; }
        public string TenantIdName { get; set; }
        public string TokenId { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }
}
