// Stand-in for iikoFront's plug-in API (Resto.Front.Api): the members the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>What the host hands the plug-in; the host sets it before it creates the plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static ILog Log { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    /// <summary>The class the host creates; disposing it unloads the plug-in.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Error(string message, Exception exception);
    }

    public interface INotificationService
    {
        /// <summary>The cashier is going to the payment screen of the order.</summary>
        IObservable<(IOrder order, IOperationService operationService)> NavigatingToPaymentScreen { get; }
    }

    public interface IOperationService
    {
        ICredentials GetCredentials();
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        /// <summary>The host keeps no deleted orders and one terminal group, so both flags change nothing here.</summary>
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeOtherGroups);
        IOrder TryGetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        /// <summary>Disposing the result removes the registration.</summary>
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
    }

    /// <summary>Changes collected for one submit; nothing changes before SubmitChanges.</summary>
    public interface IEditSession
    {
        IPaymentItem AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, IPointOfSale pointOfSale);
        void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal sumWithTips, IPaymentItem paymentItem, IOrder order);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IOrder GetOrderById(this IOperationService operationService, Guid orderId)
            => operationService.TryGetOrderById(orderId) ?? throw new Exceptions.EntityNotFoundException($"Order {orderId} not found.");
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception { public EntityNotFoundException(string message) : base(message) { } }
    public class EntityModifiedException : Exception { public EntityModifiedException(string message) : base(message) { } }
    public class ConstraintViolationException : Exception { public ConstraintViolationException(string message) : base(message) { } }
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }
    public class PaymentActionFailedException : Exception { public PaymentActionFailedException(string message) : base(message) { } }
}
