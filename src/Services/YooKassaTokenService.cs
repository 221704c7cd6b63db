/*
 * Stores the payment session token as non-public order external data, kept in memory and storage.
 * The key is built from the order's first customer id. Removal writes an empty string instead of
 * deleting the entry. Callers use IsNullOrEmpty, so an empty value counts as no token.
 */
using System.Linq;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using YooKassa.Sdk.Interfaces;

namespace YooKassa.Sdk.Services;

/// <summary>Сервис обработки токена для платежей YooKassa.</summary>
public sealed class YooKassaTokenService : IYooKassaTokenService
{
    private readonly IExternalDataService _externalDataService;
    private readonly IOperationService _operationService;
    private readonly ILogger _logger;

    public YooKassaTokenService(
        IExternalDataService externalDataService,
        IOperationService operationService,
        ILogger logger)
    {
        _externalDataService = externalDataService;
        _operationService = operationService;
        _logger = logger;
    }

    private ExternalDataCacheOptions ExternalDataCacheOptions(IOperationService operationService)
    {
        return new()
        {
            OperationService = operationService,
            CacheType = CacheType.MemoryAndStorage,
            IsPublic = false,
        };
    }

    public void AddToken(IOrder order, string token, IOperationService operationService)
    {
        _logger.Information("Токен оплаты {Token} сохранён в заказе по ключу {Key}", token, TokenKey(order));
        // A null operationService falls back to the injected one.
        _externalDataService.SetOrderExternalData(TokenKey(order), token, order, ExternalDataCacheOptions(operationService ?? _operationService));
    }

    public void RemoveToken(IOrder order, IOperationService operationService)
    {
        _logger.Information("Токен оплаты будет удалён в заказе по ключу {Key}", TokenKey(order));
        _externalDataService.SetOrderExternalData(TokenKey(order), string.Empty, order, ExternalDataCacheOptions(operationService ?? _operationService));
    }

    public string GetToken(IOrder order)
    {
        return _externalDataService.TryGetOrderExternalData(TokenKey(order), order);
    }

    public string TokenKey(IOrder order)
    {
        // The key uses only the first customer id, so orders sharing that first customer resolve
        // to the same token.
        return $"yookassa-token:{order.CustomerIds.FirstOrDefault()}";
    }
}
