/*
 * Lets the user edit the Dejavoo plugin settings. The constructor copies the stored config into
 * reactive properties, a terminal collection and a private tip-values field. The commands then
 * work on that working state: adding a terminal checks it on the server first, the cheque dialog
 * writes new tip values back through a callback, and saving copies everything into the config and
 * closes the window. Exceptions from three of the commands are merged into one subscription that
 * logs them and shows a popup. HostScreen must be an AppRouterScreen, because closing the window
 * and setting the dialog owner both cast to it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Clients.Dejavoo.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services.Configs;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
public class DejavooConfiguratorViewModel : ReactiveObject, Splat.IEnableLogger, IRoutableViewModel
{
    /// <summary>
    /// Holds the subscription that sends command exceptions to the log and the popup.
    /// </summary>
    private readonly CompositeDisposable _disposables;

    private readonly ILogger _logger;

    private readonly DejavooConfigurationService _configurationService;

    private readonly ICommonClient _commonClient;

    /// <summary>
    /// Working copy of the tip percentages. The cheque dialog callback replaces it, but it reaches
    /// the config only in SaveConfig, so closing without saving discards it.
    /// </summary>
    private ChequeTipValues _tipValues;

    [Reactive]
    public string Server { get; set; }

    [Reactive]
    public string BucketName { get; set; }

    [Reactive]
    public string AccessKey { get; set; }

    [Reactive]
    public string SecretKey { get; set; }

    /// <summary>
    /// Tpn and AuthKey are entry fields for the next terminal to add. They are not loaded from the
    /// config, so they start as null.
    /// </summary>
    [Reactive]
    public string Tpn { get; set; }

    [Reactive]
    public string AuthKey { get; set; }

    [Reactive]
    public bool IsVisible { get; set; } = true;

    [Reactive]
    public ObservableCollection<DejavooTerminal> Terminals { get; set; }

    public DejavooConfiguratorViewModel(
        ILogger logger,
        IScreen screen,
        DejavooConfigurationService configurationService,
        ICommonClient commonClient,
        IViewManager viewManager)
    {
        _logger = logger;
        HostScreen = screen;
        ViewManager = viewManager;
        _configurationService = configurationService;
        _commonClient = commonClient;

        var config = _configurationService.Get();
        Server = config.Server;
        BucketName = config.BucketName;
        AccessKey = config.AccessKey;
        SecretKey = config.SecretKey;
        // A config with no terminal array gives an empty list, so Add works without a null check.
        Terminals = new ObservableCollection<DejavooTerminal>(config.Terminals ?? Enumerable.Empty<DejavooTerminal>());
        _tipValues = config.TipValues;

        OpenChequeConfigurationCommand = ReactiveCommand.Create(OpenChequeConfiguration);
        // The command can run only when both Tpn and AuthKey have non-blank text. This is why
        // AddTerminal can call Trim on them without a null check.
        AddTerminalCommand = ReactiveCommand.Create(
            AddTerminal,
            this.WhenAnyValue(x => x.Tpn, x => x.AuthKey, (tpn, authKey) => !string.IsNullOrWhiteSpace(tpn) && !string.IsNullOrWhiteSpace(authKey)));
        SaveConfigCommand = ReactiveCommand.Create(SaveConfig);
        CloseCommand = ReactiveCommand.Create(((AppRouterScreen)HostScreen).View.Close);

        var disposable = new CompositeDisposable();

        // ReactiveCommand sends exceptions from its action to ThrownExceptions instead of
        // rethrowing them. When ViewManager is null, the error is only logged.
        disposable.Add(AddTerminalCommand.ThrownExceptions.Merge(SaveConfigCommand.ThrownExceptions).Merge(OpenChequeConfigurationCommand.ThrownExceptions)
            .Subscribe(ex =>
            {
                _logger.Error(ex, ex.Message);
                ViewManager?.ShowOkPopup("Dejavoo", ex.Message);
            }));

        _disposables = disposable;
    }

    public string UrlPathSegment => "DejavooConfiguratorView";

    public IScreen HostScreen { get; }

    public IViewManager ViewManager { get; }

    /// <summary>
    /// Настройки чаевых в чеке (в отдельном окне).
    /// </summary>
    public ReactiveCommand<Unit, Unit> OpenChequeConfigurationCommand { get; }

    /// <summary>
    /// Проверка терминала (TerminalStatus) и добавление в список.
    /// </summary>
    public ReactiveCommand<Unit, Unit> AddTerminalCommand { get; }

    public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    private void OpenChequeConfiguration()
    {
        var screen = new AppRouterScreen();
        // Navigation runs first so the child window already has its content. ShowDialog then
        // blocks until that window closes, and any tip values chosen have already reached
        // _tipValues through the callback.
        screen.Router.Navigate
            .Execute(new ChequeConfiguratorViewModel(_logger, screen, tipValues => _tipValues = tipValues, _tipValues, ViewManager))
            .Subscribe();
        screen.View.Owner = ((AppRouterScreen)HostScreen).View;
        screen.View.ShowDialog();
    }

    private void AddTerminal()
    {
        // The status check uses the Server value currently typed in, which may not be saved yet.
        var tpn = Tpn.Trim();
        var response = _commonClient.TerminalStatus(Server, AuthKey.Trim(), tpn);
        var generalData = response.Data?.GeneralResponse;
        // A terminal is accepted only when the call succeeds and ResultCode is "0". A missing
        // GeneralResponse gives null, which is not "0", so it counts as a failure. The message
        // prefers DetailedMessage and falls back to ErrorMessage.
        if (!response.IsSuccessful || generalData?.ResultCode != "0")
        {
            var message = $"Terminal {tpn} is not available. {generalData?.DetailedMessage ?? response.ErrorMessage}";
            _logger.Information("[{ActionName}] {Message}", nameof(AddTerminal), message);
            ViewManager?.ShowOkPopup("Dejavoo", message);
            return;
        }

        // The first terminal added to a list with no main terminal gets IsMain true. Every later
        // terminal gets false, because one main terminal already exists.
        Terminals.Add(new DejavooTerminal
        {
            Tpn = tpn,
            AuthKey = AuthKey.Trim(),
            MerchantNumber = 1,
            IsMain = !Terminals.Any(item => item.IsMain),
        });

        // Clearing both fields turns off AddTerminalCommand again through its can-execute
        // condition.
        Tpn = string.Empty;
        AuthKey = string.Empty;
    }

    private void SaveConfig()
    {
        // The config object comes from Get, so it is the cached instance and fields not shown here
        // are kept. The assignments below change that shared instance even before Save writes it.
        var config = _configurationService.Get();
        config.Server = Server;
        config.BucketName = BucketName;
        config.AccessKey = AccessKey;
        config.SecretKey = SecretKey;
        // ToArray stores a snapshot, so later edits to the observable collection do not change the
        // saved config.
        config.Terminals = Terminals.ToArray();
        config.TipValues = _tipValues;

        _configurationService.Save(config);
        _logger.Information("[{ActionName}] Dejavoo settings were saved.", nameof(SaveConfig));

        ((AppRouterScreen)HostScreen).View.Close();
    }
}
}
