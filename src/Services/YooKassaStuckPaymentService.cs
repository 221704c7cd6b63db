/*
 * Background worker that keeps a persistent queue of payment sessions whose outcome was never
 * confirmed, and asks the payment service to cancel each one every 30 seconds. The queue is a JSON
 * list in local cache under one key. SaveStuckedPayment and Elapsed both read, modify and write it
 * under one lock. Entries are matched by terminal and session token. Elapsed calls the service
 * outside the lock on a snapshot, so entries saved during a run wait for the next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Awesome.Worker.Base;
using Newtonsoft.Json;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using YooKassa.Sdk.Enums;
using YooKassa.Sdk.Interfaces;
using YooKassa.Sdk.Models;
using ILogger = Serilog.ILogger;

namespace YooKassa.Sdk.Services;

/// <summary>Сервис отмены платежей, которые не удалось подтвердить.</summary>
[Precreation]
public sealed class YooKassaStuckPaymentService : BaseWorker, IYooKassaStuckPaymentService
{
    private const string CacheKey = "stucked-payments";

    /// <summary>
    /// Guards each read-modify-write of the JSON list, so a concurrent save and removal cannot
    /// overwrite each other.
    /// </summary>
    private readonly object _cacheLock = new();
    private readonly IYooKassaClient _client;
    private readonly ILocalCacheService _localCache;
    private readonly IOperationService _operationService;

    /// <summary>
    /// Start in the constructor means queued sessions are retried every 30 seconds as soon as the service is created.
    /// </summary>
    public YooKassaStuckPaymentService(
        ILogger logger,
        IYooKassaClient client,
        ILocalCacheService localCache,
        IOperationService operationService)
        : base(nameof(YooKassaStuckPaymentService), 30.Seconds(), logger)
    {
        _client = client;
        _localCache = localCache;
        _operationService = operationService;
        Start();
    }

    public void SaveStuckedPayment(StuckedPayment stuckedPayment)
    {
        lock (_cacheLock)
        {
            var payments = GetPayments();
            // A session already queued is ignored without logging.
            if (payments.Any(payment => IsSameSession(payment, stuckedPayment)))
            {
                return;
            }

            payments.Add(stuckedPayment);
            _localCache.Insert(CacheKey, JsonConvert.SerializeObject(payments));
        }

        Logger.Information("Платёж заказа {OrderId} по сессии {SessionToken} добавлен в очередь отмены.", stuckedPayment.OrderId, stuckedPayment.SessionToken);
    }

    public override void Elapsed()
    {
        List<StuckedPayment> payments;
        lock (_cacheLock)
        {
            payments = GetPayments().ToList();
        }

        foreach (var payment in payments)
        {
            try
            {
                // Entries with an empty terminal id fall back to the current host terminal group.
                var terminalId = payment.TerminalId == Guid.Empty
                    ? _operationService.GetHostTerminalsGroup().Id
                    : payment.TerminalId;
                var request = new CompletePaymentRequest(payment.SessionToken, terminalId, ApiPaymentStatus.ExternalCancelled);
                var response = _client.CompleteAsync(request).GetAwaiter().GetResult();
                // With no response, the entry stays queued and is retried on the next tick.
                if (response.IsResponseMissing)
                {
                    Logger.Warning("Отмена заказа {OrderId} по токену {Token} не подтверждена. Ошибка соединения с сервером.", payment.OrderId, payment.SessionToken);
                    continue;
                }

                // Any answer, accepted or rejected, removes the entry below, so a rejected
                // cancellation is not retried.
                if (response.IsSuccess)
                {
                    Logger.Information("Оплата заказа {OrderId} по сессии {SessionToken} успешно отменена.", payment.OrderId, payment.SessionToken);
                }
                else
                {
                    Logger.Warning("Отмена заказа {OrderId} не подтверждена. HTTP {StatusCode}, код {ErrorCode}.", payment.OrderId, response.StatusCode, response.Error?.Code);
                }

                lock (_cacheLock)
                {
                    // Re-reads the stored list instead of using the snapshot, so sessions saved
                    // since the snapshot are kept.
                    var currentPayments = GetPayments();
                    var deletedCount = currentPayments.RemoveAll(item => IsSameSession(item, payment));
                    if (deletedCount > 0)
                    {
                        Logger.Information("Оплата заказа {OrderId} по сессии {SessionToken} успешно удалена из памяти.", payment.OrderId, payment.SessionToken);
                        _localCache.Insert(CacheKey, JsonConvert.SerializeObject(currentPayments));
                    }
                }
            }
            catch (Exception e)
            {
                // The failing entry stays queued and the loop moves on to the next one.
                Logger.Error(e, "Не удалось обработать отмену платежа заказа {OrderId}.", payment.OrderId);
            }
        }
    }

    /// <summary>
    /// A missing key gives an empty list. Any read or parse failure also gives an empty list, so
    /// the next save overwrites the unreadable data.
    /// </summary>
    private List<StuckedPayment> GetPayments()
    {
        try
        {
            var json = _localCache.Get<string>(CacheKey);
            return json == null ? new List<StuckedPayment>() : JsonConvert.DeserializeObject<List<StuckedPayment>>(json) ?? new List<StuckedPayment>();
        }
        catch (NullReferenceException)
        {
            return new List<StuckedPayment>();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Непредвиденная ошибка при получении списка застрявших платежей");
            return new List<StuckedPayment>();
        }
    }

    /// <summary>
    /// OrderId is not compared. The same session from two orders counts as one entry.
    /// </summary>
    private static bool IsSameSession(StuckedPayment first, StuckedPayment second)
    {
        return first.TerminalId == second.TerminalId &&
               first.SessionToken == second.SessionToken;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }
}
