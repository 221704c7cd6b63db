/*
 * Runs an external QR-session payment for a front-office order and records its outcome. AddPayment
 * first deletes any existing payment item of the configured payment type. After a confirmation
 * dialog it adds a new item for the unpaid remainder. PayAction charges the order through the
 * payment client, asking for a scanned session token if the order has none. CancelPayment,
 * RefundPayment and ConfirmPayment send follow-up requests for the stored token, and
 * ConfirmPayment sets the flag that IsConfirmed reads. Failures end in PayActionFailed, which
 * throws PaymentActionFailedException and, unless told otherwise, clears the token. A charge with
 * no definite answer is also queued with the stuck-payment service.
 */
using System;
using System.Linq;
using LazyCache;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using YooKassa.Sdk.Enums;
using YooKassa.Sdk.Helpers;
using YooKassa.Sdk.Interfaces;
using YooKassa.Sdk.Models;
using YooKassa.Sdk.Processors;

namespace YooKassa.Sdk.Services;

/// <summary>Сервис для платежей через YooKassa.</summary>
public sealed class YooKassaPaymentService : IYooKassaPaymentService
{
    /// <summary>
    /// Order external-data key for the confirmation flag. AsConfirmed writes true.ToString() under
    /// it, and IsConfirmed parses it back.
    /// </summary>
    private const string ConfirmedKey = "TPayComfirmed?";

    private readonly TransformerProcessor _transformerProcessor;

    private readonly IExternalDataService _externalDataService;
    private readonly IOperationService _operationService;
    private readonly IYooKassaClient _paymentClient;
    private readonly IYooKassaTokenService _tokenService;
    private readonly IYooKassaStuckPaymentService _stuckPaymentService;
    private readonly IYooKassaViewService _viewService;
    private readonly Resto.Front.Api.Data.Security.ICredentials _credentials;
    private readonly IAppCache _appCache;
    private readonly ILogger _logger;

    public YooKassaPaymentService(
        IExternalDataService externalDataService,
        IOperationService operationService,
        IYooKassaStuckPaymentService stuckPaymentService,
        IYooKassaClient paymentClient,
        IYooKassaViewService viewService,
        IYooKassaTokenService tokenService,
        TransformerProcessor transformerProcessor,
        Resto.Front.Api.Data.Security.ICredentials credentials,
        IAppCache appCache,
        ILogger logger)
    {
        _stuckPaymentService = stuckPaymentService;
        _externalDataService = externalDataService;
        _operationService = operationService;
        _paymentClient = paymentClient;
        _tokenService = tokenService;
        _transformerProcessor = transformerProcessor;
        _viewService = viewService;
        _credentials = credentials;

        _appCache = appCache;
        _logger = logger;
    }

    public IPaymentType GetYooKassaPaymentType()
    {
        // The lookup is cached under the method name. When no type matches, the entry expires
        // after 1 ms, so the next call searches again. A found type is kept for four hours. The
        // delegate can return null, and GetPaidSum checks for that.
        return _appCache.GetOrAdd(nameof(GetYooKassaPaymentType), entry =>
        {
            // Takes the first payment type whose payment-system key equals the processor key.
            // Later matches are ignored.
            var paymentType = _operationService.GetPaymentTypes().FirstOrDefault(item => _operationService.GetPaymentSystemKey(item) == YooKassaPaymentProcessor.Key);
            if (paymentType == null)
            {
                entry.AbsoluteExpirationRelativeToNow = 1.Milliseconds();
                _logger.WithoutSentry().Warning("На ключ {Key} не настроен тип оплаты.", YooKassaPaymentProcessor.Key);
            }
            else
            {
                entry.AbsoluteExpirationRelativeToNow = 4.Hours();
                _logger.WithoutSentry().Warning("Тип оплаты {Name} успешно обновлен в памяти.", paymentType.Name);
            }
            return paymentType;
        })!;
    }

    /// <summary>
    /// Adds up the order's payments made with the configured type. For example, items of 100 and 50
    /// give 150. It returns zero when the type is not configured.
    /// </summary>
    private decimal GetPaidSum(IOrder order)
    {
        var paymentType = GetYooKassaPaymentType();
        if (paymentType == null) return decimal.Zero;

        return order.Payments.Where(item => item.Type.Id == paymentType.Id).Sum(item => item.Sum);
    }

    public void AddPayment(IOrder order, IOperationService operationService)
    {
        // A positive sum means an earlier item of this type exists. It is removed before a new one
        // is added.
        var paid = GetPaidSum(order);
        if (paid > decimal.Zero)
        {
            order = operationService.GetOrderById(order.Id);
            var paymentType = GetYooKassaPaymentType();
            var payment = order.Payments.First(item => item.Type.Id == paymentType.Id);
            try
            {
                // Each attempt reloads the order and looks the item up again, so a retry acts on
                // the current version rather than a stale one. At most three attempts are made.
                // Only the first matching item is deleted.
                EntityModifiedHelper
                    .RetryIfEntityModified(() =>
                    {
                        order = operationService.GetOrderById(order.Id);
                        payment = order.Payments.First(item => item.Type.Id == paymentType.Id);
                        operationService.DeletePaymentItem(payment, order, _credentials);
                    }, 3);
                order = operationService.GetOrderById(order.Id);
            }
            catch (ConstraintViolationException e)
            {
                // If the old item cannot be deleted, the method returns without adding another
                // item. Constraint violations are logged through WithoutSentry; other errors use
                // the plain logger.
                _logger.WithoutSentry().Error(e, "Не удалось удалить уже имеющийся платеж из заказа {Number}:{Id}: {ErMsg}", order.Number, order.Id, e.Message);
                return;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось удалить уже имеющийся платеж из заказа {Number}:{Id}: {ErMsg}", order.Number, order.Id, e.Message);
                return;
            }
        }

        // Without a stored session token, no payment item is added.
        var token = _tokenService.GetToken(order);
        if (string.IsNullOrEmpty(token))
        {
            _logger.Information("Платеж YooKassa не будет добавлен т.к. токен был пуст");
            return;
        }

        order = operationService.GetOrderById(order.Id);
        // The remainder counts payments of every type. For example, ResultSum 1000 with a 300 cash
        // item gives 700. Zero or less means the order is already covered, and nothing is added.
        var payAmount = order.ResultSum - order.Payments.Sum(x => x.Sum);
        _logger.Information("Для покрытия платежом YooKassa обнаружена сумма {Sum}", payAmount);

        if (payAmount <= decimal.Zero)
        {
            return;
        }

        // Returns false when the cashier picks another payment type in the dialog.
        if (!_viewService.ShowPaymentConfirmView())
        {
            _logger.Information("В окне выбрали другой тип оплаты.");
            return;
        }

        try
        {
            // Each retry reloads the order and opens a fresh edit session. payAmount was computed
            // once, before the retries.
            EntityModifiedHelper.RetryIfEntityModified(() =>
            {
                order = operationService.GetOrderById(order.Id);

                var session = operationService.CreateEditSession();
                var paymentType = GetYooKassaPaymentType();
                const decimal startPaymentSum = decimal.Zero;

                // CustomData gets a new Guid string on every attempt. Items from different
                // attempts therefore never share it.
                var payment = session.AddPaymentItem(payAmount, new ExternalPaymentItemAdditionalData { CustomData = Guid.NewGuid().ToString(), }, paymentType, order,
                    null);
                // The sum is set again inside the same session before SubmitChanges commits both
                // steps.
                session.ChangePaymentItemSum(payAmount, startPaymentSum, payAmount, payment, order);
                operationService.SubmitChanges(session, _credentials);
                _logger.Information("В заказ {Number} ({Id}) добавлен платёж YooKassa на сумму {Sum}.", order.Number, order.Id, payAmount);
            }, 3);
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException is logged at Information level and other exceptions at
            // Error. Neither is rethrown, so AddPayment never fails its caller here.
            _logger.Information(ex, "Не удалось добавить платёж YooKassa на сумму {Sum} в заказ {Number} ({Id}). Причина: {ErrorMessage}", payAmount, order.Number, order.Id, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Ошибка при добавлении платежа YooKassa на сумму {Sum} в заказ {Number} ({Id}).", payAmount, order.Number, order.Id);
        }
    }

    public void PayAction(IOrder order, decimal sum)
    {
        // When no token is stored, the scanned value passes through the transformer processor. An
        // empty result cancels the payment with an exception. Otherwise the token is saved to the
        // order, so later calls reuse it.
        var token = _tokenService.GetToken(order);
        if (string.IsNullOrEmpty(token))
        {
            token = _transformerProcessor.Process(_viewService.ShowScanRequestHandlingView());
            if (string.IsNullOrEmpty(token))
            {
                throw new PaymentActionFailedException("Оплата была отменена.");
            }

            _tokenService.AddToken(order, token, _operationService);
        }

        var posOrderId = order.Id;
        // The request carries the host terminal group id, the order id and the sum.
        var request = new CreatePaymentRequest(token, _operationService.GetHostTerminalsGroup().Id, posOrderId, sum);
        // The asynchronous call is awaited synchronously, which blocks this thread until the
        // client returns.
        var response = _paymentClient.CreatePaymentAsync(request).GetAwaiter().GetResult();
        if (response.IsResponseMissing)
        {
            // Always throws after queuing the session for cancellation, so the checks below run
            // only when a response exists.
            PayActionFailedWithCancellation(order, request, "Не получен ответ на создание оплаты.");
        }

        // keepToken is true only for 503, so the token survives for a retry. Any other failure
        // clears it.
        ValidateError(order, response, response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable);
        if (response.Status == ApiPaymentStatus.InProcess)
        {
            // An in-process payment is polled. It counts as unconfirmed when there is no response,
            // a 503, a TimeoutException, or a successful reply still reporting InProcess. Each of
            // these queues a cancellation.
            response = _paymentClient.WaitForStatusAsync(request, response).GetAwaiter().GetResult();
            if (response.IsResponseMissing ||
                response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                response.Exception is TimeoutException ||
                response.IsSuccess && response.Status == ApiPaymentStatus.InProcess)
            {
                PayActionFailedWithCancellation(order, request, "Не удалось подтвердить оплату за отведённое время.");
            }

            // Errors after waiting always clear the token.
            ValidateError(order, response);
        }

        // Any final status other than Paid fails and clears the token, even when the response
        // itself was successful.
        if (response.Status != ApiPaymentStatus.Paid)
        {
            PayActionFailed(order, "Не удалось провести оплату.");
        }

        _logger.Information("Оплата заказа {OrderId} успешно прошла.", order.Id);
    }

    public void CancelPayment(IOrder order)
    {
        var terminalId = _operationService.GetHostTerminalsGroup().Id;
        // Requests external cancellation for the stored token. On failure ValidateError throws but
        // keeps the token.
        var request = new CompletePaymentRequest(_tokenService.GetToken(order), terminalId, ApiPaymentStatus.ExternalCancelled);
        var response = _paymentClient.CompleteAsync(request).GetAwaiter().GetResult();
        ValidateError(order, response, true);
    }

    public void RefundPayment(IOrder order)
    {
        var terminalId = _operationService.GetHostTerminalsGroup().Id;
        // Refunds use only the token and terminal. Failures throw and keep the token, as in
        // CancelPayment.
        var request = new BaseRequest(_tokenService.GetToken(order), terminalId);
        var response = _paymentClient.RefundAsync(request).GetAwaiter().GetResult();
        ValidateError(order, response, true);
    }

    public void ConfirmPayment(IOrder order)
    {
        var terminalId = _operationService.GetHostTerminalsGroup().Id;
        var request = new CompletePaymentRequest(_tokenService.GetToken(order), terminalId, ApiPaymentStatus.ExternalFinished);
        var response = _paymentClient.CompleteAsync(request).GetAwaiter().GetResult();
        // Any response, including an error status, marks the order confirmed. ConfirmPayment never
        // throws on an error status.
        if (!response.IsResponseMissing)
        {
            AsConfirmed(order);
        }
    }

    public bool IsConfirmed(IOrder order)
    {
        // A missing or unparsable value yields false.
        return bool.TryParse(_externalDataService.TryGetOrderExternalData(ConfirmedKey, order), out var value) && value;
    }

    private void ValidateError(IOrder order, PaymentResponse response, bool keepToken = false)
    {
        if (response.IsSuccess)
        {
            return;
        }

        // Maps the HTTP status to a cashier message. A 409 is split further by the error code. A
        // null status means no HTTP reply: a missing response and a cancellation exception get
        // their own messages. Unlisted codes include the number, so 429 ends with "(HTTP 429).".
        var message = response.StatusCode switch
        {
            System.Net.HttpStatusCode.BadRequest => "Не удалось создать платежную транзакцию T-Bank.Pay.",
            System.Net.HttpStatusCode.Unauthorized => "Ключ доступа к сервису оплаты недействителен.",
            System.Net.HttpStatusCode.Forbidden => "Не удалось создать платежную транзакцию T-Bank.Pay.",
            System.Net.HttpStatusCode.NotFound => "Платёжная сессия не найдена. Отсканируйте QR-код повторно.",
            System.Net.HttpStatusCode.Conflict => response.Error?.Code switch
            {
                "SESSION_ALREADY_BOUND" => "Не удалось создать платежную транзакцию T-Bank.Pay.",
                "PAYMENT_DATA_CONFLICT" => "Не удалось создать платежную транзакцию T-Bank.Pay.",
                "INVALID_SESSION_STATE" => "Не удалось создать платежную транзакцию T-Bank.Pay.",
                "REFUND_NOT_ALLOWED" => "Возврат доступен только для завершённой продажи.",
                _ => "Не удалось создать платежную транзакцию T-Bank.Pay."
            },
            System.Net.HttpStatusCode.Gone => "Срок действия QR-кода истёк. Попросите гостя показать новый код.",
            System.Net.HttpStatusCode.ServiceUnavailable => "Сервис оплаты временно недоступен. Повторите операцию позже.",
            null when response.IsResponseMissing => "Не получен ответ от сервиса оплаты.",
            null when response.Exception is OperationCanceledException => "Операция оплаты прервана.",
            null => "Не удалось выполнить запрос к сервису оплаты.",
            _ => $"Не удалось создать платежную транзакцию T-Bank.Pay. (HTTP {(int)response.StatusCode.Value})."
        };
        // Reached for every unsuccessful response, so ValidateError always throws in that case.
        PayActionFailed(order, message, keepToken);
    }

    private void AsConfirmed(IOrder order)
    {
        // Stored as non-public order data.
        _externalDataService.SetOrderExternalData(ConfirmedKey, true.ToString(), order, new()
        {
            IsPublic = false,
        });
    }

    private void PayActionFailed(IOrder order, string message, bool keepToken = false)
    {
        // The token is removed before the exception, so the next PayAction asks for a new scan.
        if (keepToken == false)
        {
            _tokenService.RemoveToken(order, _operationService);
        }

        throw new PaymentActionFailedException(message);
    }

    private void PayActionFailedWithCancellation(IOrder order, CreatePaymentRequest request, string message)
    {
        // Only the session token, terminal and order id are queued. The background worker later
        // sends a cancellation for them.
        _stuckPaymentService.SaveStuckedPayment(new StuckedPayment
        {
            SessionToken = request.SessionToken,
            TerminalId = request.TerminalId,
            OrderId = request.PosOrderId,
        });
        // Always throws and always clears the token.
        PayActionFailed(order, message);
    }
}
