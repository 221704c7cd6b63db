/*
 * Checks the argument rules request models enforce in their constructors and how Json.NET
 * serializes them: a blank session token or empty terminal or order id is rejected, amounts must
 * be positive with at most two decimals, and completion accepts only final statuses.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;
using YooKassa.Sdk.Enums;
using YooKassa.Sdk.Models;

namespace YooKassa.Sdk.Tests
{
    public class RequestModelTests
    {
        private static readonly Guid Terminal = Guid.NewGuid();

        [Fact]
        public void Identifiers_are_required()
        {
            // A whitespace-only token counts as missing.
            Assert.Throws<ArgumentException>(() => new BaseRequest(" ", Terminal));
            Assert.Throws<ArgumentException>(() => new BaseRequest("abc", Guid.Empty));
            Assert.Throws<ArgumentException>(() => new CreatePaymentRequest("abc", Terminal, Guid.Empty, 1m));
        }

        [Fact]
        public void Amount_is_positive_with_two_decimals_and_sent_with_a_dot()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => new CreatePaymentRequest("abc", Terminal, Guid.NewGuid(), 0m));
            // 12.505 has three decimals, so it is rejected rather than rounded.
            Assert.Throws<ArgumentOutOfRangeException>(() => new CreatePaymentRequest("abc", Terminal, Guid.NewGuid(), 12.505m));
            var request = JObject.FromObject(new CreatePaymentRequest("abc", Terminal, Guid.NewGuid(), 1234.5m));
            // 1234.5 is written with two decimals and a dot, as the string 1234.50.
            Assert.Equal("1234.50", (string)request["amount"]);
            Assert.Equal("abc", (string)request["session_token"]);
        }

        [Fact]
        public void Completion_takes_only_final_statuses_and_sends_their_numbers()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => new CompletePaymentRequest("abc", Terminal, ApiPaymentStatus.InProcess));
            Assert.Throws<ArgumentOutOfRangeException>(() => new CompletePaymentRequest("abc", Terminal, ApiPaymentStatus.Paid));
            var finished = JObject.FromObject(new CompletePaymentRequest("abc", Terminal, ApiPaymentStatus.ExternalFinished));
            var cancelled = JObject.FromObject(new CompletePaymentRequest("abc", Terminal, ApiPaymentStatus.ExternalCancelled));
            // ExternalFinished and ExternalCancelled are sent as the Success and Cancelled
            // numbers.
            Assert.Equal((int)ApiPaymentStatus.Success, (int)finished["status"]);
            Assert.Equal((int)ApiPaymentStatus.Cancelled, (int)cancelled["status"]);
        }
    }
}
