/*
 * Declares the payment operations on an iikoFront order: finding the payment type, adding a
 * payment through an operation service, paying a sum, and cancelling, refunding, confirming or
 * checking an order's payment.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace YooKassa.Sdk.Interfaces
{
    public interface IYooKassaPaymentService
    {
        IPaymentType GetYooKassaPaymentType();
        void AddPayment(IOrder order, IOperationService operationService);
        void PayAction(IOrder order, decimal sum);
        void CancelPayment(IOrder order);
        void RefundPayment(IOrder order);
        void ConfirmPayment(IOrder order);
        bool IsConfirmed(IOrder order);
    }
}
