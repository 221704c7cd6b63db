/*
 * Tests YooKassaClient through GenericHttpClient against a ScriptedPeer, covering request paths
 * and headers, status parsing, retries, and how failures show on the response through IsSuccess,
 * IsResponseMissing, StatusCode, Error and Exception. The config is returned by a delegate, so a
 * test can change BaseUrl or OperationTimeout after the client is built and the next call uses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Clients.General.HttpClient;
using Plugin.Sdk.Extensions;
using Xunit;
using YooKassa.Sdk.Clients;
using YooKassa.Sdk.Enums;
using YooKassa.Sdk.Models;

namespace YooKassa.Sdk.Tests
{
    /// <summary>YooKassaClient through the real HTTP client against a scripted peer.</summary>
    public sealed class YooKassaClientTests : IDisposable
    {
        private readonly ScriptedPeer _peer = new();
        /// <summary>
        /// The 1-second OperationTimeout bounds WaitForStatusAsync; the 10 ms retry delay keeps the
        /// 500 retries fast.
        /// </summary>
        private readonly YooKassaConfig _config = new() { ApiKey = ScriptedPeer.ApiKey, OperationTimeout = 1.Seconds(), NetworkRetryDelay = 10.Milliseconds() };
        private readonly YooKassaClient _client;
        private readonly CreatePaymentRequest _request = new("abc", Guid.NewGuid(), Guid.NewGuid(), 10m);

        public YooKassaClientTests()
        {
            _config.BaseUrl = _peer.Url;
            // The delegate returns the same config object each time, so changes made in a test
            // take effect.
            _client = new YooKassaClient(options => new GenericHttpClient(options, Serilog.Core.Logger.None), () => _config);
        }

        [Fact]
        public async Task Creation_posts_the_request_and_reads_the_status()
        {
            _peer.Answer(202, ScriptedPeer.InProcess);
            var response = await _client.CreatePaymentAsync(_request);
            Assert.True(response.IsSuccess);
            Assert.Equal(ApiPaymentStatus.InProcess, response.Status);
            var (path, body, apiKey) = Assert.Single(_peer.Received);
            // Creation posts to the payments path with the key in the X-API-Key header.
            Assert.Equal("/cpqr/pos/payments/", path);
            Assert.Equal(ScriptedPeer.ApiKey, apiKey);
            Assert.Equal("10.00", (string)body["amount"]);
        }

        [Fact]
        public async Task A_500_is_retried_three_times_at_most()
        {
            // Two 500s then a paid answer: the third attempt succeeds, three requests in all.
            _peer.Answer(500, times: 2).Answer(200, ScriptedPeer.Paid);
            Assert.Equal(ApiPaymentStatus.Paid, (await _client.GetStatusAsync(_request)).Status);
            Assert.Equal(3, _peer.Received.Length);

            // Four 500s meet one attempt plus three retries, so all are spent and 3 + 4 = 7
            // requests arrive; a response that ran out on 500s counts as missing yet keeps its
            // status code.
            _peer.Answer(500, times: 4);
            var failed = await _client.GetStatusAsync(_request);
            Assert.False(failed.IsSuccess);
            Assert.True(failed.IsResponseMissing);
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Equal(7, _peer.Received.Length);
        }

        [Fact]
        public async Task No_answer_is_a_missing_response()
        {
            // Nothing listens at this URL, so the call fails to connect: no status code, an
            // exception, and the response counts as missing.
            _config.BaseUrl = ScriptedPeer.Unreachable();
            var response = await _client.RefundAsync(_request);
            Assert.False(response.IsSuccess);
            Assert.True(response.IsResponseMissing);
            Assert.Null(response.StatusCode);
            Assert.NotNull(response.Exception);
        }

        [Fact]
        public async Task A_4xx_carries_its_error()
        {
            // A 4xx is a real answer: not missing, and its error body is parsed into Error.
            _peer.Answer(409, "{\"code\":\"SESSION_ALREADY_BOUND\",\"message\":\"bound\"}");
            var response = await _client.CreatePaymentAsync(_request);
            Assert.False(response.IsSuccess);
            Assert.False(response.IsResponseMissing);
            Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
            Assert.Equal("SESSION_ALREADY_BOUND", response.Error.Code);
        }

        [Fact]
        public async Task A_body_that_breaks_the_status_rules_fails()
        {
            // Status 2 with a poll interval and a body without status both fail with
            // InvalidDataException; the third answer sends a paid body with 202.
            _peer.Answer(200, "{\"status\":2,\"poll_interval_seconds\":5}").Answer(200, "{\"amount\":\"1.00\"}").Answer(202, ScriptedPeer.Paid);
            foreach (var _ in Enumerable.Range(0, 2))
            {
                var response = await _client.GetStatusAsync(_request);
                Assert.False(response.IsSuccess);
                Assert.IsType<InvalidDataException>(response.Exception);
            }

            // 202 is a success only for creation.
            Assert.False((await _client.GetStatusAsync(_request)).IsSuccess);
        }

        [Fact]
        public async Task Waiting_polls_until_a_final_status()
        {
            // Raised from 1 second so the wait can get past two in-process answers to the paid
            // one.
            _config.OperationTimeout = 5.Seconds();
            _peer.Answer(202, ScriptedPeer.InProcess).Answer(200, ScriptedPeer.InProcess).Answer(200, ScriptedPeer.Paid);
            var response = await _client.WaitForStatusAsync(_request, await _client.CreatePaymentAsync(_request));
            Assert.True(response.IsSuccess);
            Assert.Equal(ApiPaymentStatus.Paid, response.Status);
            // Creation goes to the payments path and each poll to status; the wait stops at the
            // first final status and sends nothing more.
            Assert.Equal(new[] { "/cpqr/pos/payments/", "/cpqr/pos/payments/status/", "/cpqr/pos/payments/status/" },
                _peer.Received.Select(received => received.Path));
        }

        [Fact]
        public async Task Waiting_times_out_after_the_operation_timeout()
        {
            // Five in-process polls outlast the 1-second timeout, so the wait ends with a
            // TimeoutException carried on the response rather than thrown.
            _peer.Answer(202, ScriptedPeer.InProcess).Answer(200, ScriptedPeer.InProcess, times: 5);
            var current = await _client.CreatePaymentAsync(_request);
            var response = await _client.WaitForStatusAsync(_request, current);
            Assert.False(response.IsSuccess);
            Assert.IsType<TimeoutException>(response.Exception);
        }

        public void Dispose() => _peer.Dispose();
    }
}
