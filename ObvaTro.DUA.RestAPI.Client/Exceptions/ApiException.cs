/*
 * Carries the HTTP status of a failed call. StatusCode is private, so callers see it only through
 * ToString, as "Status: message".
 */
using System;
using System.Net;

namespace ObvaTro.DUA.RestAPI.Client.Exceptions
{
    public class ApiException : Exception
    {
        private HttpStatusCode StatusCode { get; set; }

        public ApiException(HttpStatusCode statusCode, string message, Exception innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public override string ToString()
        {
            return $"{StatusCode}: {Message}";
        }
    }
}
