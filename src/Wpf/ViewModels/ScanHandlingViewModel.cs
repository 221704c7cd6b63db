/*
 * Backs the window that waits for a barcode scan and passes the scanned value to the scanValue
 * callback. Activate subscribes to the dialog service's BarcodeScanned stream and creates a close
 * command. The first scan, or the close button, ends the window. Both the subscription and the
 * command are tied to the disposables the view passes in.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using Serilog;

namespace YooKassa.Sdk.Wpf.ViewModels
{
    /// <summary>
    /// Модель представления окна ожидания сканирования.
    /// </summary>
    public class ScanHandlingViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly IDialogNotifyService _dialogNotifyService;
        private readonly Action<string> _scanValue;
        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор модели представления.
        /// </summary>
        public ScanHandlingViewModel(
            IDialogNotifyService dialogNotifyService,
            IScreen screen,
            ILogger logger,
            Action<string> scanValue)
        {
            HostScreen = screen;
            _dialogNotifyService = dialogNotifyService;
            _scanValue = scanValue;
            _logger = logger;
        }

        /// <inheritdoc />
        public string UrlPathSegment { get; } = nameof(ScanHandlingViewModel);

        /// <inheritdoc />
        public IScreen HostScreen { get; }

        /// <summary>
        /// Команда закрытия.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CloseCommand { get; private set; }

        /// <summary>
        /// Подписка на получение сигнала.
        /// </summary>
        public void Activate(CompositeDisposable disposables)
        {
            // HostScreen must be an AppRouterScreen for this cast and for the dispatcher used
            // below.
            var screen = (AppRouterScreen)HostScreen;
            // Closing through this command never calls _scanValue, so the caller receives no value
            // in that case.
            CloseCommand = ReactiveCommand
               .Create(() =>
                {
                    screen.View.Dispatcher.Invoke(() =>
                    {
                        screen.View.Close();
                    });
                })
               .DisposeWith(disposables);

            // ObserveOn marshals scans to the window's dispatcher so the callback and Close run on
            // the UI thread. Take(1) delivers at most one value, so a second scan is ignored.
            _dialogNotifyService
               .BarcodeScanned
               .ObserveOn(screen.View.Dispatcher)
               .Take(1)
               .Subscribe(
                    value =>
                    {
                        _scanValue(value);
                        screen.View.Close();
                    },
                    ex => _logger.Error(ex, "Ошибка получения результата сканирования."))
               .DisposeWith(disposables);
        }
    }
}
