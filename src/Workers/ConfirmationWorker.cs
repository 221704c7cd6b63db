/*
 * Runs a periodic background job that finds recently closed orders with a processed YooKassa
 * payment and confirms them through the payment service. The constructor hands the worker name, a
 * 10.Seconds() interval and the logger to BaseWorker, stores the two services and calls Start().
 * Each Elapsed pass queries the host's orders and filters them to candidates. It then logs the
 * list and confirms each order separately. All state lives in the services, so a pass keeps
 * nothing between runs except what IsConfirmed reports.
 */
using System;
using System.Linq;
using Awesome.Worker.Base;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;
using YooKassa.Sdk.Interfaces;

namespace YooKassa.Sdk.Workers
{
    [Precreation]
    public class ConfirmationWorker : BaseWorker
    {
        private readonly IOperationService _operationService;
        private readonly IYooKassaPaymentService _paymentService;

        public ConfirmationWorker(
            ILogger logger, 
            IOperationService operationService,
            IYooKassaPaymentService paymentService) 
            : base(nameof(ConfirmationWorker), 10.Seconds(), logger)
        {
            _operationService = operationService;
            _paymentService = paymentService;
            // The services are assigned before Start() so Elapsed never sees null fields.
            Start();
        }

        public override void Elapsed()
        {
            try
            {
                // Only orders last changed on this terminal are processed, so other terminals
                // sharing the order list do not confirm the same payment.
                var terminalId = _operationService.GetHostTerminal().Id;
                // An order qualifies only if all filters pass. For example, with now at 13:20, an
                // order closed at 12:30 is kept, while one closed at 12:10 (1h10m ago) is dropped
                // because DateTime.Now minus one hour is 12:20.
                var orders = _operationService
                   .GetOrders(false, false)
                   .Where(item => item.Status == OrderStatus.Closed
                        && item.CloseTime > DateTime.Now.Subtract(TimeSpan.FromHours(1)))
                   .Where(item => item.LastChangedTerminalId == terminalId)
                   .Where(item =>
                        {
                            // Only the first payment of the YooKassa type is checked, so an order
                            // with a second YooKassa payment is judged by the first one alone.
                            var payment = item
                               .Payments
                               .FirstOrDefault(x => x.Type.Id == _paymentService.GetYooKassaPaymentType().Id);
                            if (payment is null) return false;
                            return payment.Status == PaymentStatus.Processed;
                        })
                   .Where(item => !_paymentService.IsConfirmed(item))
                   .ToList();

                if (orders.Any())
                {
                    Logger.Information(
                        "[{WorkerName}] Заказы подлежащие подтверждению: {Orders}",
                        nameof(ConfirmationWorker),
                        orders.Select(x => $"{x.Number}:{x.Id}"));

                    // Each order has its own try/catch, so a failed confirmation is logged and the
                    // remaining orders are still attempted.
                    orders.ForEach(
                        o =>
                        {
                            try
                            {
                                _paymentService.ConfirmPayment(o);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "Ошибка подтверждения заказа {Num}:{Id}", o.Number, o.Id);
                            }
                        });
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the query itself, such as the terminal or order lookup, so
                // one bad pass only logs and the next tick tries again.
                Logger.Error(ex, ex.Message);
            }
        }
    }
}
