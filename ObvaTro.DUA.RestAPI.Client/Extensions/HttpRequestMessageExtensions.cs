/*
 * Copies a request so the same logical request can be sent again, because a sent message cannot be
 * reused. Content is buffered into a new stream on every call. Version, properties and headers are
 * copied as well.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObvaTro.DUA.RestAPI.Client.Extensions
{
    public static class HttpRequestMessageExtensions
    {
        public static async Task<HttpRequestMessage> Clone(this HttpRequestMessage req)
        {
            var clone = new HttpRequestMessage(req.Method, req.RequestUri);

            // Copy the request's content (via a MemoryStream) into the cloned object
            if (req.Content != null)
            {
                // Reads the original content again on every clone. This works across retries
                // because the StringContent built by ApiClientBase can be read repeatedly.
                var ms = new MemoryStream();
                await req.Content.CopyToAsync(ms).ConfigureAwait(false);
                ms.Position = 0;
                clone.Content = new StreamContent(ms);

                // Copy the content headers
                if (req.Content.Headers != null)
                    foreach (var h in req.Content.Headers)
                        clone.Content.Headers.Add(h.Key, h.Value);
            }

            clone.Version = req.Version;
            foreach (KeyValuePair<string, object> prop in req.Properties)
            {
                clone.Properties.Add(prop);
            }

            foreach (KeyValuePair<string, IEnumerable<string>> header in req.Headers)
            {
                // TryAddWithoutValidation copies values exactly as stored, so headers already
                // accepted on the original are not rejected here.
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return clone;
        }
    }
}
