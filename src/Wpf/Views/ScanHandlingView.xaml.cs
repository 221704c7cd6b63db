/*
 * Code-behind for the scan-waiting view that links it to ScanHandlingViewModel. On each activation
 * it takes the first non-null ViewModel, calls Activate with the activation's disposables, and
 * binds CloseButton to CloseCommand. Deactivation disposes the command, the binding and the view
 * model's scan subscription together.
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
    public partial class ScanHandlingView : IViewFor<ScanHandlingViewModel>
    {
        /// <inheritdoc />
        public ScanHandlingView()
        {
            InitializeComponent();

            this
               .WhenActivated(
                    disp =>
                    {
                        this
                           .WhenAnyValue(view => view.ViewModel)
                           .Where(viewModel => viewModel != null)
                           .Take(1)
                           .Subscribe(
                                viewModel =>
                                {
                                    // Activation has to come first because CloseCommand is only
                                    // assigned inside Activate.
                                    viewModel.Activate(disp);

                                    this
                                       .BindCommand(
                                            viewModel,
                                            vm => vm.CloseCommand,
                                            view => view.CloseButton)
                                       .DisposeWith(disp);
                                })
                           .DisposeWith(disp);
                    });
        }

        /// <inheritdoc />
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                nameof(ViewModel),
                typeof(ScanHandlingViewModel),
                typeof(ScanHandlingView));

        /// <inheritdoc />
        public ScanHandlingViewModel ViewModel
        {
            // The view model is stored in ViewModelProperty, which WhenAnyValue above observes.
            get => (ScanHandlingViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <inheritdoc />
        object IViewFor.ViewModel
        {
            get => ViewModel;
            // The cast throws for an object that is not a ScanHandlingViewModel.
            set => ViewModel = (ScanHandlingViewModel)value;
        }
    }
}
