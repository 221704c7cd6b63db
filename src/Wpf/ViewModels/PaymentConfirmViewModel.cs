/*
 * Backs the window that asks the user to confirm or cancel a payment. It reports the answer
 * through the onPaymentChoice callback given at construction. The commands exist only after the
 * view calls Activate. Either command runs Finish, which calls the callback and closes the host
 * window on its dispatcher.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;

namespace YooKassa.Sdk.Wpf.ViewModels
{
    /// <summary>
    /// Модель представления окна подтверждения оплаты от пользователя.
    /// </summary>
    public class PaymentConfirmViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly Action<bool> _onPaymentChoice;

        /// <summary>
        /// Конструктор модели представления.
        /// </summary>
        public PaymentConfirmViewModel(
            IScreen screen,
            Action<bool> onPaymentChoice)
        {
            HostScreen = screen;
            _onPaymentChoice = onPaymentChoice;
        }

        /// <inheritdoc />
        public string UrlPathSegment { get; } = nameof(PaymentConfirmViewModel);

        /// <inheritdoc />
        public IScreen HostScreen { get; }

        /// <summary>
        /// Команда подтверждения.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ConfirmCommand { get; private set; }
        
        /// <summary>
        /// Команда отмены.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CancelCommand { get; private set; }

        /// <summary>
        /// Подписка на получение сигнала.
        /// </summary>
        public void Activate(CompositeDisposable disposables)
        {
            // Both commands are created here rather than in the constructor and are disposed with
            // the activation's disposables, so they stay null until Activate runs.
            ConfirmCommand = ReactiveCommand
                .Create(() => Finish(true))
                .DisposeWith(disposables);
            CancelCommand = ReactiveCommand
                .Create(() => Finish(false))
                .DisposeWith(disposables);
        }

        /// <summary>
        /// HostScreen must be an AppRouterScreen; any other IScreen makes the cast throw.
        /// </summary>
        private void Finish(bool confirmed)
        {
            var screen = (AppRouterScreen)HostScreen;
            screen.View.Dispatcher.Invoke(() =>
            {
                // The callback runs before Close, so the caller receives the choice while the
                // window is still open.
                _onPaymentChoice(confirmed);
                screen.View.Close();
            });
        }
    }
}
