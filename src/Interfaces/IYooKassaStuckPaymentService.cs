/*
 * Declares one call that saves a StuckedPayment.
 */
using YooKassa.Sdk.Models;

namespace YooKassa.Sdk.Interfaces
{
    public interface IYooKassaStuckPaymentService
    {
        void SaveStuckedPayment(StuckedPayment stuckedPayment);
    }
}
