/*
 * Code-behind for the payment confirmation view that links it to PaymentConfirmViewModel through
 * ReactiveUI. On each activation it waits for the first non-null ViewModel and calls its Activate
 * with the activation's disposables. Only then does it bind the Confirm and Cancel buttons to the
 * commands. ViewModel is stored in a WPF dependency property and exposed both typed and through
 * the untyped IViewFor interface.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using YooKassa.Sdk.Wpf.ViewModels;

namespace YooKassa.Sdk.Wpf.Views
{
    /// <inheritdoc cref="UserControl" />
    /// <inheritdoc cref="IViewFor&lt;TViewModel&gt;" />
    /// <summary>
    /// Логика взаимодействия для PaymentConfirmView.xaml
    /// </summary>
    public partial class PaymentConfirmView : IViewFor<PaymentConfirmViewModel>
    {
        /// <inheritdoc />
        public PaymentConfirmView()
        {
            InitializeComponent();

            this
               .WhenActivated(
                    disp =>
                    {
                        // Take(1) means a ViewModel swapped in later during the same activation is
                        // not activated or bound.
                        this
                           .WhenAnyValue(view => view.ViewModel)
                           .Where(viewModel => viewModel != null)
                           .Take(1)
                           .Subscribe(
                                viewModel =>
                                {
                                    // Activate must run before BindCommand, since the commands are
                                    // null until it creates them.
                                    viewModel.Activate(disp);

                                    this
                                       .BindCommand(
                                            viewModel,
                                            vm => vm.ConfirmCommand,
                                            view => view.ConfirmButton)
                                       .DisposeWith(disp);

                                    this
                                       .BindCommand(
                                            viewModel,
                                            vm => vm.CancelCommand,
                                            view => view.CancelButton)
                                       .DisposeWith(disp);
                                })
                           .DisposeWith(disp);
                    });
        }

        /// <inheritdoc />
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                nameof(ViewModel),
                typeof(PaymentConfirmViewModel),
                typeof(PaymentConfirmView));

        /// <inheritdoc />
        public PaymentConfirmViewModel ViewModel
        {
            // The value is kept in ViewModelProperty, so WPF bindings and WhenAnyValue both see
            // changes made through this setter.
            get => (PaymentConfirmViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <inheritdoc />
        object IViewFor.ViewModel
        {
            get => ViewModel;
            // A value of any other type makes this cast throw InvalidCastException; null is
            // accepted.
            set => ViewModel = (PaymentConfirmViewModel)value;
        }
    }
}
