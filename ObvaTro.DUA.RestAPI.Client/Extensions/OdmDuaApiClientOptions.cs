/*
 * Settings for OdmDuaApiClient's IOptions constructor: the base address, headers sent on every
 * call, and optional AAD credentials.
 */
using ObvaTro.DUA.RestAPI.Client.Authorization;
using System.Collections.Generic;

namespace ObvaTro.DUA.RestAPI.Client.Extensions
{
    public class OdmDuaApiClientOptions
    {
        public string BaseUrl { get; set; }
        public Dictionary<string, string> AdditionalHeaders { get; set; }
        public DuaAadAuth AadAuthorization { get; set; }
    }
}
