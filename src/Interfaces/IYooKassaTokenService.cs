/*
 * Declares per-order token calls. Adding and removing a token go through an operation service,
 * GetToken reads the token, and TokenKey gives its key.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace YooKassa.Sdk.Interfaces
{
    public interface IYooKassaTokenService
    {
        void AddToken(IOrder order, string token, IOperationService operationService);
        void RemoveToken(IOrder order, IOperationService operationService);
        string GetToken(IOrder order);
        string TokenKey(IOrder order);
    }
}
