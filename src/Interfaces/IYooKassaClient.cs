/*
 * Declares the payment client's asynchronous calls. CreatePaymentAsync takes a
 * CreatePaymentRequest, and the others take a BaseRequest or a CompletePaymentRequest. Each
 * returns a PaymentResponse and accepts an optional cancellation token, and WaitForStatusAsync
 * also takes the PaymentResponse the caller already holds.
 */
using System.Threading;
using System.Threading.Tasks;
using YooKassa.Sdk.Models;

namespace YooKassa.Sdk.Interfaces
{
    public interface IYooKassaClient
    {
        Task<PaymentResponse> CreatePaymentAsync(CreatePaymentRequest request, CancellationToken token = default);
        Task<PaymentResponse> GetStatusAsync(BaseRequest request, CancellationToken token = default);
        Task<PaymentResponse> CompleteAsync(CompletePaymentRequest request, CancellationToken token = default);
        Task<PaymentResponse> RefundAsync(BaseRequest request, CancellationToken token = default);
        Task<PaymentResponse> WaitForStatusAsync(BaseRequest request, PaymentResponse current, CancellationToken token = default);
    }
}
