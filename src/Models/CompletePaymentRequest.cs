/*
 * A completion body carrying a final payment status. Its constructor accepts only Success, Failure
 * or Cancelled and throws ArgumentOutOfRangeException for any other value.
 */
using System;
using YooKassa.Sdk.Enums;

namespace YooKassa.Sdk.Models
{
    using Newtonsoft.Json;

    public class CompletePaymentRequest : BaseRequest
    {
        public CompletePaymentRequest(string sessionToken, Guid terminalId, ApiPaymentStatus status)
            : base(sessionToken, terminalId)
        {
            if (status != ApiPaymentStatus.Success && status != ApiPaymentStatus.Failure && status != ApiPaymentStatus.Cancelled) throw new ArgumentOutOfRangeException(nameof(status));
            Status = status;
        }
        [JsonProperty("status")] public ApiPaymentStatus Status { get; }
    }
}
