/*
 * Exercises the plug-in end to end on the in-memory front: each test gets a fresh PluginHost and
 * scripts the peer's answers before acting. Tests check what the cashier sees, through
 * PaymentActionFailedException messages, and what the peer received, by path, body fields and
 * count. A payment failure clears the guest's token unless the service was unavailable, while
 * cancel and refund failures keep it. The workers are driven by calling Elapsed directly instead
 * of waiting on timers. Two nested fakes stand in for a front that reports a concurrent edit and
 * for the WPF confirm window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Xunit;
using YooKassa.Sdk.Enums;
using YooKassa.Sdk.Interfaces;
using YooKassa.Sdk.Processors;
using YooKassa.Sdk.Services;
using YooKassa.Sdk.Workers;

namespace YooKassa.Sdk.Tests
{
    /// <summary>The jobs through YooKassaPlugin on the in-memory iikoFront, the API played by a scripted peer.</summary>
    public sealed class PluginJobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test has its own host, peer and cleared
        /// cache, and Dispose tears them down.
        /// </summary>
        private readonly PluginHost _host = new();

        [Fact]
        public void Start_registers_the_payment_system_and_Dispose_removes_it()
        {
            Assert.IsType<YooKassaPaymentProcessor>(_host.Processor);
            // Disposing the plug-in must undo both the processor registration and the static
            // container.
            _host.Plugin.Dispose();
            Assert.Null(_host.Front.GetPaymentProcessor("YooKassaPayment"));
            Assert.Null(Plugin.Sdk.Wpf.PluginContext.Container);
        }

        [Fact]
        public void CollectData_keeps_the_order_token_and_scanned_payloads_become_tokens()
        {
            var (order, _) = _host.Order(100m, "kept");
            // CollectData for a known order leaves its stored token unchanged; for an unknown
            // order id it fails with the order-not-found message.
            _host.Processor.CollectData(order.Id, _host.PaymentType.Id, null, null, null, null);
            Assert.Equal("kept", _host.Tokens.GetToken(order));
            Assert.Equal("Не удалось получить заказ", Assert.Throws<PaymentActionFailedException>(
                () => _host.Processor.CollectData(Guid.NewGuid(), _host.PaymentType.Id, null, null, null, null)).Message);

            var transformer = _host.Container.Resolve<TransformerProcessor>();
            // The transformer takes the session_token query value and URL-decodes it, %20 becoming
            // a space; an empty value, a string without a query, and null all give an empty
            // string.
            Assert.Equal("abc 123", transformer.Process("https://pay.example/cpqr?a=1&session_token=abc%20123"));
            Assert.Equal("", transformer.Process("https://pay.example/cpqr?session_token="));
            Assert.Equal("", transformer.Process("abc123"));
            Assert.Equal("", transformer.Process(null));
        }

        [Fact]
        public void Pay_succeeds_once_the_payment_is_paid()
        {
            // Creation answers 202 in process, then the first status poll answers paid, so Pay
            // returns after two requests.
            _host.Peer.Answer(202, ScriptedPeer.InProcess).Answer(200, ScriptedPeer.Paid);
            var (order, payment) = _host.Order(1500m);
            _host.Pay(order, payment);
            var create = _host.Peer.Received[0].Body;
            // The sum 1500 is sent as the string 1500.00, together with the order id and the host
            // terminal group's id.
            Assert.Equal("1500.00", (string)create["amount"]);
            Assert.Equal(order.Id, (Guid)create["pos_order_id"]);
            Assert.Equal(_host.Front.GetHostTerminalsGroup().Id, (Guid)create["terminal_id"]);
            Assert.Equal("/cpqr/pos/payments/status/", _host.Peer.Received[1].Path);
        }

        [Fact]
        public void A_failed_payment_gives_its_message_and_removes_the_token()
        {
            // A 410 with code EXPIRED maps to the expired-code message rather than showing the
            // peer's own message text.
            _host.Peer.Answer(410, "{\"code\":\"EXPIRED\",\"message\":\"expired\"}");
            var (order, payment) = _host.Order(100m);
            var error = Assert.Throws<PaymentActionFailedException>(() => _host.Pay(order, payment));
            Assert.Equal("Срок действия QR-кода истёк. Попросите гостя показать новый код.", error.Message);
            // After this failure the token reads as an empty string, not null.
            Assert.Equal("", _host.Tokens.GetToken(order));
        }

        [Theory]
        [InlineData(503, null, "Сервис оплаты временно недоступен. Повторите операцию позже.", "abc123")]
        [InlineData(200, "{\"status\":3,\"poll_interval_seconds\":null}", "Не удалось провести оплату.", "")]
        public void A_payment_failure_keeps_the_token_only_while_the_service_is_unavailable(int status, string body, string message, string token)
        {
            // With no body scripted, the 503 is judged by its status code alone; a 200 with status
            // 3 is a well-formed answer that reports a failed payment.
            _host.Peer.Answer(status, body);
            var (order, payment) = _host.Order(100m);
            Assert.Equal(message, Assert.Throws<PaymentActionFailedException>(() => _host.Pay(order, payment)).Message);
            Assert.Equal(token, _host.Tokens.GetToken(order));
        }

        [Fact]
        public void Cancel_and_refund_send_the_order_session()
        {
            // Two 204 answers, used by the cancel and then the refund in that order.
            _host.Peer.Answer(204).Answer(204);
            var (order, _) = _host.Order(100m);
            Cancel(order.Id);
            Refund(order.Id);
            var received = _host.Peer.Received;
            Assert.Equal("/cpqr/pos/payments/complete/", received[0].Path);
            // Emergency cancel is sent to the complete endpoint with status Cancelled.
            Assert.Equal((int)ApiPaymentStatus.Cancelled, (int)received[0].Body["status"]);
            Assert.Equal("/cpqr/pos/payments/refund/", received[1].Path);
            // The refund carries the token stored for the order.
            Assert.Equal("abc123", (string)received[1].Body["session_token"]);
        }

        [Fact]
        public void Cancel_and_refund_failures_give_their_message_and_keep_the_token()
        {
            // A REFUND_NOT_ALLOWED conflict maps to its own message; only this one answer is
            // scripted.
            _host.Peer.Answer(409, "{\"code\":\"REFUND_NOT_ALLOWED\",\"message\":\"no\"}");
            var (order, _) = _host.Order(100m);
            Assert.Equal("Возврат доступен только для завершённой продажи.", Assert.Throws<PaymentActionFailedException>(() => Refund(order.Id)).Message);
            // Unlike a failed payment, a failed refund leaves the token in place.
            Assert.Equal("abc123", _host.Tokens.GetToken(order));
            // A null order id and an id the front does not know give different messages.
            Assert.Equal("Заказ неизвестен. Возврат невозможен.", Assert.Throws<PaymentActionFailedException>(() => Cancel(null)).Message);
            Assert.Equal("Не удалось найти заказ. Возврат невозможен.", Assert.Throws<PaymentActionFailedException>(() => Refund(Guid.NewGuid())).Message);
        }

        [Fact]
        public void ConfirmationWorker_confirms_a_closed_order_once_the_API_answers()
        {
            // Both orders have their payments marked processed, but only the first is closed, so
            // only it is to be confirmed.
            var (closed, _) = _host.Order(100m);
            var (open, _) = _host.Order(100m, "open");
            _host.Front.MarkPaymentsProcessed(closed);
            _host.Front.MarkPaymentsProcessed(open);
            _host.Front.CloseOrder(closed);
            var worker = _host.Container.Resolve<ConfirmationWorker>();
            var payments = _host.Container.Resolve<IYooKassaPaymentService>();

            // With nothing listening, the first pass cannot reach the API and the order stays
            // unconfirmed for the next pass.
            _host.PointAt(ScriptedPeer.Unreachable());
            worker.Elapsed();
            Assert.False(payments.IsConfirmed(closed));

            _host.PointAt(_host.Peer.Url);
            _host.Peer.Answer(204);
            // Two passes with one answer: Assert.Single below proves the confirmation is sent
            // exactly once and the open order is never sent.
            worker.Elapsed();
            worker.Elapsed();
            Assert.True(payments.IsConfirmed(closed));
            Assert.False(payments.IsConfirmed(open));
            var (path, body, _) = Assert.Single(_host.Peer.Received);
            Assert.Equal("/cpqr/pos/payments/complete/", path);
            // A closed order is completed with status Success.
            Assert.Equal((int)ApiPaymentStatus.Success, (int)body["status"]);
        }

        [Fact]
        public void An_unanswered_payment_is_queued_and_cancelled_once_the_API_answers()
        {
            var (order, payment) = _host.Order(100m);
            // Pointing away after the token is stored makes Pay's create request get no answer at
            // all.
            _host.PointAt(ScriptedPeer.Unreachable());
            // An unanswered creation has its own message and is left for the stuck-payment service
            // to cancel.
            Assert.Equal("Не получен ответ на создание оплаты.", Assert.Throws<PaymentActionFailedException>(() => _host.Pay(order, payment)).Message);
            var stuck = _host.Container.Resolve<YooKassaStuckPaymentService>();
            // This pass still cannot reach the API, so the entry stays queued.
            stuck.Elapsed();

            _host.PointAt(_host.Peer.Url);
            _host.Peer.Answer(204);
            stuck.Elapsed();
            // Two passes with one 204: the single received request shows the queued cancel is sent
            // once and then dropped.
            stuck.Elapsed();
            var (path, body, _) = Assert.Single(_host.Peer.Received);
            Assert.Equal("/cpqr/pos/payments/complete/", path);
            Assert.Equal((int)ApiPaymentStatus.Cancelled, (int)body["status"]);
            // The cancel carries the token that was stored when Pay failed.
            Assert.Equal("abc123", (string)body["session_token"]);
        }

        [Fact]
        public void A_payment_still_in_process_when_the_wait_ends_is_queued_for_cancellation()
        {
            // Creation is in process and so are the next four polls, more than the 2-second
            // operation timeout PluginHost sets lets the wait use.
            _host.Peer.Answer(202, ScriptedPeer.InProcess).Answer(200, ScriptedPeer.InProcess, times: 4);
            var (order, payment) = _host.Order(100m);
            Assert.Equal("Не удалось подтвердить оплату за отведённое время.", Assert.Throws<PaymentActionFailedException>(() => _host.Pay(order, payment)).Message);

            _host.Peer.Answer(204);
            // One pass is enough here, as the API is reachable when the timed-out payment is
            // queued.
            _host.Container.Resolve<YooKassaStuckPaymentService>().Elapsed();
            Assert.Equal("/cpqr/pos/payments/complete/", _host.Peer.Received.Last().Path);
        }

        [Fact]
        public void AddPayment_adds_the_unpaid_remainder_when_the_cashier_confirms()
        {
            // A cash payment of 300 on a 1000 order leaves 700 unpaid.
            var cash = _host.Front.AddPaymentType("Cash", "Cash");
            var order = _host.Front.AddOrder(2, 1000m, Guid.NewGuid());
            _host.Front.AddPayment(order, cash, 300m);
            _host.Tokens.AddToken(order, "abc123", _host.Front);

            // Declining first must add nothing, so the single payment asserted below comes from
            // the confirmed pass alone.
            foreach (var confirm in new[] { false, true })
            {
                // A child scope supplies a view that answers the confirm window without WPF;
                // registering YooKassaPaymentService in the scope makes it resolve with that view.
                using var scope = _host.Container.BeginLifetimeScope(builder =>
                {
                    builder.RegisterType<YooKassaPaymentService>();
                    builder.RegisterInstance(new AnsweringViewService(confirm)).As<IYooKassaViewService>();
                });
                scope.Resolve<YooKassaPaymentService>().AddPayment(order, _host.Front);
            }

            // The added payment takes the remainder, 1000 - 300 = 700, not the order sum.
            Assert.Equal(700m, Assert.Single(order.Payments, payment => payment.Type == _host.PaymentType).Sum);
        }

        [Fact]
        public void The_payment_screen_removes_an_earlier_YooKassa_payment()
        {
            // The guest has no token, so no new payment is offered.
            var (order, _) = _host.Order(100m, token: null);
            // Opening the payment screen deletes the payment Order added, and with no token none
            // is added back.
            _host.Front.NavigateToPaymentScreen(order);
            Assert.Empty(order.Payments);

            // Another terminal changes the order as the deletion is submitted: the retry reads it again.
            (order, _) = _host.Order(100m, token: null);
            // ChangedOnceFront fails the first deletion with EntityModifiedException; the payment
            // is gone only if AddPayment reads the order again by id and retries.
            _host.Container.Resolve<IYooKassaPaymentService>().AddPayment(order, new ChangedOnceFront(_host.Front));
            Assert.Empty(order.Payments);
        }

        /// <summary>
        /// Both helpers pass a fixed 100 sum and the order id under test, with a new operation id
        /// each call.
        /// </summary>
        private void Cancel(Guid? orderId) => _host.Processor.EmergencyCancelPayment(100m, orderId, _host.PaymentType.Id, Guid.NewGuid(), null, null, null, null, null);

        private void Refund(Guid? orderId) => _host.Processor.ReturnPayment(100m, orderId, _host.PaymentType.Id, Guid.NewGuid(), null, null, null, null, null);

        public void Dispose() => _host.Dispose();

        /// <summary>The host as another terminal changes the order at the first deletion: an order read before that is outdated until read again.</summary>
        private sealed class ChangedOnceFront : IOperationService
        {
            private readonly IOperationService _front;
            /// <summary>
            /// _changed records that the one concurrent change has happened; _outdated says the
            /// order in hand was read before it.
            /// </summary>
            private bool _changed, _outdated;
            public ChangedOnceFront(IOperationService front) => _front = front;

            public IOrder TryGetOrderById(Guid orderId)
            {
                // Any read clears the outdated flag, since a fresh read sees the change.
                _outdated = false;
                return _front.TryGetOrderById(orderId);
            }

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
            {
                // The first deletion marks the change and fails; later deletions keep failing
                // until TryGetOrderById is called again.
                if (!_changed) _changed = _outdated = true;
                if (_outdated) throw new EntityModifiedException("The order was changed on another terminal.");
                _front.DeletePaymentItem(paymentItem, order, credentials);
            }

            public ICredentials GetCredentials() => _front.GetCredentials();
            public ITerminal GetHostTerminal() => _front.GetHostTerminal();
            public ITerminalsGroup GetHostTerminalsGroup() => _front.GetHostTerminalsGroup();
            public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeOtherGroups) => _front.GetOrders(includeDeleted, includeOtherGroups);
            public string TryGetOrderExternalDataByKey(IOrder order, string key) => _front.TryGetOrderExternalDataByKey(order, key);
            public IReadOnlyList<IPaymentType> GetPaymentTypes() => _front.GetPaymentTypes();
            public string GetPaymentSystemKey(IPaymentType paymentType) => _front.GetPaymentSystemKey(paymentType);
            public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => _front.RegisterPaymentSystem(paymentProcessor);
            public IEditSession CreateEditSession() => _front.CreateEditSession();
            public void SubmitChanges(IEditSession editSession, ICredentials credentials) => _front.SubmitChanges(editSession, credentials);
        }

        /// <summary>The confirm window is WPF: this answers in its place.</summary>
        private sealed class AnsweringViewService : IYooKassaViewService
        {
            private readonly bool _confirm;
            public AnsweringViewService(bool confirm) => _confirm = confirm;
            /// <summary>
            /// Fixed answer for the confirm window; the scan window always gives null.
            /// </summary>
            public bool ShowPaymentConfirmView() => _confirm;
            public string ShowScanRequestHandlingView() => null;
        }
    }
}
