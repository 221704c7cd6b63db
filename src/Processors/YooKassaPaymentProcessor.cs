/*
 * Plugs YooKassa QR payments into the iikoFront payment flow. Register hands the processor to the
 * front API. CollectData makes sure the order has a payment token, asking for a QR scan when none
 * is stored. Pay, EmergencyCancelPayment and ReturnPayment delegate payment, cancellation and
 * refund to the payment service, and the last two first look up the order. Token storage, QR
 * parsing and UI go through the injected services, and several interface callbacks only log.
 */
using System;
using Plugin.Sdk.Attributes;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using YooKassa.Sdk.Interfaces;

namespace YooKassa.Sdk.Processors
{
    [Precreation]
    public class YooKassaPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Default key and display name, used when Register gets no custom key.
        /// </summary>
        public const string Key = "YooKassaPayment";


        /// <summary>
        /// Set by Register. When null, both PaymentSystemKey and PaymentSystemName fall back to
        /// Key, so a custom key also becomes the displayed name.
        /// </summary>
        private string _customKey = null;

        private readonly ILogger _logger;
        private readonly IYooKassaPaymentService _paymentService;
        private readonly IYooKassaTokenService _tokenService;
        private readonly IYooKassaViewService _viewService;
        private readonly TransformerProcessor _transformerProcessor;

        /// <summary>
        /// Used to find orders and passed to the token service when a new token is stored.
        /// </summary>
        private readonly IOperationService _operationService;

        public string PaymentSystemKey => _customKey ?? Key;
        public string PaymentSystemName => _customKey ?? Key;

        public YooKassaPaymentProcessor(
            ILogger logger,
            IYooKassaPaymentService paymentService,
            IYooKassaViewService viewService,
            IYooKassaTokenService tokenService,
            TransformerProcessor transformerProcessor,
            IOperationService operationService)
        {
            _logger = logger;
            _paymentService = paymentService;
            _tokenService = tokenService;
            _viewService = viewService;
            _transformerProcessor = transformerProcessor;
            _operationService = operationService;
        }

        /// <summary>
        /// Returns null when registration fails. License restrictions and other errors are logged,
        /// not thrown. The custom key is assigned first so PaymentSystemKey already returns it when the
        /// processor is passed to RegisterPaymentSystem.
        /// </summary>
        public IDisposable Register(string customKey = null)
        {
            IDisposable registrationToken = null;
            _customKey = customKey;

            try
            {
                // Регистрация платежной системы в iikoFront
                registrationToken = PluginContext.Operations.RegisterPaymentSystem(this);

                // Register logs through the static Serilog Log, not the injected _logger.
                Log.Information("{ProcessorName} was registered.", nameof(YooKassaPaymentProcessor));
            }
            catch (LicenseRestrictionException licenseException)
            {
                Log.Error(licenseException, "{ProcessorName} was not registered.", nameof(YooKassaPaymentProcessor));
            }
            catch (Exception exc)
            {
                // Any other exception is logged with its own message text as the log template.
                Log.Error(exc, exc.Message);
            }
            
            return registrationToken;
        }

        /// <summary>
        /// An order that already has a token is left as it is. Otherwise the scan view's result
        /// goes through TransformerProcessor, and an empty result, including any parse failure,
        /// aborts with PaymentActionFailedException before anything is stored.
        /// </summary>
        public void CollectData(
            Guid orderId,
            Guid paymentTypeId,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            _logger.Information("[{ServiceName}] Сработал {MethodName} на айди заказа {Id}", nameof(YooKassaPaymentProcessor), nameof(CollectData), orderId);
            // Fails the payment step when the order cannot be found, because the token is read and
            // stored against the order object.
            var order = _operationService.TryGetOrderById(orderId) ?? throw new PaymentActionFailedException("Не удалось получить заказ"); 
            var orderToken = _tokenService.GetToken(order);

            if (string.IsNullOrWhiteSpace(orderToken))
            {
                var qrResult = _viewService.ShowScanRequestHandlingView();
                var token = _transformerProcessor.Process(qrResult);

                if (string.IsNullOrWhiteSpace(token))
                    throw new PaymentActionFailedException("Отсутствует платежный токен");

                // The token is stored only after it is known to be non-blank, so a failed scan
                // leaves the order without a token and the next CollectData asks again.
                _tokenService.AddToken(order, token, _operationService);
            }

        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Only the order and sum are passed on; the other arguments, including the supplied
            // operationService, are not used here.
            _paymentService.PayAction(order, sum);
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Cancels by order. A null order id, or an order that cannot be found, ends with
        /// PaymentActionFailedException before the payment service is called.
        /// </summary>
        public void EmergencyCancelPayment(
            decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            _logger.Information("[{ServiceName}] Сработал {MethodName} на айди заказа {Id}", nameof(YooKassaPaymentProcessor), nameof(EmergencyCancelPayment), orderId);

            if (orderId == null)
                throw new PaymentActionFailedException("Заказ неизвестен. Возврат невозможен.");

            var order = _operationService.TryGetOrderById(orderId.Value) ?? throw new PaymentActionFailedException("Не удалось найти заказ. Возврат невозможен.");
            _paymentService.CancelPayment(order);
        }

        /// <summary>
        /// Applies the same order checks as EmergencyCancelPayment, but delegates to RefundPayment
        /// instead of CancelPayment.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Information("[{ServiceName}] Сработал {MethodName} на айди заказа {Id}", nameof(YooKassaPaymentProcessor), nameof(ReturnPayment), orderId);
            if (orderId == null)
                throw new PaymentActionFailedException("Заказ неизвестен. Возврат невозможен.");

            var order = _operationService.TryGetOrderById(orderId.Value) ?? throw new PaymentActionFailedException("Не удалось найти заказ. Возврат невозможен.");
            _paymentService.RefundPayment(order);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Information("[{ServiceName}] Сработал {MethodName}", nameof(YooKassaPaymentProcessor), nameof(OnPaymentAdded));
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            _logger.Information("[{ServiceName}] Сработал {MethodName}", nameof(YooKassaPaymentProcessor), nameof(ReturnPaymentWithoutOrder));
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Information("[{ServiceName}] Сработал {MethodName}", nameof(YooKassaPaymentProcessor), nameof(OnPaymentDeleting));
        }
    }
}
