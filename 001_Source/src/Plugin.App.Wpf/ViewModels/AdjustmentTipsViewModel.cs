/*
 * Drives a screen for adding tips to card payments from closed orders. Payments are loaded from
 * the payments service when the view model is built, filtered by typed card digits, and one is
 * picked to edit its tip. The same digit input feeds either the card search text or the tip
 * amount, depending on whether a payment is selected. Adjusting looks the order and payment up
 * again through the operation service and hands them to the terminal service. It then writes the
 * tip back to the local item and resets the form, with status text and a panel state reporting the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Wpf.Controls;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Wpf.ViewModels
{
public class AdjustmentTipsViewModel : ReactiveObject, Splat.IEnableLogger, IRoutableViewModel
{
    /// <summary>
    /// Keeps the subscriptions made in the constructor together in one disposable.
    /// </summary>
    private readonly CompositeDisposable _disposables;

    private readonly ILogger _logger;

    private readonly IDialogService _dialogService;

    private readonly IPaymentsService _paymentsTypeService;

    private readonly ITerminalService _terminalService;

    private readonly IOperationService _operationService;

    [Reactive]
    public string CardCode { get; set; }

    [Reactive]
    public decimal Tips { get; set; }

    [Reactive]
    public DejavooPayment SelectedPayment { get; set; }

    [Reactive]
    public string StatusText { get; set; }

    [Reactive]
    public StatusPanelState StatusState { get; set; }

    [Reactive]
    public ObservableCollection<DejavooPayment> AllPayments { get; set; } = null;

    [Reactive]
    public ObservableCollection<DejavooPayment> SearchedPayments { get; set; } = null;
    
    /// <summary>
    /// Reaches the WPF window's dispatcher through HostScreen, which has to be an AppRouterScreen
    /// for this to resolve.
    /// </summary>
    public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

    public AdjustmentTipsViewModel(
        ILogger logger, 
        IScreen screen, 
        IDialogService dialogService, 
        IDialogNotifyService notifyService, 
        IPaymentsService paymentsTypeService, 
        ITerminalService terminalService, 
        IOperationService operationService,
        IViewManager viewManager)
    {
        _logger = logger;
        HostScreen = screen;
        _dialogService = dialogService;
        _paymentsTypeService = paymentsTypeService;
        _terminalService = terminalService;
        _operationService = operationService;

        ViewManager = viewManager;

        LoadCommand = ReactiveCommand.CreateFromObservable(LoadObservable);

        var disposable = new CompositeDisposable();

        // Load failures are only logged; the status panel is not updated for them.
        disposable.Add(LoadCommand.ThrownExceptions.Subscribe(ex =>
        {
            _logger.Error(ex, ex.Message);
        }));

        // Search waits for a 500 ms pause in typing and needs at least two characters.
        // Observable.Start schedules Search as soon as it is called, so the search runs even
        // though the returned observable is not kept.
        disposable.Add(this.WhenAnyValue(x => x.CardCode)
            .Where(x => !string.IsNullOrWhiteSpace(x) && x.Length >= 2)
            .Throttle(TimeSpan.FromMilliseconds(500))
            .Subscribe(x => SearchObservable(x))
        );
        // Emptying the card text resets the form at once, without the throttle. This deselects any
        // payment and empties the search results.
        disposable.Add(this.WhenAnyValue(x => x.CardCode)
            .Where(x => string.IsNullOrWhiteSpace(x))
            .Subscribe(_ => ClearObservable())
        );

        // Selecting a payment shows its card digits and current tip, and the new card text re-runs
        // the search when it has two or more characters. Deselecting (null) resets both to empty
        // and zero.
        disposable.Add(
            this.WhenAnyValue(x => x.SelectedPayment)
                .Subscribe(x =>
                {
                    CardCode = x?.CardLast4 ?? string.Empty;
                    Tips = x?.Tip ?? 0;
                })
        );

        // Physical key presses from the notify service go to the same handlers as the on-screen
        // keypad.
        disposable.Add(notifyService.KeyDown.Subscribe(OnKeyDown));

        _disposables = disposable;

        // The command is enabled only while a payment is selected.
        AdjustTipsCommand = ReactiveCommand.CreateFromObservable(
            AdjustTips,
            this.WhenAnyValue(x => x.SelectedPayment).Select(x => x != null)
        );

        KeyboardEnterNumberCommand = ReactiveCommand.Create<string>(KeyboardEnterNumber);
        KeyboardBackspaceCommand = ReactiveCommand.Create(KeyboardBackspace);
        KeyboardClearCommand = ReactiveCommand.Create(KeyboardClear);
        
        // Loading starts as soon as the view model is built; the returned task is not awaited.
        LoadCommand.Execute().RunAsync(CancellationToken.None);
    }

    public string UrlPathSegment => "AdjustmentTipsViewModel";

    public IScreen HostScreen { get; }

    public IViewManager ViewManager { get; }

    public ReactiveCommand<string, Unit> KeyboardEnterNumberCommand { get; }

    public ReactiveCommand<Unit, Unit> KeyboardBackspaceCommand { get; }

    public ReactiveCommand<Unit, Unit> KeyboardClearCommand { get; }

    public ReactiveCommand<Unit, Unit> LoadCommand { get; }

    public ReactiveCommand<Unit, Unit> AdjustTipsCommand { get; }

    public ReactiveCommand<Unit, Unit> CloseCommand => ReactiveCommand.Create(
    ((AppRouterScreen)HostScreen).View.Close);

    private IObservable<Unit> LoadObservable()
    {
        // Load sets bound properties and the window state, so it is scheduled on the main-thread
        // scheduler.
        return Observable.Start(Load, RxApp.MainThreadScheduler);
    }

    private IObservable<Unit> SearchObservable(string card)
    {
        return Observable.Start(() => { Search(card); }, RxApp.MainThreadScheduler);
    }

    private IObservable<Unit> ClearObservable()
    {
        return Observable.Start(Clear, RxApp.MainThreadScheduler);
    }

    /// <summary>
    /// Resets the inputs and fills AllPayments from the service, turning a null result into an
    /// empty list. It then shows a warning or the default prompt and maximizes the window.
    /// </summary>
    private void Load()
    {
        CardCode = string.Empty;
        Tips = 0;

        var payments = _paymentsTypeService.GetDejavooPayments();
        AllPayments = new ObservableCollection<DejavooPayment>(payments ?? Enumerable.Empty<DejavooPayment>());
        if (!AllPayments.Any())
        {
            StatusState = StatusPanelState.Warning;
            StatusText = "No payments were found in closed orders for an authorized user.";
        }
        else
        {
            ClearStatus();
        }

        ((AppRouterScreen)HostScreen).View.WindowState = WindowState.Maximized;
    }

    private void Search(string card)
    {
        if (string.IsNullOrWhiteSpace(card))
        {
            ClearStatus();
            return;
        }

        if (card.Length < 2)
        {
            ClearStatus();
            return;
        }
        // Matches any payment whose last-four digits contain the typed text anywhere, e.g. "23"
        // matches both 1234 and 2301. Each search replaces SearchedPayments with a new collection.
        var filteredList = AllPayments?.Where(item => item.CardLast4.Contains(card)) ?? Enumerable.Empty<DejavooPayment>();
        SearchedPayments = new ObservableCollection<DejavooPayment>(filteredList);

        if (!SearchedPayments.Any())
        {
            StatusState = StatusPanelState.Warning;
            StatusText = $"Search for {card} returned no results.";

            _logger.Information("[DEBUG][{ActionName}] Card:{Card}", nameof(Search), card);
        }
        else
        {
            ClearStatus();
        }
    }

    /// <summary>
    /// Clears the selected item's IsSelect flag before dropping the selection, then empties the
    /// card text and current results; AllPayments is kept.
    /// </summary>
    private void Clear()
    {
        Tips = 0;
        if (SelectedPayment != null)
        {
            SelectedPayment.IsSelect = false;
            SelectedPayment = null;
        }
        CardCode = string.Empty;
        SearchedPayments?.Clear();
    }

    private IObservable<Unit> AdjustTips()
    {
        return Observable.Start(() =>
        {
            // Repeats the command's can-execute condition inside the action.
            if (SelectedPayment == null)
            {
                StatusState = StatusPanelState.Warning;
                StatusText = "To add a tip you need to select a payment.";
                return;
            }
            // Zero is accepted and cancels a tip; only negative amounts stop here.
            if (Tips < 0)
            {
                StatusState = StatusPanelState.Warning;
                StatusText = "To add a tip, you must specify a zero (to cancel a tip) or a positive amount.";
                return;
            }
            // A tip above 30% of the payment amount needs confirmation. On 50.00, a tip of 20.00
            // (ratio 0.4) asks, while 15.00 (exactly 0.3) does not.
            if (Tips / SelectedPayment.Amount > 0.3m)
            {
                var result = _dialogService.ShowYesNo("", $"Are you sure you want to proceed with the payment?\n" + $"Tip amount {Tips:F2}", "Yes", "No");
                // Brings the plugin window back to the front after the dialog, whatever the
                // answer.
                Dispatcher.Invoke(() => ((AppRouterScreen)HostScreen).View.Activate());

                if (!result)
                {
                    StatusState = StatusPanelState.Warning;
                    StatusText = "You refused to add a tip.";
                    return;
                }
            }
            // The order and payment are fetched again by id rather than taken from the cached
            // item, so a vanished order or payment is reported instead of adjusted.
            var order = _operationService.TryGetOrderById(SelectedPayment.OrderId);

            if (order == null)
            {
                StatusState = StatusPanelState.Error;
                StatusText = $"Order {SelectedPayment.OrderNumber} is no longer available. " +
                             $"Perhaps it was changed on another IikoFront terminal.";
                return;
            }

            var oldPayment = order.Payments.FirstOrDefault(item => item.Id == SelectedPayment.PaymentId);
            if (oldPayment == null)
            {
                StatusState = StatusPanelState.Error;
                StatusText = $"Payment {SelectedPayment.PaymentId} is no longer available. " +
                             $"Perhaps it was changed on another IikoFront terminal.";
                return;
            }

            try
            {
                // An exception from the terminal call skips straight to the catch, leaving the
                // local tip and the form as they were.
                _terminalService.AdjustTipToPayment(order, oldPayment, Tips, _operationService);

                // Copied before Clear, which nulls SelectedPayment and zeroes Tips.
                SelectedPayment.Tip = Tips;

                _logger.Information(
                    "[DEBUG][{ActionName}] OrderId:{OrderId} PaymentId:{PaymentId} PaymentSum:{PaymentSum} Tips:{Tips}",
                    nameof(AdjustTips), order.Id, oldPayment.Id, oldPayment.Sum, Tips);

                Clear();

                StatusState = StatusPanelState.Correct;
                StatusText =
                    "The tip was added successfully. If you need to add an additional tip, you can continue by selecting a new payment.";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);

                StatusState = StatusPanelState.Error;
                StatusText = "Failed to add tip. Something went wrong: " + ex.Message;
            }
        }, RxApp.MainThreadScheduler);
    }

    /// <summary>
    /// While nothing is selected, digits go to the card search text, up to four characters.
    /// Otherwise they go into the tip as cash-register style entry.
    /// </summary>
    private void KeyboardEnterNumber(string number)
    {
        if (SelectedPayment == null)
        {
            if (CardCode.Length < 4)
            {
                CardCode += number;
            }
        }
        else
        {
            // The tip stops taking digits once it reaches 10,000,000; non-numeric input is
            // ignored.
            if (Tips < 10000000 && decimal.TryParse(number, out decimal result))
            {
                // Shifts the existing digits left and adds the new one as cents. Starting at 0,
                // pressing "1" gives 0.01, then "2" gives 0.12, then "5" gives 1.25.
                Tips = Tips * 10 + (result / 100);
            }
        }

        ClearStatus();
        _logger.Information("[DEBUG][{ActionName}] Number:{Number}", nameof(KeyboardEnterNumber), number);
    }

    private void KeyboardBackspace()
    {
        if (SelectedPayment == null)
        {
            if (CardCode.Length > 0)
            {
                CardCode = CardCode.Remove(CardCode.Length - 1);
            }
        }
        else
        {
            if (Tips > 0)
            {
                // Undoes one cash-register digit through the text form. 1.25 formats as "1.25",
                // dropping the last character gives "1.2", and dividing by ten yields 0.12.
                var tipsStr = Tips.ToString("F2");

                var isTryParse = decimal.TryParse(tipsStr.Remove(tipsStr.Length - 1), out decimal tipsResult);

                if (isTryParse)
                {
                    Tips = tipsResult / 10;
                }
            }
        }
        ClearStatus();
        _logger.Information("[DEBUG][{ActionName}]", nameof(KeyboardBackspace));
    }

    private void KeyboardClear()
    {
        // Clears whichever field the keypad is currently editing.
        if (SelectedPayment == null)
        {
            CardCode = string.Empty;
        }
        else
        {
            Tips = 0;
        }

        ClearStatus();
        _logger.Information("[DEBUG][{ActionName}]", nameof(KeyboardClear));
    }
    
    /// <summary>
    /// Resets the panel to the default prompt; each keypad action calls this, so an earlier warning
    /// disappears on the next key.
    /// </summary>
    private void ClearStatus()
    {
        StatusState = StatusPanelState.Default;
        StatusText = "Select a payment to add a tip or use search.";
    }

    /// <summary>
    /// Only the main-row digit keys and Backspace are handled; other keys, including the numeric
    /// keypad, are ignored.
    /// </summary>
    private void OnKeyDown(KeyEventArgs args)
    {
        if (args.Key == Key.D0)
        {
            KeyboardEnterNumber("0");
        }
        if (args.Key == Key.D1)
        {
            KeyboardEnterNumber("1");
        }
        if (args.Key == Key.D2)
        {
            KeyboardEnterNumber("2");
        }
        if (args.Key == Key.D3)
        {
            KeyboardEnterNumber("3");
        }
        if (args.Key == Key.D4)
        {
            KeyboardEnterNumber("4");
        }
        if (args.Key == Key.D5)
        {
            KeyboardEnterNumber("5");
        }
        if (args.Key == Key.D6)
        {
            KeyboardEnterNumber("6");
        }
        if (args.Key == Key.D7)
        {
            KeyboardEnterNumber("7");
        }
        if (args.Key == Key.D8)
        {
            KeyboardEnterNumber("8");
        }
        if (args.Key == Key.D9)
        {
            KeyboardEnterNumber("9");
        }
        if (args.Key == Key.Back)
        {
            KeyboardBackspace();
        }
    }
}
}
