/*
 * Shows two dialogs and turns their callbacks into return values: a confirmation flag and a
 * scanned string. Each passes a local callback to the view model as a named constructor parameter.
 * The result is read after ShowDialog returns, so it defaults to false or null unless the callback
 * ran.
 */
using Autofac;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using YooKassa.Sdk.Interfaces;
using YooKassa.Sdk.Wpf.ViewModels;

namespace YooKassa.Sdk.Services;

/// <summary>Сервис для View.</summary>
public sealed class YooKassaViewService : IYooKassaViewService
{
    private readonly IDialogService _dialogService;

    public YooKassaViewService(IDialogService dialogService)
    {
        _dialogService = dialogService;
    }

    public bool ShowPaymentConfirmView()
    {
        var confirmed = false;
        void OnPaymentChoice(bool value) => confirmed = value;
        // The parameter name must match the view model's constructor parameter for the callback to
        // be injected.
        _dialogService.ShowDialog<PaymentConfirmViewModel>(ProcessAttachingType.ProcessActiveWindow, returnAs: null,
            new NamedParameter("onPaymentChoice", (System.Action<bool>)OnPaymentChoice));

        return confirmed;
    }

    public string? ShowScanRequestHandlingView()
    {
        string? scanValue = null;
        void OnScanValue(string? value) => scanValue = value;
        _dialogService.ShowDialog<ScanHandlingViewModel>(ProcessAttachingType.ProcessActiveWindow, returnAs: null,
            new NamedParameter("scanValue", (System.Action<string?>)OnScanValue));
        return scanValue;
    }
}
