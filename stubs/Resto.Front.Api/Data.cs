// Stand-in for iikoFront's plug-in API (Resto.Front.Api): the data types the plug-in reads.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Closed }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        decimal ResultSum { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        OrderStatus Status { get; }
        DateTime? CloseTime { get; }
        Guid? LastChangedTerminalId { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentStatus { NotProcessed, Processed }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
    }

    public interface IPaymentDataContext { }

    public sealed class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal { Guid Id { get; } }
    public interface ITerminalsGroup { Guid Id { get; } }
    public interface IPointOfSale { }
    public interface IReceiptPrinter { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { }
    public interface ICredentials { }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager { }
}
