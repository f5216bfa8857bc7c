/*
 * A WPF view that edits three tip values, a low, a middle and a high, in text inputs. While the
 * view is active, Continue runs the view model's confirm command, Back runs its close command, and
 * confirming drives the view's visibility. A theme from a resource service is applied to the
 * view's resources.
 */
using System.Reactive.Disposables;
using System.Windows;
using ReactiveUI;
using Resto.Front.Api.UI;
using Splat;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Wpf.Views
{
    public partial class ChequeConfiguratorView : IViewFor<ChequeConfiguratorViewModel>
    {
        /// <summary>
        /// Registering ViewModel as a dependency property makes its changes observable, which the
        /// view-model-based bindings rely on.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(ChequeConfiguratorViewModel), typeof(ChequeConfiguratorView));
        
        public ChequeConfiguratorView()
        {
            this.InitializeComponent();
            
            // Bindings exist only while the view is activated and are disposed together on
            // deactivation.
            this.WhenActivated(disposable =>
            {
                this.Bind(ViewModel, x => x.LowestTip, x => x.TipLowInput.Text).DisposeWith(disposable);
                this.Bind(ViewModel, x => x.MiddleTip, x => x.TipMiddleInput.Text).DisposeWith(disposable);
                this.Bind(ViewModel, x => x.HighestTip, x => x.TipHighInput.Text).DisposeWith(disposable);
                
                // The same ViewManager instance is handed to all three inputs.
                this.Bind(ViewModel, x => x.ViewManager, x => x.TipLowInput.ViewManager).DisposeWith(disposable);
                this.Bind(ViewModel, x => x.ViewManager, x => x.TipMiddleInput.ViewManager).DisposeWith(disposable);
                this.Bind(ViewModel, x => x.ViewManager, x => x.TipHighInput.ViewManager).DisposeWith(disposable);

                this.BindCommand(ViewModel, x => x.ConfirmCommand, x => x.ContinueButton).DisposeWith(disposable);

                // TrueToHiddenConverter maps IsExecuting onto this view's Visibility while
                // confirmation runs.
                this.WhenAnyObservable(x => x.ViewModel.ConfirmCommand.IsExecuting)
                    .BindTo(this, x => x.Visibility, null, new TrueToHiddenConverter()).DisposeWith(disposable);
                this.BindCommand(ViewModel, x => x.CloseCommand, x => x.BackButton).DisposeWith(disposable);
            });

            // If no locator or ResourceService is available, theming is skipped without error.
            var resourceService = Locator.Current?.GetService<ResourceService>();
            resourceService?.SetTheme(this.Resources);
        }

        public ChequeConfiguratorViewModel ViewModel
        {
            get => (ChequeConfiguratorViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            // Assigning a non-null object of another type throws InvalidCastException.
            set => ViewModel = (ChequeConfiguratorViewModel)value;
        }
    }
}
