/*
 * Lets the user edit three tip values (lowest, middle, highest) as text, starting from the
 * ChequeTipValues passed in. Confirm stays disabled until each text parses as a whole number from
 * 0 to 100. Confirming writes the numbers into the tip values, passes them to the supplied
 * callback, and closes the window. The Load command, run once during construction, only maximizes
 * the window.
 */
using System;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Plugin.App.Models;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
public class ChequeConfiguratorViewModel : ReactiveObject, Splat.IEnableLogger, IRoutableViewModel
{
    private readonly CompositeDisposable _disposables;

    private readonly ILogger _logger;

    /// <summary>
    /// Called on confirm with the updated tip values.
    /// </summary>
    private readonly Action<ChequeTipValues> _setTipValues;
    private ChequeTipValues _tipValues;

    [Reactive]
    public string HighestTip { get; set; }

    [Reactive]
    public string MiddleTip { get; set; }

    [Reactive]
    public string LowestTip { get; set; }

    [Reactive]
    public ChequeTipValues TipValues { get; set; }

    public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

    public ChequeConfiguratorViewModel(
        ILogger logger,
        IScreen screen,
        Action<ChequeTipValues> setTipValues,
        ChequeTipValues tipValues,
        IViewManager viewManager)
    {
        HostScreen = screen;
        ViewManager = viewManager;
        _setTipValues = setTipValues;
        _tipValues = tipValues;
        _logger = logger;
        
        // Shows the supplied values as text; edits stay in these strings until Confirm converts
        // them back.
        LowestTip = _tipValues.TipLowest.ToString();
        MiddleTip = _tipValues.TipMiddle.ToString();
        HighestTip = _tipValues.TipHighest.ToString();
        
        LoadCommand = ReactiveCommand.CreateFromObservable(Load);
        ConfirmCommand = ReactiveCommand.CreateFromObservable(Confirm, CanConfirmObservable);
        
        var disposable = new CompositeDisposable();

        // Failures of either command are only logged.
        disposable.Add(LoadCommand.ThrownExceptions.Subscribe(ex =>
        {
            _logger.Error(ex, ex.Message);
        }));

        disposable.Add(ConfirmCommand.ThrownExceptions.Subscribe(ex =>
        {
            _logger.Error(ex, ex.Message);
        }));

        _disposables = disposable;

        LoadCommand.Execute().RunAsync(CancellationToken.None);
    }

    public string UrlPathSegment => "DejavooConfiguratorView";

    public IObservable<bool> CanConfirmObservable
    {
        get
        {
            // Re-evaluated whenever any of the three texts changes. "15", "0" and "100" pass,
            // while "101", "-1", an empty string or "7.5" keep Confirm disabled.
            return this.WhenAnyValue(
                    x => x.LowestTip,
                    x => x.MiddleTip,
                    x => x.HighestTip)
                .Select(x =>
                {
                    var isTryParseLower = int.TryParse(x.Item1, out int resultLower);
                    var isCorrectValueLower = isTryParseLower ? ((resultLower >= 0) && (resultLower <= 100)) : false;

                    var isTryParseMiddle = int.TryParse(x.Item2, out int resultMiddle);
                    var isCorrectValueMiddle = isTryParseMiddle ? ((resultMiddle >= 0) && (resultMiddle <= 100)) : false;

                    var isTryParseHigh = int.TryParse(x.Item3, out int resultHigh);
                    var isCorrectValueHigh = isTryParseHigh ? ((resultHigh >= 0) && (resultHigh <= 100)) : false;

                    return isCorrectValueLower && isCorrectValueMiddle && isCorrectValueHigh;
                })
                ;
        }
    }

    public IScreen HostScreen { get; }
        
    public IViewManager ViewManager { get; }

    public ICommand RemoveTerminalCommand { get; }

    public ReactiveCommand<Unit, Unit> LoadCommand { get; }

    /// <summary>
    /// Подтверждение настроек чаевых
    /// </summary>
    public ReactiveCommand<Unit, Unit> ConfirmCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand => ReactiveCommand.Create(
        ((AppRouterScreen)HostScreen).View.Close);

    /// <summary>
    /// Only maximizes the window, on the main-thread scheduler because it touches the view.
    /// </summary>
    private IObservable<Unit> Load()
    {
        return Observable.Start(() =>
        {
            ((AppRouterScreen)HostScreen).View.WindowState = WindowState.Maximized;
        }, RxApp.MainThreadScheduler);
    }
        
    private IObservable<Unit> Confirm()
    {
        // The body runs in a task started by Task.Factory.StartNew, so the window is closed
        // through the view's Dispatcher.
        return Observable.StartAsync(() => System.Threading.Tasks.Task.Factory.StartNew(() =>
        {
            // These texts are the ones the can-confirm check has parsed as integers from 0 to 100.
            _tipValues.TipLowest = Convert.ToInt32(LowestTip);
            _tipValues.TipMiddle = Convert.ToInt32(MiddleTip);
            _tipValues.TipHighest = Convert.ToInt32(HighestTip);

            _setTipValues(_tipValues);

            Dispatcher.Invoke(() => ((AppRouterScreen)HostScreen).View.Close());
        }), RxApp.MainThreadScheduler);
    }
}
}
