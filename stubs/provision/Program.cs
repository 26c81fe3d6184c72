// Stands in for the agent's installer, which stores the organisation's DUA access token where the
// agent reads it (DuaAppRegistry.ReadSecuredAccessToken): it asks the backend stand-in
// (stubs/backend, POST <backend>/stub/IssueToken) for a token made with 006's GenerateToken under a
// random passphrase it chooses, and stores, in HKEY_CURRENT_USER\Software\Contoso\DUA (Mono's
// registry under ~/.mono/registry), AccessToken = the encrypted token and
// AccessTokenPassphrase = that passphrase. Run inside the stand-ins' network namespace:
//   stubs/dua-env.sh provision --org <OrgId> [--backend http://127.0.0.1:5080] [--days 365]
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObvaTro.DUA.AccessToken;

namespace DuaProvision
{
    public static class Program
    {
        const string KeyPath = @"Software\Contoso\DUA";

        public static int Main(string[] args)
        {
            var a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2) a[args[i].TrimStart('-')] = args[i + 1];
            if (!a.TryGetValue("org", out var orgId))
            {
                Console.Error.WriteLine("usage: DuaProvision.exe --org ORGID [--backend http://127.0.0.1:5080] [--days N]");
                return 2;
            }
            var backend = (a.TryGetValue("backend", out var b) ? b : "http://127.0.0.1:5080").TrimEnd('/');
            int? days = a.TryGetValue("days", out var d) ? int.Parse(d) : (int?)null;

            // 24 random bytes give a 32-character passphrase, the key length 006 uses as is.
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var passphrase = Convert.ToBase64String(bytes);

            string token;
            try
            {
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    web.Headers[HttpRequestHeader.ContentType] = "application/json";
                    var reply = web.UploadString(backend + "/stub/IssueToken",
                        JsonConvert.SerializeObject(new { OrgId = orgId, Passphrase = passphrase, ExpirationDays = days }));
                    token = (string)JObject.Parse(reply)["Token"];
                }
            }
            catch (WebException e)
            {
                var detail = e.Response == null ? "" : new System.IO.StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                Console.Error.WriteLine($"The backend refused the token request: {e.Message} {detail}");
                return 1;
            }

            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("AccessToken", token, RegistryValueKind.String);
                key.SetValue("AccessTokenPassphrase", passphrase, RegistryValueKind.String);
            }

            // Read back the way the agent does, to show what was stored.
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                var stored = new AccessTokenHandler().DeserializeToken(
                    (string)key.GetValue("AccessTokenPassphrase"), (string)key.GetValue("AccessToken"));
                Console.WriteLine($@"Stored in HKEY_CURRENT_USER\{KeyPath}: token {stored.TokenId} for organization {stored.OrganizationId}, " +
                    $"endpoint {stored.DuaEndpoint}, app {stored.ApplicationId} in {stored.TenantIdName}, expires {stored.ExpirationDate:yyyy-MM-dd}");
            }
            return 0;
        }
    }
}
