/*
 * A WPF user control for a Dejavoo configuration view model. Each text input is two-way bound to
 * the view model, and the terminal list and buttons are wired to its collection and commands. All
 * bindings are created in BindView only when the control is activated, and are disposed together
 * through the shared CompositeDisposable when it deactivates.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Plugin.App.Models;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Converters;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Splat;

namespace Plugin.App.Wpf.Views;

/// <summary>
/// Interaction logic for DejavooConfiguratorView.xaml
/// </summary>
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class DejavooConfiguratorView : UserControl, IViewFor<DejavooConfiguratorViewModel>
{
    /// <summary>
    /// Registered with no metadata, so the default value is null until a view model is assigned.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(DejavooConfiguratorViewModel),
        typeof(DejavooConfiguratorView));
        
    public DejavooConfiguratorView()
    {
        InitializeComponent();
        // BindView runs on each activation, so bindings exist only while the control is active and
        // are rebuilt if it is activated again.
        this.WhenActivated(BindView);
        // The theme is applied only when a ResourceService is registered with Splat; otherwise the
        // null-conditional calls make this a no-op.
        Locator.Current?.GetService<ResourceService>()?.SetTheme(this.Resources);
    }

    #region ViewModel

    public DejavooConfiguratorViewModel ViewModel
    {
        get => (DejavooConfiguratorViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        // Assigning an object of another type throws InvalidCastException, while null passes
        // through unchanged.
        set => ViewModel = (DejavooConfiguratorViewModel)value!;
    }
    #endregion

    private void BindView(CompositeDisposable disposable)
    {
        this.Bind(ViewModel, x => x.Server, x => x.ServerInput.Text).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.BucketName, x => x.BucketNameInput.Text).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.AccessKey, x => x.AccessKeyInput.Text).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.SecretKey, x => x.SecretKeyInput.Text).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.Tpn, x => x.TpnInput.Text).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.AuthKey, x => x.AuthKeyInput.Text).DisposeWith(disposable);

        // Every input gets the same ViewManager from the view model, and because these are two-way
        // bindings, a change on any input is written back to it.
        this.Bind(ViewModel, x => x.ViewManager, x => x.ServerInput.ViewManager).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.ViewManager, x => x.BucketNameInput.ViewManager).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.ViewManager, x => x.AccessKeyInput.ViewManager).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.ViewManager, x => x.SecretKeyInput.ViewManager).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.ViewManager, x => x.TpnInput.ViewManager).DisposeWith(disposable);
        this.Bind(ViewModel, x => x.ViewManager, x => x.AuthKeyInput.ViewManager).DisposeWith(disposable);
        
        this.OneWayBind(ViewModel, x => x.Terminals, x => x.TerminalList.ItemsSource).DisposeWith(disposable);
        
        // The view model's IsVisible is converted to a Visibility value for the inner
        // ConfigurationControl, not for the whole view.
        this.OneWayBind(
            ViewModel,
            x => x.IsVisible,
            x => x.ConfigurationControl.Visibility,
            new BoolToVisibilityConverter()).DisposeWith(disposable);
        
        this.BindCommand(ViewModel, x => x.OpenChequeConfigurationCommand, x => x.ChequeConfigurationButton).DisposeWith(disposable);
        this.BindCommand(ViewModel, x => x.AddTerminalCommand, x => x.AddTerminalButton).DisposeWith(disposable);
        this.BindCommand(ViewModel, x => x.SaveConfigCommand, x => x.ContinueButton).DisposeWith(disposable);
        
        // The control's own Visibility follows the save command's IsExecuting state through
        // TrueToHiddenConverter, so the whole view changes while a save runs.
        this.WhenAnyObservable(x => x.ViewModel!.SaveConfigCommand.IsExecuting)
            .BindTo(this, x => x.Visibility, vmToViewConverterOverride: new TrueToHiddenConverter())
            .DisposeWith(disposable);
        
        this.BindCommand(ViewModel, x => x.CloseCommand, x => x.CloseButton).DisposeWith(disposable);
    }
}
