/*
 * Sends POST requests to the YooKassa QR payment endpoints and turns every outcome, exceptions
 * included, into a PaymentResponse instead of throwing. Each public call goes through SendAsync.
 * SendAsync builds the request with the API key header, retries missing or HTTP 500 replies, and
 * hands the last reply to ReadResponse, which checks the status code and body. WaitForStatusAsync
 * calls GetStatusAsync repeatedly while replies ask for more polling, inside a time budget.
 * Configuration is fetched from the supplied delegate on every access, so each call sees the
 * current settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Clients.General.HttpClient;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models;
using Clients.General.HttpClient.Models.Configurations;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Polly;
using Polly.Retry;
using YooKassa.Sdk.Models;
using YooKassa.Sdk.Enums;
using YooKassa.Sdk.Helpers;
using YooKassa.Sdk.Interfaces;

namespace YooKassa.Sdk.Clients
{
    public sealed class YooKassaClient : IYooKassaClient
    {
        /// <summary>
        /// Prefix appended to the trimmed base URL; the other endpoints add status/, complete/ or
        /// refund/ after its trailing slash.
        /// </summary>
        private const string Payments = "/cpqr/pos/payments/";
        private readonly IGenericHttpClient.Factory _httpFactory;
        private readonly Func<YooKassaConfig> _getConfig;
        /// <summary>
        /// Invokes the delegate on every read, so one SendAsync reads it several times.
        /// </summary>
        private YooKassaConfig Configuration => _getConfig();

        public YooKassaClient(IGenericHttpClient.Factory factory, Func<YooKassaConfig> getConfig)
        {
            _httpFactory = factory;
            _getConfig = getConfig;
        }

        /// <summary>
        /// Creation succeeds on HTTP 200 or 202; any other code makes ReadResponse return a failure
        /// with the parsed error body.
        /// </summary>
        public Task<PaymentResponse> CreatePaymentAsync(CreatePaymentRequest request, CancellationToken token = default)
            => SendAsync(Payments, request, token, HttpStatusCode.OK, HttpStatusCode.Accepted);

        /// <summary>
        /// The request is copied into a plain BaseRequest, so the body holds only the session token
        /// and terminal id even when a derived request is passed. A null request stays null and
        /// comes back as a failed response carrying ArgumentNullException. Only HTTP 200 is
        /// accepted.
        /// </summary>
        public Task<PaymentResponse> GetStatusAsync(BaseRequest request, CancellationToken token = default)
            => SendAsync(Payments + "status/",
                request == null ? null : new BaseRequest(request.SessionToken, request.TerminalId), token,
                HttpStatusCode.OK);

        /// <summary>
        /// Completion expects HTTP 204, for which ReadResponse skips the body status checks.
        /// </summary>
        public Task<PaymentResponse> CompleteAsync(CompletePaymentRequest request, CancellationToken token = default)
            => SendAsync(Payments + "complete/", request, token, HttpStatusCode.NoContent);

        /// <summary>
        /// Uses the same copy into a plain BaseRequest as GetStatusAsync, and expects HTTP 204.
        /// </summary>
        public Task<PaymentResponse> RefundAsync(BaseRequest request, CancellationToken token = default)
            => SendAsync(Payments + "refund/",
                request == null ? null : new BaseRequest(request.SessionToken, request.TerminalId), token,
                HttpStatusCode.NoContent); 

        /// <summary>
        /// Reports failures on the returned object rather than by throwing: a null current, an
        /// invalid reply, a timeout or caller cancellation. If the failure happens before any
        /// status call, the caller's own current object is the one marked failed.
        /// </summary>
        public async Task<PaymentResponse> WaitForStatusAsync(BaseRequest request, PaymentResponse current,
            CancellationToken token = default)
        {

            var result = current ?? new PaymentResponse();
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                token.ThrowIfCancellationRequested();
                if (current == null) throw new ArgumentNullException(nameof(current));
                // A positive PollingWindow is raised to at least 20 and used as seconds, e.g. 5
                // gives 20 and 60 stays 60. Otherwise a positive OperationTimeout is used,
                // otherwise 90 seconds. The linked source also ends when the caller's token is
                // cancelled.
                var waitTimeout = current.PollingWindow > 0
                    ? Math.Max(20, current.PollingWindow.Value).Seconds()
                    : Configuration.OperationTimeout > TimeSpan.Zero
                        ? Configuration.OperationTimeout
                        : 90.Seconds();
                budget.CancelAfter(waitTimeout);
                // Keeps polling while the last reply succeeded and carries a poll interval, or
                // while it was HTTP 500. An HTTP 500 is retried after NetworkRetryDelay.
                while (result.IsSuccess && result.PollIntervalSeconds.HasValue ||
                       result.StatusCode == HttpStatusCode.InternalServerError)
                {
                    var networkProblem = result.StatusCode == HttpStatusCode.InternalServerError;
                    // A successful reply that carries an interval must be InProcess with an
                    // interval above 0; anything else is reported as invalid data.
                    if (!networkProblem && result is not { Status: ApiPaymentStatus.InProcess }
                        or { PollIntervalSeconds: null or <= 0 })
                        throw new InvalidDataException("Некорректный интервал опроса YooKassa.");
                    await Task.Delay(networkProblem
                        ? Configuration.NetworkRetryDelay
                        : TimeSpan.FromSeconds(result.PollIntervalSeconds.Value), budget.Token).ConfigureAwait(false);
                    // SendAsync turns cancellation into a failed result instead of throwing, so
                    // the next line is what turns an expired budget into an exception that ends
                    // the loop.
                    result = await GetStatusAsync(request, budget.Token).ConfigureAwait(false);
                    budget.Token.ThrowIfCancellationRequested();
                }
            }
            catch (Exception exception)
            {
                result.IsSuccess = false;
                // A cancellation that did not come from the caller's token can only come from the
                // expired budget, so it is reported as a TimeoutException wrapping the original.
                result.Exception = exception is OperationCanceledException &&
                                   !token.IsCancellationRequested
                    ? new TimeoutException("Истекло время ожидания оплаты YooKassa.", exception)
                    : exception;
            }

            return result;
        }

        /// <summary>
        /// Any exception yields a failed response, which still carries the last reply's data when
        /// one arrived.
        /// </summary>
        private async Task<PaymentResponse> SendAsync<T>(string path, T body, CancellationToken token, params HttpStatusCode[] expected)
            where T : BaseRequest
        {
            Response<PaymentResponse> response = null;
            try
            {
                token.ThrowIfCancellationRequested();
                var request = new Request
                {
                    Path = Configuration.BaseUrl.TrimEnd('/') + path,
                    Method = HttpMethod.Post,
                    Headers = new Dictionary<string, object> { ["X-API-Key"] = Configuration.ApiKey },
                    Body = body ?? throw new ArgumentNullException(nameof(body)), ContentType = ContentType.Json
                };
                // Header logging is turned off for this request, whose headers include the API
                // key.
                request.LoggingOptions.WithRequestHeaders = false;

                var client = _httpFactory(new HttpClientOptions
                {
                    BaseUrl = Configuration.BaseUrl,
                    Timeout = Configuration.RequestTimeout
                });

                // Retries up to 3 more times, 4 attempts in all, waiting NetworkRetryDelay between
                // them while the reply is missing or HTTP 500 and the caller has not cancelled.
                // When retries run out, the last reply is kept and read normally, not thrown.
                var retryPolicy = Policy
                    .HandleResult<Response<PaymentResponse>>(result =>
                        (result.IsResponseMissing() || result.StatusCode == HttpStatusCode.InternalServerError) &&
                        !token.IsCancellationRequested)
                    .WaitAndRetryAsync(
                        retryCount: 3,
                        retryAttempt => Configuration.NetworkRetryDelay);

                await retryPolicy.ExecuteAsync(async cancellationToken =>
                { 
                    // response is captured outside the lambda so the catch block can still read
                    // the latest reply if a later step throws.
                    response = await client.ExecuteAsync<PaymentResponse>(request, cancellationToken)
                        .ConfigureAwait(false);
                    return response;
                }, token).ConfigureAwait(false);
                return ReadResponse(response, expected);
            }
            catch (Exception exception)
            {
                var result = response == null ? new PaymentResponse() : ReadResponse(response, expected);
                result.IsSuccess = false;
                result.Exception = exception;

                return result;
            }
        }

        /// <summary>
        /// Copies transport data onto the deserialized body, or onto an empty response, and then
        /// decides success. Status 0 means no reply and is stored as null.
        /// </summary>
        private static PaymentResponse ReadResponse(Response<PaymentResponse> response, HttpStatusCode[] expected)
        {
            var result = response.Body ?? new PaymentResponse();
            result.StatusCode = response.StatusCode == 0 ? null : response.StatusCode;
            result.BodyRaw = response.BodyRaw;
            result.Headers = response.Headers;
            result.ExecuteTime = response.ExecuteTime;
            result.Exception = response.Exception;
            result.IsResponseMissing = response.IsResponseMissing();
            // On failure or an unexpected code, the body is read as an ErrorResponse. A JSON parse
            // error is kept only when no transport exception is already recorded.
            if (!response.IsSuccess || !expected.Contains(response.StatusCode))
            {
                try { result.Error = JsonConvert.DeserializeObject<ErrorResponse>(response.BodyRaw ?? ""); }
                catch (JsonException parse) { if (result.Exception == null) result.Exception = parse; }
                return result;
            }
            // Replies other than 204 must have a status, and a poll interval is valid only with
            // InProcess and a value above 0. For example, Success with interval 5, or InProcess
            // with 0, is rejected.
            if (response.StatusCode != HttpStatusCode.NoContent &&
                (!result.Status.HasValue ||
                 result.PollIntervalSeconds.HasValue &&
                 (result.Status != ApiPaymentStatus.InProcess || result.PollIntervalSeconds <= 0)))
            {
                result.Exception = new InvalidDataException("Некорректный ответ о статусе оплаты YooKassa.");
                return result;
            }
            result.IsSuccess = true;
            return result;
        }
    }
}
