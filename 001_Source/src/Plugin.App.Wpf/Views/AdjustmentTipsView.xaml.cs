/*
 * Code-behind for the tip adjustment view. Each time the view is activated it binds the payment
 * list, the card search input, the tip text, the keypad, the command buttons and the status panel
 * to the view model. Every binding is added to the activation disposable, so all of them are
 * released when the view is deactivated. The plugin theme is merged into the control's resources
 * once, at construction.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views
{
    /// <summary>
    /// Interaction logic for AdjustmentTipsView.xaml
    /// </summary>
    public partial class AdjustmentTipsView : UserControl, IViewFor<AdjustmentTipsViewModel>
    {
        /// <summary>
        /// The ViewModel is a dependency property so that AppRouterScreen and WPF bindings can set
        /// it and observe it.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(AdjustmentTipsViewModel), typeof(AdjustmentTipsView));

        public AdjustmentTipsView()
        {
            InitializeComponent();

            this.WhenActivated(disposable =>
            {
                // The list shows AllPayments while CardCode is blank or SearchedPayments is null,
                // and shows SearchedPayments otherwise. For example, CardCode "1234" with a search
                // result set shows only the search result.
                this.WhenAnyValue(x => x.ViewModel.CardCode, x => x.ViewModel.AllPayments, x => x.ViewModel.SearchedPayments,
                        (card, all, searched) => string.IsNullOrWhiteSpace(card) || searched == null ? all : searched)
                    .BindTo(this, x => x.PaymentList.ItemsSource)
                    .DisposeWith(disposable);
                this.Bind(ViewModel, x => x.SelectedPayment, x => x.PaymentList.SelectedItem).DisposeWith(disposable);

                this.Bind(ViewModel, x => x.CardCode, x => x.CardInput.Text).DisposeWith(disposable);
                // Passing ViewManager lets the card input open the on-screen keyboard. Without it,
                // the input behaves as a plain TextBox.
                this.OneWayBind(ViewModel, x => x.ViewManager, x => x.CardInput.ViewManager).DisposeWith(disposable);
                // The tip is formatted with two decimals, so a value of 3.5 shows as "Tip: $3.50".
                this.OneWayBind(ViewModel, x => x.Tips, x => x.TipsText.Text, tips => $"Tip: ${tips:F2}").DisposeWith(disposable);

                // The keypad gets the view model itself as its DataContext, so its XAML can bind
                // directly to view-model members.
                this.OneWayBind(ViewModel, x => x, x => x.Keypad.DataContext).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.KeyboardBackspaceCommand, x => x.BackspaceButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.KeyboardClearCommand, x => x.ClearButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.AdjustTipsCommand, x => x.AdjustTipsButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);

                this.OneWayBind(ViewModel, x => x.StatusText, x => x.StatusTextBlock.Text).DisposeWith(disposable);
                this.OneWayBind(ViewModel, x => x.StatusState, x => x.StatusPanel.Background, ToBrush).DisposeWith(disposable);
            });

            // If the Locator has no ResourceService, the view keeps the default WPF styles.
            Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
        }

        public AdjustmentTipsViewModel ViewModel
        {
            get => (AdjustmentTipsViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (AdjustmentTipsViewModel)value;
        }

        /// <summary>
        /// Default and any value not listed here give a transparent background.
        /// </summary>
        private static Brush ToBrush(StatusPanelState state)
        {
            switch (state)
            {
                case StatusPanelState.Correct:
                    return Brushes.LightGreen;
                case StatusPanelState.Warning:
                    return Brushes.Khaki;
                case StatusPanelState.Error:
                    return Brushes.LightCoral;
                default:
                    return Brushes.Transparent;
            }
        }
    }
}
