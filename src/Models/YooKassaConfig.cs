/*
 * Settings read by YooKassaClient: a per-request timeout, an overall polling budget used when no
 * polling window is given, and the delay between network retries.
 */
using System;

namespace YooKassa.Sdk.Models
{
    public sealed class YooKassaConfig
    {
        public string BaseUrl { get; set; } = "https://payments.example";
        public string ApiKey { get; set; } = "YOUR_API_KEY";
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(3);
        public TimeSpan OperationTimeout { get; set; } = TimeSpan.FromSeconds(90);
        public TimeSpan NetworkRetryDelay { get; set; } = TimeSpan.FromSeconds(1);
    }
}
