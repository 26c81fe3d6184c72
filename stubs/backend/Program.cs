// Stand-in for the DUA backend REST API, the server behind 008's OdmDuaApiClient, which cannot be
// had here. It serves, under <url>/api/v2.0/, GetSwitchAppsOptions, SetSwitchAppsResults,
// SetInstallationResults and HasSwitchJob from its data file (data.json) and what it has stored
// in its state folder, and <url>/api/GetVersion. Bodies are read and written with 001's
// FromJson/ToJson, as 008 does. A request needs a bearer token from the sign-in stand-in
// (stubs/signin, HS256 with the shared signing key) for the organisation's app, and a dua-tokenId
// this stand-in issued; otherwise it answers 401 or 403. POST <url>/stub/IssueToken plays the
// portal that hands the installer its access token (made with 006's GenerateToken).
// State folder: tokens.json (issued token ids), switch-results.jsonl (each SetSwitchAppsResults,
// also read back as the user's previous runs), installation-results.jsonl.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObvaTro.DUA.AccessToken;
using ObvaTro.DUA.Common.Api;
using ObvaTro.DUA.Common.Api.Models;

namespace DuaBackendStub
{
    public class Organization
    {
        public string OrgId { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationSecret { get; set; }
        public string TenantIdName { get; set; }
        public HasSwitchJobResult Polling { get; set; }
        public List<SwitchAppsOptionsWithPreviousRuns> Users { get; set; }
    }

    public class DataFile
    {
        public List<Organization> Organizations { get; set; }
    }

    public class IssuedToken
    {
        public string TokenId { get; set; }
        public string OrgId { get; set; }
        public DateTime IssuedUtc { get; set; }
        public DateTime? ExpirationDate { get; set; }
    }

    public class IssueTokenRequest
    {
        public string OrgId { get; set; }
        public string Passphrase { get; set; }
        public int? ExpirationDays { get; set; }
    }

    public class IssueTokenResponse
    {
        public string Token { get; set; }
    }

    /// <summary>One line of switch-results.jsonl.</summary>
    public class SwitchRunRecord
    {
        public string RunDateUtc { get; set; }
        public SwitchAppsResultsWithOrgId Result { get; set; }
    }

    class HttpError : Exception
    {
        public int Status { get; }
        public HttpError(int status, string message) : base(message) { Status = status; }
    }

    public class Program
    {
        const int MaxMessageLength = 4000;

        string _url, _dataFile, _stateDir, _endpoint;
        byte[] _signingKey;

        string TokensFile => Path.Combine(_stateDir, "tokens.json");
        string ResultsFile => Path.Combine(_stateDir, "switch-results.jsonl");
        string InstallationsFile => Path.Combine(_stateDir, "installation-results.jsonl");

        public static int Main(string[] args)
        {
            var a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2) a[args[i].TrimStart('-')] = args[i + 1];
            string Arg(string name, string env, string dflt = null) =>
                a.TryGetValue(name, out var v) ? v : Environment.GetEnvironmentVariable(env) ?? dflt;

            var p = new Program
            {
                _url = Arg("url", "DUA_BACKEND_URL", "http://127.0.0.1:5080/"),
                _dataFile = Arg("data", "DUA_BACKEND_DATA"),
                _stateDir = Arg("state", "DUA_BACKEND_STATE"),
            };
            var keyFile = Arg("signing-key-file", "DUA_SIGNING_KEY_FILE");
            if (p._dataFile == null || p._stateDir == null || keyFile == null)
            {
                Console.Error.WriteLine("usage: DuaBackendStub.exe --state DIR --signing-key-file FILE --data data.json [--url http://127.0.0.1:5080/] [--endpoint URL] [--pid-file FILE]");
                return 2;
            }
            if (!p._url.EndsWith("/")) p._url += "/";
            // The endpoint written into issued access tokens: the client appends /api/v2.0/ to it.
            p._endpoint = Arg("endpoint", "DUA_BACKEND_ENDPOINT", p._url.TrimEnd('/'));
            p._signingKey = Convert.FromBase64String(File.ReadAllText(keyFile).Trim());
            Directory.CreateDirectory(p._stateDir);
            p.ReadData(); // fail at start on a broken data file

            var listener = new HttpListener();
            listener.Prefixes.Add(p._url);
            listener.Start();
            if (a.TryGetValue("pid-file", out var pidFile))
                File.WriteAllText(pidFile, Process.GetCurrentProcess().Id.ToString());
            Console.WriteLine($"{DateTime.UtcNow:o} backend stand-in {Version} on {p._url}, data {p._dataFile}, state {p._stateDir}");
            while (true)
            {
                var ctx = listener.GetContext();
                p.Handle(ctx); // one at a time: state files need no locking
            }
        }

        static string Version =>
            typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0";

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath.TrimEnd('/');
            int status = 200;
            string body = null, contentType = "application/json; charset=utf-8", note = "";
            try
            {
                string text;
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) text = r.ReadToEnd();

                if (Is(path, "/api/GetVersion"))
                {
                    RequireMethod(req, "GET");
                    body = Version;
                    contentType = "text/plain; charset=utf-8";
                }
                else if (Is(path, "/stub/IssueToken"))
                {
                    RequireMethod(req, "POST");
                    body = IssueToken(Parse<IssueTokenRequest>(text)).ToJson();
                }
                else if (path.StartsWith("/api/v2.0/", StringComparison.OrdinalIgnoreCase))
                {
                    var route = path.Substring("/api/v2.0/".Length);
                    var known = new[] {
                        RestAPIConstants.GET_SWITCH_APPS_OPTIONS_ROUTE, RestAPIConstants.SET_SWITCH_APPS_RESULTS_ROUTE,
                        RestAPIConstants.SET_INSTALLATION_RESULTS_ROUTE, RestAPIConstants.HAS_SWITCH_JOB_ROUTE };
                    if (!known.Any(k => Is(route, k))) throw new HttpError(404, $"No route {path}");
                    RequireMethod(req, "POST");

                    var org = Authorize(req);
                    var orgId = org.OrgId;
                    note = $" org {orgId}";
                    if (Is(route, RestAPIConstants.GET_SWITCH_APPS_OPTIONS_ROUTE))
                        body = GetSwitchAppsOptions(org, Parse<GetSwitchAppsOptionsRequest>(text)).ToJson();
                    else if (Is(route, RestAPIConstants.SET_SWITCH_APPS_RESULTS_ROUTE))
                        SetSwitchAppsResults(org, Parse<SwitchAppsResults>(text));
                    else if (Is(route, RestAPIConstants.SET_INSTALLATION_RESULTS_ROUTE))
                        SetInstallationResults(org, Parse<InstallationResults>(text));
                    else
                        body = HasSwitchJob(org, Parse<HasSwitchJobRequest>(text)).ToJson();
                }
                else throw new HttpError(404, $"No route {path}");
            }
            catch (HttpError e)
            {
                status = e.Status;
                body = e.Message;
                contentType = "text/plain; charset=utf-8";
                if (status == 401) ctx.Response.AddHeader("WWW-Authenticate", "Bearer error=\"invalid_token\"");
            }
            catch (Exception e)
            {
                status = 500;
                body = e.Message;
                contentType = "text/plain; charset=utf-8";
                Console.WriteLine(e);
            }

            Console.WriteLine($"{DateTime.UtcNow:o} {req.HttpMethod} {req.Url.PathAndQuery} -> {status}{note}{(status >= 400 ? ": " + body : "")}");
            try
            {
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                ctx.Response.ContentType = contentType;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine($"{DateTime.UtcNow:o} reply failed: {e.Message}");
            }
        }

        static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static void RequireMethod(HttpListenerRequest req, string method)
        {
            if (!Is(req.HttpMethod, method)) throw new HttpError(405, $"{req.HttpMethod} not allowed here");
        }

        static T Parse<T>(string text) where T : class
        {
            T value;
            try { value = text.FromJson<T>(); }
            catch (Exception e) { throw new HttpError(400, "Invalid request body: " + e.Message); }
            return value ?? throw new HttpError(400, "A request body is required");
        }

        DataFile ReadData()
        {
            var data = File.ReadAllText(_dataFile).FromJson<DataFile>();
            data.Organizations = data.Organizations ?? new List<Organization>();
            foreach (var o in data.Organizations)
            {
                o.Users = o.Users ?? new List<SwitchAppsOptionsWithPreviousRuns>();
                foreach (var u in o.Users) u.OrgId = u.OrgId ?? o.OrgId;
            }
            return data;
        }

        Organization FindOrg(string orgId) =>
            ReadData().Organizations.FirstOrDefault(o => Is(o.OrgId, orgId));

        List<IssuedToken> ReadTokens() =>
            File.Exists(TokensFile) ? File.ReadAllText(TokensFile).FromJson<List<IssuedToken>>() : new List<IssuedToken>();

        static IEnumerable<T> ReadLines<T>(string file) =>
            File.Exists(file)
                ? File.ReadAllLines(file).Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.FromJson<T>()).ToList()
                : new List<T>();

        static void AppendLine(string file, object record) =>
            File.AppendAllText(file, record.ToJson() + "\n", new UTF8Encoding(false));

        // --- authorization ------------------------------------------------------------------

        /// <summary>Bearer token from the sign-in stand-in for the organisation's app, then a token id issued here.</summary>
        Organization Authorize(HttpListenerRequest req)
        {
            var auth = req.Headers["Authorization"];
            if (string.IsNullOrEmpty(auth) || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                throw new HttpError(401, "A bearer token is required");
            var claims = VerifyJwt(auth.Substring(7).Trim());

            var orgId = req.Headers[RestAPIConstants.DUA_ORG_ID_HEADER];
            var tokenId = req.Headers[RestAPIConstants.DUA_TOKEN_ID_HEADER];
            var org = string.IsNullOrEmpty(orgId) ? null : FindOrg(orgId);
            var issued = org == null || string.IsNullOrEmpty(tokenId) ? null
                : ReadTokens().FirstOrDefault(t => Is(t.TokenId, tokenId) && Is(t.OrgId, org.OrgId));
            if (issued == null)
                throw new HttpError(403, RestAPIConstants.TOKEN_NOT_FOUND_MESSAGE);
            if (issued.ExpirationDate.HasValue && issued.ExpirationDate.Value < DateTime.UtcNow)
                throw new HttpError(403, $"The access token [{tokenId}] expired on {issued.ExpirationDate.Value:u}");
            if (!Is(Claim(claims, "aud"), "api://" + org.ApplicationId) || !Is(Claim(claims, "appid"), org.ApplicationId))
                throw new HttpError(403, $"The bearer token was not issued to the application of organization [{org.OrgId}]");
            return org;
        }

        Dictionary<string, JsonElement> VerifyJwt(string jwt)
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3) throw new HttpError(401, "Malformed bearer token");
            Dictionary<string, JsonElement> header, claims;
            try
            {
                header = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(B64Url(parts[0]));
                claims = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(B64Url(parts[1]));
            }
            catch (Exception) { throw new HttpError(401, "Malformed bearer token"); }
            if (Claim(header, "alg") != "HS256") throw new HttpError(401, "Unsupported token algorithm");
            byte[] expected;
            using (var h = new HMACSHA256(_signingKey))
                expected = h.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            byte[] actual;
            try { actual = B64Url(parts[2]); } catch (Exception) { throw new HttpError(401, "Malformed bearer token"); }
            if (actual.Length != expected.Length || !actual.Zip(expected, (x, y) => x == y).All(b => b))
                throw new HttpError(401, "Invalid bearer token signature");
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!claims.TryGetValue("exp", out var exp) || exp.GetInt64() < now - 300)
                throw new HttpError(401, "The bearer token has expired");
            if (claims.TryGetValue("nbf", out var nbf) && nbf.GetInt64() > now + 300)
                throw new HttpError(401, "The bearer token is not valid yet");
            return claims;
        }

        static string Claim(Dictionary<string, JsonElement> d, string name) =>
            d.TryGetValue(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static byte[] B64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        // --- routes -------------------------------------------------------------------------

        IssueTokenResponse IssueToken(IssueTokenRequest r)
        {
            var org = FindOrg(r.OrgId) ?? throw new HttpError(404, $"Unknown organization [{r.OrgId}]");
            if (string.IsNullOrWhiteSpace(r.Passphrase)) throw new HttpError(400, "A passphrase is required");
            var expiration = DateTime.UtcNow.Date.AddDays(r.ExpirationDays ?? 365);
            var handler = new AccessTokenHandler();
            var token = handler.GenerateToken(r.Passphrase, org.OrgId, _endpoint,
                org.ApplicationId, org.ApplicationSecret, org.TenantIdName, expiration);
            var tokenId = handler.DeserializeToken(r.Passphrase, token).TokenId;
            var tokens = ReadTokens();
            tokens.Add(new IssuedToken { TokenId = tokenId, OrgId = org.OrgId, IssuedUtc = DateTime.UtcNow, ExpirationDate = expiration });
            File.WriteAllText(TokensFile, tokens.ToJson());
            Console.WriteLine($"{DateTime.UtcNow:o}   issued access token {tokenId} for org {org.OrgId}, endpoint {_endpoint}, expires {expiration:yyyy-MM-dd}");
            return new IssueTokenResponse { Token = token };
        }

        List<SwitchAppsOptionsWithPreviousRuns> GetSwitchAppsOptions(Organization org, GetSwitchAppsOptionsRequest r)
        {
            if (r.UserEmails == null) throw new HttpError(400, "UserEmails is required");
            var runs = ReadLines<SwitchRunRecord>(ResultsFile).Where(x => Is(x.Result?.OrgId, org.OrgId)).ToList();
            var answer = new List<SwitchAppsOptionsWithPreviousRuns>();
            foreach (var email in r.UserEmails.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var user in org.Users.Where(u => Is(u.SourceEmail, email)))
                {
                    var previous = runs.Where(x => Is(x.Result.UserId, user.UserId)).Select(x => new PreviousRun
                    {
                        Hostname = x.Result.Hostname,
                        OfficeStatus = x.Result.DuaOfficeStatus,
                        OneDriveStatus = x.Result.DuaOneDriveStatus,
                        OutlookStatus = x.Result.DuaOutlookStatus,
                        PowershellAfterStatus = x.Result.DuaPowershellAfterStatus,
                        PowershellBeforeStatus = x.Result.DuaPowershellBeforeStatus,
                        TeamsStatus = x.Result.DuaTeamsStatus,
                        RunDateUtc = x.RunDateUtc,
                    }).ToArray();
                    user.PreviousRuns = previous.Length > 0 ? previous : null;
                    answer.Add(user);
                }
            }
            Console.WriteLine($"{DateTime.UtcNow:o}   options for [{string.Join(", ", r.UserEmails)}] from {r.Hostname} (agent {r.AgentVersion}): {answer.Count} user(s)");
            return answer;
        }

        void SetSwitchAppsResults(Organization org, SwitchAppsResults r)
        {
            if (!org.Users.Any(u => Is(u.UserId, r.UserId)))
                throw new HttpError(404, string.Format(RestAPIConstants.SWITCH_APPS_REQUEST_NOT_FOUND_MESSAGE, org.OrgId, r.UserId));
            var result = SwitchAppsResultsWithOrgId.Create(org.OrgId, r);
            result.DuaPowershellBeforeMessage = Truncate(org.OrgId, result.DuaPowershellBeforeMessage);
            result.DuaPowershellAfterMessage = Truncate(org.OrgId, result.DuaPowershellAfterMessage);
            result.DuaOfficeMessage = Truncate(org.OrgId, result.DuaOfficeMessage);
            result.DuaOneDriveMessage = Truncate(org.OrgId, result.DuaOneDriveMessage);
            result.DuaOutlookMessage = Truncate(org.OrgId, result.DuaOutlookMessage);
            result.DuaTeamsMessage = Truncate(org.OrgId, result.DuaTeamsMessage);
            AppendLine(ResultsFile, new SwitchRunRecord { RunDateUtc = DateTime.UtcNow.ToString("o"), Result = result });
            Console.WriteLine($"{DateTime.UtcNow:o}   recorded run of user {r.UserId} from {r.Hostname} in {ResultsFile}");
        }

        static string Truncate(string orgId, string message)
        {
            if (message == null || message.Length <= MaxMessageLength) return message;
            Console.WriteLine($"{DateTime.UtcNow:o}   " + string.Format(RestAPIConstants.MESSAGE_TRUNCATED, orgId, message));
            return message.Substring(0, MaxMessageLength);
        }

        void SetInstallationResults(Organization org, InstallationResults r)
        {
            AppendLine(InstallationsFile, InstallationResultsWithOrgId.Create(org.OrgId, r));
            Console.WriteLine($"{DateTime.UtcNow:o}   recorded installation on {r.Hostname}: {r.InstallationStatus}");
        }

        HasSwitchJobResult HasSwitchJob(Organization org, HasSwitchJobRequest r)
        {
            if (r.UserEmails == null) throw new HttpError(400, "UserEmails is required");
            var polling = org.Polling ?? new HasSwitchJobResult();
            return new HasSwitchJobResult
            {
                JobExists = r.UserEmails.Any(e => org.Users.Any(u => Is(u.SourceEmail, e))),
                RetryIn = polling.RetryIn,
                PollingInterval = polling.PollingInterval,
                HardStopPolling = polling.HardStopPolling,
            };
        }
    }
}
