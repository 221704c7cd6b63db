/*
 * Declares two dialogs, one returning a bool and one a string.
 */
namespace YooKassa.Sdk.Interfaces
{
    public interface IYooKassaViewService
    {
        bool ShowPaymentConfirmView();
        string ShowScanRequestHandlingView();
    }
}
