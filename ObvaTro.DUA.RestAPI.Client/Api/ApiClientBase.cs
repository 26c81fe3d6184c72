/*
 * Sends JSON requests to a REST service under a versioned base address and returns typed results,
 * or throws ApiException on failure. Each InvokeAsync builds one request through
 * CreateRequestAsync, which serializes the body and applies headers in a fixed order. Every
 * attempt then sends a fresh clone of that request under a Polly retry policy whose delay grows
 * linearly. The HttpClient comes from the injected factory when there is one, otherwise from one
 * static client shared by all instances.
 */
using Microsoft.Extensions.Logging;
using Polly;
using ObvaTro.DUA.Common.Api;
using ObvaTro.DUA.RestAPI.Client.Authorization;
using ObvaTro.DUA.RestAPI.Client.Exceptions;
using ObvaTro.DUA.RestAPI.Client.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace ObvaTro.DUA.RestAPI.Client.Api
{
    public abstract class ApiClientBase
    {
        /// <summary>
        /// When null, no Authorization header is added. When set, a token is fetched once per
        /// InvokeAsync call, before any retry, and every clone reuses that token.
        /// </summary>
        public AadAuth AadAuthorization { get; protected set; }

        /// <summary>
        /// Always ends in "api/v2.0/". The trailing slash makes new Uri(_baseUri, resourcePath)
        /// append the path instead of replacing the last segment.
        /// </summary>
        protected Uri _baseUri;

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;
        private const int RETRY_COUNT = 5;
        private Dictionary<string, string> _additionalHeaders;
        /// <summary>
        /// Every instance built without a factory uses this client, so it lives for the whole
        /// process.
        /// </summary>
        private static readonly HttpClient _sharedHttpClient = new HttpClient();
        private string _apiName;

        protected ApiClientBase(IHttpClientFactory httpClientFactory, string baseUrl, string apiName, Dictionary<string, string> additionalHeaders = null, ILogger logger = null)
        {
            _apiName = apiName ?? throw new System.NullReferenceException(nameof(apiName));
            _httpClientFactory = httpClientFactory;
            _baseUri = new Uri(baseUrl.EndsWith("/") ? baseUrl + "api/v2.0/" : baseUrl + "/api/v2.0/");
            _additionalHeaders = additionalHeaders;
            _logger = logger;
        }

        /// <summary>
        /// Keep resourcePath relative and without a leading slash to stay under the versioned base;
        /// an absolute URI replaces the base entirely. When TResponse is string the raw body is
        /// returned, otherwise the body is deserialized from JSON.
        /// </summary>
        protected async Task<TResponse> InvokeAsync<TRequest, TResponse>(string httpMethod, string resourcePath, TRequest body = null, Dictionary<string, string> additionalHeaders = null)
            where TRequest : class
            where TResponse : class
        {
            var uri = new Uri(_baseUri, resourcePath);

            using (var request = await CreateRequestAsync<TRequest>(new HttpMethod(httpMethod), uri, body, additionalHeaders))
            {
                var client = GetHttpClient();

                // Retry n waits n × 500 ms (500, 1000, 1500, 2000 and 2500 ms), so a request
                // failing on all six attempts has waited 7.5 s.
                System.Func<int, TimeSpan> increasingBackoffDelay = IncreasingBackoffDelay(TimeSpan.FromMilliseconds(500));

                // A non-success status, IOException or HttpRequestException triggers a retry, and
                // each failed response is disposed before the wait. A request message can be sent
                // only once, so each attempt sends a new clone. After the last retry a failing
                // response is returned and handled below, while an exception propagates.
                using (var response = await Policy
                    .HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                    .Or<IOException>()
                    .Or<HttpRequestException>()
                    .WaitAndRetryAsync(RETRY_COUNT, increasingBackoffDelay, (failed, delay) => failed.Result?.Dispose())
                    .ExecuteAsync(async () => await client.SendAsync(await request.Clone())))
                {
                    // The error body becomes the exception message, so the server's reply travels
                    // with the status code.
                    if (!response.IsSuccessStatusCode)
                    {
                        var strErrorContent = default(string);

                        if (response.Content != null)
                        {
                            strErrorContent = await response.Content.ReadAsStringAsync();
                        }
                        throw new ApiException(response.StatusCode, strErrorContent);
                    }

                    if (typeof(TResponse) == typeof(string))
                    {
                        return await response.Content.ReadAsStringAsync() as TResponse;
                    }
                    return (await response.Content.ReadAsStringAsync()).FromJson<TResponse>();
                }
            }
        }

        /// <summary>
        /// Follows the same send-and-retry path, but never reads a success body; only failures
        /// surface, as ApiException.
        /// </summary>
        protected async Task InvokeAsync<TRequest>(string httpMethod, string resourcePath, TRequest body = null, Dictionary<string, string> additionalHeaders = null)
            where TRequest : class
        {
            using (var request = await CreateRequestAsync<TRequest>(new HttpMethod(httpMethod), new Uri(_baseUri, resourcePath), body, additionalHeaders))
            {
                var client = GetHttpClient();

                System.Func<int, TimeSpan> increasingBackoffDelay = IncreasingBackoffDelay(TimeSpan.FromMilliseconds(500));
                using (var response = await Policy
                    .HandleResult<HttpResponseMessage>(message => !message.IsSuccessStatusCode)
                    .Or<IOException>()
                    .Or<HttpRequestException>()
                    .WaitAndRetryAsync(RETRY_COUNT, increasingBackoffDelay, (failed, delay) => failed.Result?.Dispose())
                    .ExecuteAsync(async () => await client.SendAsync(await request.Clone())))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var strErrorContent = default(string);
                        if (response.Content != null)
                        {
                            strErrorContent = await response.Content.ReadAsStringAsync();
                        }
                        throw new ApiException(response.StatusCode, strErrorContent);
                    }
                }
            }
        }

        /// <summary>
        /// Produces the Polly sleep function: the attempt number times the increment, computed in
        /// ticks.
        /// </summary>
        private static System.Func<int, TimeSpan> IncreasingBackoffDelay(TimeSpan retryIncrement) =>
            (retryAttempt) => TimeSpan.FromTicks(retryAttempt * retryIncrement.Ticks);

        /// <summary>
        /// Headers are applied in this order: no-cache, Accept JSON, Authorization, instance
        /// headers, then per-call headers. A later header with the same name removes the earlier
        /// one, so per-call values beat instance values and either can replace Authorization.
        /// </summary>
        private async Task AddRequestHeadersAsync(HttpRequestMessage request, Dictionary<string, string> additionalHeaders = null)
        {
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (AadAuthorization != null)
            {
                request.Headers.Add("Authorization", await AadAuthorization.GetAuthorizationHeader());
            }
            if (_additionalHeaders != null)
            {
                foreach (var kvp in _additionalHeaders)
                {
                    if (request.Headers.Contains(kvp.Key))
                        request.Headers.Remove(kvp.Key);
                    request.Headers.Add(kvp.Key, kvp.Value);
                }
            }
            if (additionalHeaders != null)
            {
                foreach (var kvp in additionalHeaders)
                {
                    if (request.Headers.Contains(kvp.Key))
                        request.Headers.Remove(kvp.Key);
                    request.Headers.Add(kvp.Key, kvp.Value);
                }
            }

        }

        /// <summary>
        /// A null body leaves the request without content. If serialization or header setup throws,
        /// the partly built request is disposed before rethrowing; otherwise the caller owns and
        /// disposes it.
        /// </summary>
        private async Task<HttpRequestMessage> CreateRequestAsync<T>(HttpMethod method, Uri url, T content = null, Dictionary<string, string> additionalHeaders = null)
            where T : class
        {
            var request = new HttpRequestMessage(method, url);

            try
            {
                var strContent = string.Empty;
                if (content != null)
                {
                    strContent = content.ToJson();
                    request.Content = new StringContent(strContent, System.Text.Encoding.UTF8, "application/json");
                }

                await AddRequestHeadersAsync(request, additionalHeaders);
            }
            catch
            {
                request?.Dispose();
                throw;
            }

            return request;
        }

        /// <summary>
        /// Named clients are created by _apiName, so the factory's configuration for that name
        /// applies.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            return _httpClientFactory == null ? _sharedHttpClient : _httpClientFactory.CreateClient(_apiName);
        }
    }
}
