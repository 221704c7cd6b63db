/*
 * Classifies HTTP results that carry no usable reply, and defines an exception that records a
 * YooKassa path, status code and parsed error body.
 */
using System;
using System.Net;
using System.Net.Http;
using Clients.General.HttpClient.Models;
using YooKassa.Sdk.Models;

namespace YooKassa.Sdk.Clients
{
    public static class HttpClientExtensions
    {
        /// <summary>
        /// True for HTTP 500. Also true for status 0 (no reply) when the stored exception is a
        /// transport, cancellation or timeout kind. Status 0 with any other exception gives false.
        /// </summary>
        public static bool IsResponseMissing<T>(this Response<T> response) where T : class
            => response.StatusCode == HttpStatusCode.InternalServerError
                || (response.StatusCode == 0 && response.Exception is HttpRequestException or OperationCanceledException or WebException or TimeoutException);
    }

    public sealed class YooKassaApiException : Exception
    {
        /// <summary>
        /// The message embeds the path and the numeric code, e.g. 404 reads "HTTP 404".
        /// </summary>
        internal YooKassaApiException(string path, HttpStatusCode statusCode, ErrorResponse error)
            : base($"Unexpected YooKassa response for {path} (HTTP {(int)statusCode}).")
        {
            StatusCode = statusCode;
            Error = error;
        }

        public HttpStatusCode StatusCode { get; }
        public ErrorResponse Error { get; }
    }
}
