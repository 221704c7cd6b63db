// Stand-in for iikoFront itself, for the example and the tests: an in-memory host that keeps the host terminal and
// its group, payment types, orders and registered payment processors, and takes the steps iikoFront takes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.InMemory
{
    public sealed class InMemoryFront : IOperationService, INotificationService, ILog
    {
        private readonly object _sync = new();
        private readonly List<Order> _orders = new();
        private readonly Dictionary<IPaymentType, string> _paymentSystemKeys = new();
        private readonly Dictionary<string, IPaymentProcessor> _processors = new();
        private readonly Subject<(IOrder, IOperationService)> _navigating = new();
        private readonly ICredentials _credentials = new Credentials();
        private readonly Entity _terminal = new(), _terminalsGroup = new();

        /// <summary>Points Resto.Front.Api's PluginContext at this host, as iikoFront does before it creates a plug-in.</summary>
        public InMemoryFront Install()
        {
            PluginContext.Operations = this;
            PluginContext.Log = this;
            PluginContext.Notifications = this;
            return this;
        }

        public IPaymentType AddPaymentType(string name, string paymentSystemKey)
        {
            var paymentType = new PaymentType { Name = name };
            lock (_sync) _paymentSystemKeys.Add(paymentType, paymentSystemKey);
            return paymentType;
        }

        public IOrder AddOrder(int number, decimal resultSum, params Guid[] customerIds)
        {
            var order = new Order(_sync) { Number = number, ResultSum = resultSum, CustomerIds = customerIds, LastChangedTerminalId = _terminal.Id };
            lock (_sync) _orders.Add(order);
            return order;
        }

        /// <summary>A payment the cashier adds on the payment screen.</summary>
        public IPaymentItem AddPayment(IOrder order, IPaymentType paymentType, decimal sum)
        {
            var payment = new PaymentItem { Type = paymentType, Sum = sum };
            lock (_sync) ((Order)order).Items.Add(payment);
            return payment;
        }

        public IPaymentProcessor GetPaymentProcessor(string paymentSystemKey)
        {
            lock (_sync) return _processors.TryGetValue(paymentSystemKey, out var processor) ? processor : null;
        }

        public void MarkPaymentsProcessed(IOrder order)
        {
            lock (_sync) ((Order)order).Items.ForEach(item => item.Status = PaymentStatus.Processed);
        }

        public void CloseOrder(IOrder order)
        {
            lock (_sync)
            {
                var closed = (Order)order;
                closed.Status = OrderStatus.Closed;
                closed.CloseTime = DateTime.Now;
                closed.LastChangedTerminalId = _terminal.Id;
            }
        }

        public void NavigateToPaymentScreen(IOrder order) => _navigating.OnNext((order, this));

        public IObservable<(IOrder order, IOperationService operationService)> NavigatingToPaymentScreen => _navigating;

        public void Error(string message, Exception exception) => Console.Error.WriteLine($"{message} {exception?.GetType().Name}");

        public ICredentials GetCredentials() => _credentials;
        public ITerminal GetHostTerminal() => _terminal;
        public ITerminalsGroup GetHostTerminalsGroup() => _terminalsGroup;

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeOtherGroups)
        {
            lock (_sync) return _orders.ToArray();
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_sync) return _orders.FirstOrDefault(order => order.Id == orderId);
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_sync) return ((Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        public IReadOnlyList<IPaymentType> GetPaymentTypes()
        {
            lock (_sync) return _paymentSystemKeys.Keys.ToArray();
        }

        public string GetPaymentSystemKey(IPaymentType paymentType)
        {
            lock (_sync) return _paymentSystemKeys.TryGetValue(paymentType, out var key) ? key : null;
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            var key = paymentProcessor.PaymentSystemKey;
            lock (_sync) _processors.Add(key, paymentProcessor);
            return Disposable.Create(() => { lock (_sync) _processors.Remove(key); });
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            lock (_sync) ((EditSession)editSession).Changes.ForEach(change => change());
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            lock (_sync) ((Order)order).Items.RemoveAll(item => item.Id == paymentItem.Id);
        }

        private sealed class EditSession : IEditSession
        {
            internal readonly List<Action> Changes = new();

            public IPaymentItem AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, IPointOfSale pointOfSale)
            {
                var payment = new PaymentItem { Type = paymentType, Sum = sum };
                Changes.Add(() => ((Order)order).Items.Add(payment));
                return payment;
            }

            public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal sumWithTips, IPaymentItem paymentItem, IOrder order)
                => Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);

            public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order)
                => Changes.Add(() => ((Order)order).ExternalData[key] = value);
        }

        /// <summary>
        /// Each order here is one live object, so an IOrder a caller holds reflects later status,
        /// close time and payment changes. iikoFront instead hands out snapshots that keep the
        /// state they were read with.
        /// </summary>
        private sealed class Order : IOrder
        {
            private readonly object _sync;
            internal readonly List<PaymentItem> Items = new();
            internal readonly Dictionary<string, string> ExternalData = new();
            public Order(object sync) => _sync = sync;
            public Guid Id { get; } = Guid.NewGuid();
            public int Number { get; set; }
            public decimal ResultSum { get; set; }
            public IReadOnlyList<Guid> CustomerIds { get; set; }
            public IReadOnlyList<IPaymentItem> Payments { get { lock (_sync) return Items.ToArray(); } }
            public OrderStatus Status { get; set; }
            public DateTime? CloseTime { get; set; }
            public Guid? LastChangedTerminalId { get; set; }
        }

        private sealed class PaymentItem : IPaymentItem
        {
            public Guid Id { get; } = Guid.NewGuid();
            public IPaymentType Type { get; set; }
            public decimal Sum { get; set; }
            public PaymentStatus Status { get; set; }
        }

        private sealed class PaymentType : IPaymentType
        {
            public Guid Id { get; } = Guid.NewGuid();
            public string Name { get; set; }
        }

        private sealed class Entity : ITerminal, ITerminalsGroup
        {
            public Guid Id { get; } = Guid.NewGuid();
        }

        private sealed class Credentials : ICredentials { }
    }
}
