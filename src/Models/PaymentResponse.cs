/*
 * Models the payment endpoint reply: fields mapped from the JSON body, plus JSON-ignored transport
 * fields set through internal setters by YooKassaClient, and the error body shape.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using YooKassa.Sdk.Enums;

namespace YooKassa.Sdk.Models
{
    public sealed class PaymentResponse
    {
        /// <summary>
        /// Set to true only after the client saw an expected status code and a consistent body.
        /// </summary>
        [JsonIgnore] public bool IsSuccess { get; internal set; }
        [JsonIgnore] public HttpStatusCode? StatusCode { get; internal set; }
        [JsonIgnore] public ErrorResponse Error { get; internal set; }
        [JsonIgnore] public Exception Exception { get; internal set; }
        [JsonIgnore] public string BodyRaw { get; internal set; }
        [JsonIgnore] public IDictionary<string, object> Headers { get; internal set; }
        [JsonIgnore] public TimeSpan? ExecuteTime { get; internal set; }
        [JsonIgnore] public bool IsResponseMissing { get; internal set; }
        [JsonProperty("status", Required = Required.Always)]
        public ApiPaymentStatus? Status { get; set; }
        /// <summary>
        /// A present interval means polling should continue; the client accepts it only with status
        /// InProcess and a value above 0.
        /// </summary>
        [JsonProperty("poll_interval_seconds", Required = Required.AllowNull)]
        public int? PollIntervalSeconds { get; set; }
        [JsonProperty("polling_window")]
        public int? PollingWindow { get; set; }
        [JsonProperty("amount")]
        public string Amount { get; set; }
        [JsonProperty("reason")]
        public string Reason { get; set; }
    }

    public sealed class ErrorResponse
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }
}
