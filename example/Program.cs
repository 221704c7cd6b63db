// Does iikoFront's part for the plug-in: the in-memory host, one order, and the cashier's steps.
// Usage: YooKassa.Example.exe <QR payload> <order sum> refund|cancel
using System;
using System.Globalization;
using System.Threading;
using Autofac;
using Resto.Front.Api.InMemory;
using YooKassa.Sdk;
using YooKassa.Sdk.Interfaces;
using YooKassa.Sdk.Processors;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 3 || args[2] is not ("refund" or "cancel"))
        {
            Console.Error.WriteLine("usage: YooKassa.Example.exe <QR payload> <order sum> refund|cancel");
            return 2;
        }

        var sum = decimal.Parse(args[1], CultureInfo.InvariantCulture);
        var front = new InMemoryFront().Install();
        var paymentType = front.AddPaymentType("YooKassa", "YooKassaPayment");
        using var plugin = new YooKassaPlugin();
        var processor = front.GetPaymentProcessor("YooKassaPayment");
        var container = Plugin.Sdk.Wpf.PluginContext.Container;

        // The cashier opens the payment screen and adds a YooKassa payment for the sum.
        var order = front.AddOrder(1, sum, Guid.NewGuid());
        var payment = front.AddPayment(order, paymentType, sum);

        // The scan window is WPF, which Mono lacks: the payload goes where a scanned value goes in CollectData.
        var token = container.Resolve<TransformerProcessor>().Process(args[0]);
        if (string.IsNullOrWhiteSpace(token))
        {
            Console.WriteLine("Отсутствует платежный токен");
            return 1;
        }

        container.Resolve<IYooKassaTokenService>().AddToken(order, token, front);

        if (!Step("data collected", () => processor.CollectData(order.Id, paymentType.Id, null, null, null, null)) ||
            !Step("paid", () => processor.Pay(sum, order, payment, Guid.NewGuid(), null, null, front, null, null, null)))
            return 1;
        front.MarkPaymentsProcessed(order);

        if (args[2] == "cancel")
            return Step("cancelled", () => processor.EmergencyCancelPayment(sum, order.Id, paymentType.Id, Guid.NewGuid(), null, null, null, null, null)) ? 0 : 1;

        front.CloseOrder(order);
        var paymentService = container.Resolve<IYooKassaPaymentService>();
        if (!SpinWait.SpinUntil(() => paymentService.IsConfirmed(order), TimeSpan.FromSeconds(30)))
        {
            Console.WriteLine("not confirmed within 30 s");
            return 1;
        }

        Console.WriteLine("confirmed");
        return Step("refunded", () => processor.ReturnPayment(sum, order.Id, paymentType.Id, Guid.NewGuid(), null, null, null, null, null)) ? 0 : 1;
    }

    /// <summary>Prints the step's result, or the exception's message when it fails.</summary>
    private static bool Step(string result, Action step)
    {
        try
        {
            step();
            Console.WriteLine(result);
            return true;
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception.Message);
            return false;
        }
    }
}
