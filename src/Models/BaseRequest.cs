/*
 * Request bodies for the payment endpoints, serialized with snake_case JSON names. They validate
 * their inputs in the constructor, so a request with a blank token or empty id cannot be built.
 */
using System;
using Newtonsoft.Json;

namespace YooKassa.Sdk.Models
{
    public class BaseRequest
    {
        public BaseRequest(string sessionToken, Guid terminalId)
        {
            SessionToken = Required(sessionToken, nameof(sessionToken));
            TerminalId = Required(terminalId, nameof(terminalId));
        }

        [JsonProperty("session_token")] public string SessionToken { get; }
        [JsonProperty("terminal_id")] public Guid TerminalId { get; }
        /// <summary>
        /// Rejects null, empty or whitespace-only strings with an ArgumentException naming the
        /// parameter.
        /// </summary>
        protected static string Required(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A non-empty identifier is required.", name);

            return value;
        }

        /// <summary>
        /// Rejects Guid.Empty the same way.
        /// </summary>
        protected static Guid Required(Guid value, string name)
        {
            if (value == Guid.Empty) throw new ArgumentException("A non-empty identifier is required.", name);

            return value;
        }
    }

    public class CreatePaymentRequest : BaseRequest
    {
        public CreatePaymentRequest(string sessionToken, Guid terminalId, Guid posOrderId, decimal amount)
            : base(sessionToken, terminalId)
        {
            PosOrderId = Required(posOrderId, nameof(posOrderId));
            // Amount must be positive with at most two decimal places, and is sent as an
            // invariant-culture string. For example, 12.5 becomes "12.50", while 12.345 or 0
            // throws ArgumentOutOfRangeException.
            if (amount <= 0 || decimal.Round(amount, 2) != amount) throw new ArgumentOutOfRangeException(nameof(amount));
            Amount = amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        [JsonProperty("pos_order_id")] public Guid PosOrderId { get; }
        [JsonProperty("amount")] public string Amount { get; }
    }
}
