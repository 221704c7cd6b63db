// Stand-in for the Clients.General.HttpClient library: a JSON client over System.Net.Http that never throws.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using Newtonsoft.Json;
using Serilog;

namespace Clients.General.HttpClient.Models.Configurations
{
    public sealed class HttpClientOptions
    {
        public string BaseUrl { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);
    }
}

namespace Clients.General.HttpClient.Models
{
    public enum ContentType { Json }

    public sealed class LoggingOptions
    {
        public bool WithRequestHeaders { get; set; } = true;
    }

    public sealed class Request
    {
        /// <summary>Relative to HttpClientOptions.BaseUrl, or absolute.</summary>
        public string Path { get; set; }
        public HttpMethod Method { get; set; } = HttpMethod.Get;
        public Dictionary<string, object> Headers { get; set; } = new();
        public object Body { get; set; }
        public ContentType ContentType { get; set; }
        public LoggingOptions LoggingOptions { get; } = new();
    }

    public sealed class Response<T> where T : class
    {
        /// <summary>0 when no HTTP answer came; Exception then says why.</summary>
        public HttpStatusCode StatusCode { get; set; }
        public bool IsSuccess { get; set; }
        /// <summary>The 2xx body as T; null when it does not deserialize.</summary>
        public T Body { get; set; }
        public string BodyRaw { get; set; }
        public IDictionary<string, object> Headers { get; set; }
        public TimeSpan ExecuteTime { get; set; }
        public Exception Exception { get; set; }
    }
}

namespace Clients.General.HttpClient.Interfaces
{
    public interface IGenericHttpClient
    {
        delegate IGenericHttpClient Factory(HttpClientOptions options);

        /// <summary>Never throws: a transport failure, timeout or cancellation comes back as StatusCode 0.</summary>
        Task<Response<T>> ExecuteAsync<T>(Request request, CancellationToken token = default) where T : class;
    }
}

namespace Clients.General.HttpClient
{
    public sealed class GenericHttpClient : IGenericHttpClient
    {
        private static readonly System.Net.Http.HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly HttpClientOptions _options;
        private readonly ILogger _logger;

        public GenericHttpClient(HttpClientOptions options, ILogger logger)
        {
            _options = options;
            _logger = logger;
        }

        public async Task<Response<T>> ExecuteAsync<T>(Request request, CancellationToken token = default) where T : class
        {
            var response = new Response<T>();
            var watch = Stopwatch.StartNew();
            var uri = new Uri(new Uri(_options.BaseUrl), request.Path);
            if (request.LoggingOptions.WithRequestHeaders)
                _logger.Information("HTTP {Method} {Uri} headers {@Headers}", request.Method, uri, request.Headers);
            else
                _logger.Information("HTTP {Method} {Uri}", request.Method, uri);
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(_options.Timeout);
                using var message = new HttpRequestMessage(request.Method, uri);
                foreach (var header in request.Headers) message.Headers.TryAddWithoutValidation(header.Key, header.Value?.ToString());
                if (request.Body != null)
                    message.Content = new StringContent(JsonConvert.SerializeObject(request.Body), Encoding.UTF8, "application/json");
                using var answer = await Http.SendAsync(message, timeout.Token).ConfigureAwait(false);
                response.BodyRaw = await answer.Content.ReadAsStringAsync().ConfigureAwait(false);
                response.StatusCode = answer.StatusCode;
                response.IsSuccess = answer.IsSuccessStatusCode;
                response.Headers = answer.Headers.Concat(answer.Content.Headers).ToDictionary(h => h.Key, h => (object)string.Join(",", h.Value));
                if (response.IsSuccess)
                {
                    try { response.Body = JsonConvert.DeserializeObject<T>(response.BodyRaw); }
                    catch (JsonException) { }
                }
            }
            catch (Exception exception)
            {
                response.StatusCode = 0;
                response.IsSuccess = false;
                response.Exception = exception;
            }

            response.ExecuteTime = watch.Elapsed;
            _logger.Information("HTTP {Method} {Uri} answered {StatusCode} in {Elapsed}", request.Method, uri, (int)response.StatusCode, response.ExecuteTime);
            return response;
        }
    }
}
