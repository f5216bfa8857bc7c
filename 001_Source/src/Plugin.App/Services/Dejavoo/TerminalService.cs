/*
 * Runs card payments through a payment terminal for the front-end order API: sales, returns, tip
 * adjustments, batch settlements and the matching of remote payment records to delivery orders.
 * Terminal settings come from the configuration service, and sales go through the terminal flagged
 * as main. Each sale result is serialized into the payment's custom data. Cancel, tip adjustment
 * and donation clean-up later read it back and match donations by its reference id. Tip and fee
 * amounts from the terminal become donations on the order, replaced rather than stacked by
 * UpdateDonation. Reference ids already sent for sale are kept in memory, so a repeated Pay for
 * the same payment asks for the earlier sale's status before charging again.
 */
namespace Plugin.App.Services.Dejavoo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Autofac.Features.Indexed;
    using App.Interfaces;
    using App.Models;
    using Clients.Dejavoo.Interfaces;
    using Clients.Dejavoo.Models;
    using Polly;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.Extensions;
    using RestSharp;
    using Sdk.Extensions;
    using Sdk.Services;
    using Serilog;

    /// <inheritdoc />
    public class TerminalService : ITerminalService
    {
        #region Fields

        private readonly ILogger _logger;
        /// <summary>
        /// RemotePay reads delivery orders and posts notifications through this field, but writes
        /// payments through the operation service passed in as its parameter. PaySilently and
        /// Cancel use this field for every order change.
        /// </summary>
        private readonly IOperationService _operationService;
        private readonly IPaymentClient _paymentClient;
        private readonly ICredentials _credentials;
        private readonly IPaymentsService _paymentsTypeService;
        private readonly IPrintService _printService;
        private readonly IRemotePaymentService _remotePaymentService;
        private readonly IReceiptFooterStorageService _footerStorageService;
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;

        /// <summary>
        /// Holds the reference ids for which this instance has sent a sale request. Entries are
        /// only ever added. GetCreateBodyAndSale checks them to decide whether to ask for an
        /// earlier sale's status before sending a new one.
        /// </summary>
        private readonly List<string> _sentReferenceIds;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor of the <see cref="TerminalService"/> class.
        /// </summary>
        public TerminalService(
            ILogger logger,
            ICredentials credentials,
            IOperationService operationService,
            IPaymentClient paymentClient,
            IPaymentsService paymentsTypeService,
            IPrintService printService,
            IRemotePaymentService remotePaymentService,
            IReceiptFooterStorageService footerStorageService,
            BaseConfigurationService<DejavooConfig> configurationService)
        {
            _logger = logger;
            _operationService = operationService;
            _paymentClient = paymentClient;
            _credentials = credentials;
            _paymentsTypeService = paymentsTypeService;
            _printService = printService;
            _remotePaymentService = remotePaymentService;
            _footerStorageService = footerStorageService;
            _configurationService = configurationService;

            _sentReferenceIds = new List<string>();
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        public void RemotePay(IOperationService operationService)
        {
            // Any of these types may be null. UpdateDonation throws for a null tips or fee type
            // even when the amount is zero, because its delete path also rejects a null type.
            // Inside the loop that exception lands in the general catch and marks the remote
            // payment failed.
            var cardPaymentType = _paymentsTypeService.GetCardType();
            var tipsPaymentType = _paymentsTypeService.GetTipsType();
            var feePaymentType = _paymentsTypeService.GetFeeType();

            // When no terminal is flagged as main, each remote payment is recorded with its own
            // terminal number, an empty auth key and merchant number 1.
            var mainTerminal = _configurationService.Get().Terminals.FirstOrDefault(item => item.IsMain);

            // Only unpaid open delivery orders qualify: a positive total, no payments yet, and a
            // status that comes before Closed in the enum order. The query is deferred and runs
            // when the loop starts.
            var deliveryOrders = _operationService.GetDeliveryOrders(false)
                .Where(item => item.ResultSum > decimal.Zero)
                .Where(item => !item.Payments.Any())
                .Where(item => item.Status < OrderStatus.Closed);

            // A null result becomes an empty sequence, and only records with status equal to 1 are
            // kept. This sequence is enumerated again for every delivery order in the join below.
            var remotePayments = _remotePaymentService.GetUnhandledRemotePayments()?
                .Where(item => item.Status == 1)
                ?? Enumerable.Empty<RemotePaymentData>();

            // Pairs every qualifying order with every remote record. A pair is kept when the
            // invoice number equals the order number as text and the record amount in cents equals
            // the order total. For example, Amount 2550 matches ResultSum 25.50, while 2549 does
            // not.
            foreach (var item in deliveryOrders.SelectMany(order => remotePayments.Select(data => new { Order = order, PaymentData = data })).Where(x =>
                         x.Order.Number.ToString() == x.PaymentData.InvoiceNumber).Where(x =>
                         x.Order.ResultSum == (decimal)x.PaymentData.Amount / 100))
            {
                var order = item.Order;
                var paymentData = item.PaymentData;
                try
                {
                    // Переводим в $
                    var amount = (decimal)paymentData.Amount / 100;
                    // Surcharge and tip also arrive in cents, so a value of 150 becomes 1.50.
                    var surcharge = (decimal)paymentData.SurchargeAmount / 100;
                    var tips = (decimal)paymentData.TipAmount / 100;

                    _logger.Information("[AWS S3] Transaction {Key} was found for delivery order {OrderNumber}:{OrderId}", 
                        paymentData.FileKey, order.Number, order.Id);

                    // The body is stored inside the pay data, so Cancel and AdjustTipToPayment can
                    // reuse it for return and tip-adjust requests on this transaction.
                    DejavooBody createBody = null;
                    if (mainTerminal == null)
                    {
                        createBody = new DejavooBody(paymentData.Tpn, string.Empty, amount,
                            paymentData.ReferenceId, order.Number.ToString()) { MerchantNumber = 1 };
                    }
                    else
                    {
                        createBody = new DejavooBody(mainTerminal.Tpn, mainTerminal.AuthKey, amount,
                            paymentData.ReferenceId, order.Number.ToString()) { MerchantNumber = mainTerminal.MerchantNumber };
                    }

                    // Has the same shape that GetDejavooPayDataOrThrow builds after a terminal
                    // sale, so remote payments and terminal sales carry the same custom data.
                    var dejavooPayData = new DejavooPayData
                    {
                        Amount = amount,
                        Fee = surcharge,
                        PreTips = tips,
                        Last4 = paymentData.CardNumber,
                        CardType = paymentData.CardTypeName,
                        AuthCode = paymentData.AprovalCode,
                        BatchNumber = paymentData.BatchNumber,
                        PaymentType = paymentData.TransactionTypeName,
                        ReferenceId = paymentData.ReferenceId,
                        TransactionNumber = paymentData.Number,
                        CreateBody = createBody
                    };

                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] Number:{Number}", nameof(RemotePay),
                        order.Number);
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] ResultSum:{ResultSum}", nameof(RemotePay),
                        order.ResultSum);
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] Amount:{Amount}", nameof(RemotePay),
                        dejavooPayData.Amount);
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] Tip:{Tip}", nameof(RemotePay),
                        dejavooPayData.PreTips);
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] Fee:{Fee}", nameof(RemotePay),
                        dejavooPayData.Fee);

                    var additionalData = new ExternalPaymentItemAdditionalData()
                    { CustomData = dejavooPayData.ToJson() };

                    // Re-reads the order through the passed-in operation service, so the payment
                    // is added to its current state and not to the copy taken when the query ran.
                    order = operationService.GetDeliveryOrderById(order.Id);

                    // Only the card amount becomes the payment item. Tips and fee are added next
                    // as donations tied to the same reference id. A zero amount removes any
                    // matching donation instead.
                    operationService.AddPreliminaryPaymentItem(
                        amount,
                        additionalData,
                        cardPaymentType,
                        order,
                        _credentials);

                    UpdateDonation(operationService, order, tipsPaymentType, dejavooPayData, tips);
                    UpdateDonation(operationService, order, feePaymentType, dejavooPayData, surcharge);

                    // The record is marked successful only after the payment and both donations
                    // were added. Any exception before this point skips the marking.
                    _remotePaymentService.MarkAsSuccessful(paymentData);

                    _operationService.AddNotificationMessage(string.Format("CARD: {0} USD, TIP: {1} USD, FEE: {2} USD were added to order {3}.", amount, tips, surcharge, order.Number));
                    _logger.Information("[AWS S3] [DejavooTerminal][{Method}] {@Data}", nameof(RemotePay), dejavooPayData);
                }
                catch (Exception e)
                {
                    // Conflicts on the order (in use, modified concurrently, or not found) are
                    // only logged. The record is marked neither successful nor failed.
                    if (e is EntityAlreadyInUseException || e is EntityModifiedException ||
                        e is EntityNotFoundException)
                    {
                        _logger.Information(
                            "[AWS S3] [DejavooTerminal][{Method}] Delivery order {Number}:{Id} was not processed due to error: {Error}",
                            nameof(RemotePay),
                            order.Number,
                            order.Id,
                            e.Message);
                    }
                    else
                    {
                        // Any other error marks the record failed, storing both the message and
                        // the stack trace.
                        _logger.Error(e, "[AWS S3] [DejavooTerminal][{Method}] {Error}", nameof(RemotePay), e.Message);
                        _remotePaymentService.MarkAsFailed(paymentData, "Message:" + e.Message + "\nStackTrace:" + e.StackTrace);
                    }
                }
            }
        }

        /// <inheritdoc />
        public void Settle()
        {
            // Sends one settlement per configured terminal, each with a fresh GUID reference id.
            // Responses are not examined, and an exception from one call ends the loop for the
            // remaining terminals.
            foreach (var terminal in _configurationService.Get().Terminals)
            {
                var settleBody = new SettleBody()
                {
                    Authkey = terminal.AuthKey,
                    Tpn = terminal.Tpn,
                    ReferenceId = Guid.NewGuid().ToString(),
                    SettlementType = "Close"
                };

                _paymentClient.Settle(settleBody);
            }
        }

        /// <inheritdoc />
        public DejavooPayData Pay(IOrder order, IPaymentItem payment, IPaymentDataContext context,
            IOperationService operationService)
        {
            // Existing pay data on the payment means a sale already completed for it. That data is
            // returned without contacting the terminal again.
            var payData = _paymentsTypeService.GetPayData(payment);

            if (payData != null)
            {
                // ReSharper disable once StructuredMessageTemplateProblem
                _logger.Information("[DEBUG][{ActionName}] Payment has already been made at the terminal:{@PayData}",
                    nameof(Pay), payData);
                return payData;
            }

            // Sales always use the terminal flagged as main. Without one, the message is printed
            // and the payment fails.
            var terminal = _configurationService.Get().Terminals.FirstOrDefault(item => item.IsMain);
            if (terminal == null)
            {
                const string errorMessage = "The payment terminal is not configured.";
                _printService.PrintInfo(errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // ReSharper disable once StructuredMessageTemplateProblem
            _logger.Information("[DEBUG][{ActionName}] Terminal selected for payment:{@Terminal}", nameof(Pay), terminal);

            var tpn = terminal.Tpn;
            var authKey = terminal.AuthKey;
            var merchantNumber = terminal.MerchantNumber;
            var orderNumber = order.Number.ToString();
            // The payment id doubles as the terminal reference id. Retries of the same payment
            // therefore reuse it, which lets GetCreateBodyAndSale recognise an earlier sale.
            var referenceId = payment.Id.ToString();
            var amount = payment.Sum;

            (DejavooBody createBody, RestResponse<ResponseData> response) =
                GetCreateBodyAndSale(tpn, authKey, merchantNumber, orderNumber, referenceId, amount);

            DejavooPayData dejavooPayData = null;

            // A failed parse of the immediate sale response is not final. Only the partial-payment
            // code 0001 (already reversed inside the parse) and the cancel code 1001 are rethrown.
            // Other errors, including a null response, are logged and the result is polled below.
            try
            {
                dejavooPayData = GetDejavooPayDataOrThrow(createBody, response);
            }
            catch (Exception e)
            {
                _logger.Information("Payment failed as part of a Sail request: {Message}", e.Message);
                var statusCode = response?.Data?.GeneralResponse?.StatusCode;
                if (statusCode == "0001" || statusCode == "1001")
                    throw;
            }

            // Falls back to polling and a second parse; this time any failure propagates to the
            // caller.
            if (dejavooPayData is null)
            {
                response = WaitSaleResult(tpn, authKey, merchantNumber, referenceId);
                dejavooPayData = GetDejavooPayDataOrThrow(createBody, response);
            }
            else
            {
                _logger.Information("The payment was successfully completed as part of a Sail request.");
            }
            
            // The serialized result goes into the payment's custom data, which Cancel later reads
            // back.
            context.SetCustomData(dejavooPayData.ToJson());
            
            var donationPaymentType = _paymentsTypeService.GetTipsType();
            // A tip of zero, or no amounts in the response, deletes any tips donation already tied
            // to this reference id instead of adding one. The fee call below behaves the same way.
            UpdateDonation(operationService, order, donationPaymentType, dejavooPayData, response.Data?.Amounts?.TipAmount ?? 0);

            donationPaymentType = _paymentsTypeService.GetFeeType();
            UpdateDonation(operationService, order, donationPaymentType, dejavooPayData, dejavooPayData.Fee);

            // When the order already holds another payment of the same type, the method pauses two
            // seconds before going on. The pause blocks the calling thread.
            if (CheckCombinedPayment(order, payment))
            {
                _logger.Information("[DejavooTerminal][{Method}] There is more than one dejavoo payment. Added a wait for the current operation to complete.", nameof(Pay));
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            _footerStorageService.AddPaymentInfo(order.Id, payment, dejavooPayData);
            _printService.TryPrintPaymentReceipt(order, payment, dejavooPayData);

            _logger.Information("[DejavooTerminal][{Method}] {@Data}", nameof(Pay), dejavooPayData);
            return dejavooPayData;
        }

        /// <inheritdoc />
        public void PaySilently(IOrder order, IPaymentItem paymentItem, DejavooPayData customData)
        {
            _footerStorageService.AddPaymentInfo(order.Id, paymentItem, customData);
            
            // Donations and the receipt run on a thread-pool task after a four-second pause, and
            // the method returns without waiting. Exceptions inside are only logged, because
            // nothing observes the task.
            Task.Run(() =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(4));
                
                try
                {
                    // Non-positive amounts are skipped here, so unlike UpdateDonation's zero path,
                    // no existing donation is deleted.
                    if (customData.PreTips > decimal.Zero)
                    {
                        var donationPaymentType = _paymentsTypeService.GetTipsType();
                        UpdateDonation(_operationService, order, donationPaymentType, customData, customData.PreTips);
                    }

                    if (customData.Fee > decimal.Zero)
                    {
                        var donationPaymentType = _paymentsTypeService.GetFeeType();
                        UpdateDonation(_operationService, order, donationPaymentType, customData, customData.Fee);
                    }

                    _printService.TryPrintPaymentReceipt(order, paymentItem, customData);
                }
                catch (Exception e)
                {
                    _logger.Error(e, e.Message);
                }
            });
        }

        /// <inheritdoc />
        public void Cancel(Guid? orderId, Guid paymentId, IPaymentDataContext context)
        {
            // Relies on the custom data written by Pay or RemotePay; its stored CreateBody becomes
            // the return request.
            var payData = context.GetCustomData().GetObjectFromJson<DejavooPayData>();
            // The return goes out under a new reference id. Donation matching below still uses
            // payData.ReferenceId, which stays unchanged.
            payData.CreateBody.ReferenceId = Guid.NewGuid().ToString();
            // The return amount includes the surcharge, so Amount 20.00 with Fee 0.60 returns
            // 20.60.
            payData.CreateBody.Amount += payData.Fee;

            var response = _paymentClient.Return(payData.CreateBody);

            // RestSharp reports status code 0 when no HTTP response arrived. Checking it before
            // IsSuccessful gives that case its own message.
            if (response.StatusCode == 0)
            {
                const string errorMessage = "Failed to receive a response from the payment terminal.";
                _printService.PrintInfo(errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (!response.IsSuccessful)
            {
                const string errorMessage = "Failed to cancel via payment terminal.";
                _printService.PrintInfo(errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var data = response.Data;
            if (data == null)
            {
                const string errorMessage = "Failed to cancel via payment terminal. (Empty Response).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var generalData = data.GeneralResponse;
            if (generalData == null)
            {
                const string errorMessage = "Failed to cancel via payment terminal. (Empty GeneralResponse).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // Busy is detected either by status code 1000 or by the detailed message "busy".
            if (generalData.StatusCode == "1000" || generalData.DetailedMessage == "busy")
            {
                const string errorMessage =
                    "The server is busy right now. Please repeat the operation later or open the payment processing window.";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // Any status other than 0000 fails, while a null status code is accepted as success.
            if (generalData.StatusCode != "0000" && generalData.StatusCode != null)
            {
                var message = "Failed to cancel via payment terminal.";

                if (!string.IsNullOrWhiteSpace(generalData.DetailedMessage))
                {
                    message += $"\n{generalData.DetailedMessage}.";
                }

                _printService.PrintResponseData(data, message);
                throw new PaymentActionFailedException(message);
            }

            // Donation clean-up runs only when an order id was given and the order still exists.
            // Its failures are logged and not rethrown, because the terminal return has already
            // gone through.
            if (orderId != null)
            {
                var order = _operationService.TryGetOrderById(orderId.Value);
                if (!(order is null))
                {
                    try
                    {
                        var donationPaymentType = _paymentsTypeService.GetTipsType();
                        DeleteDonation(_operationService, order, donationPaymentType, payData);

                        donationPaymentType = _paymentsTypeService.GetFeeType();
                        DeleteDonation(_operationService, order, donationPaymentType, payData);
                        
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, e.Message);
                    }
                }
            }

            // Footer payment info is removed on every path that reaches here, whether or not the
            // order was found.
            _footerStorageService.RemovePaymentInfo(paymentId);

            _logger.Information("[DejavooTerminal][{Method}]", nameof(Cancel));
        }

        /// <inheritdoc />
        public void AdjustTipToPayment(IOrder order, IPaymentItem payment, decimal tip, IOperationService operationService)
        {
            // The new tip is written into the stored CreateBody, and the whole body is sent as the
            // tip-adjust request.
            var payData = _paymentsTypeService.GetPayData(payment);
            payData.CreateBody.TipAmount = tip;

            var createBody = payData.CreateBody;
            var response = _paymentClient.TipAdjust(createBody);

            // Response checks follow the same order as in Cancel, with tip-specific messages; a
            // null status code again counts as success.
            if (response.StatusCode == 0)
            {
                const string errorMessage = "Failed to receive a response from the payment terminal.";
                _printService.PrintInfo(errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (!response.IsSuccessful)
            {
                const string errorMessage = "Failed to add a tip through the payment terminal.";
                _printService.PrintInfo(errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var data = response.Data;
            if (data == null)
            {
                const string errorMessage = "Failed to add a tip through the payment terminal. (Empty Response).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var generalData = data.GeneralResponse;
            if (generalData == null)
            {
                const string errorMessage = "Failed to add a tip through the payment terminal. (Empty GeneralResponse).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (generalData.StatusCode == "1000" || generalData.DetailedMessage == "busy")
            {
                const string errorMessage =
                    "The server is busy right now. Please repeat the operation later or open the payment processing window.";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (generalData.StatusCode != "0000" && generalData.StatusCode != null)
            {
                var message = "Failed to add a tip through the payment terminal.";

                if (!string.IsNullOrWhiteSpace(generalData.DetailedMessage))
                {
                    message += $"\n{generalData.DetailedMessage}.";
                }

                _printService.PrintResponseData(data, message);
                throw new PaymentActionFailedException(message);
            }

            // The tips donation for this reference id is replaced by the new tip, and a tip of
            // zero removes it.
            var donationPaymentType = _paymentsTypeService.GetTipsType();

            UpdateDonation(operationService, order, donationPaymentType, payData, tip);

            _logger.Information("[DejavooTerminal][{Method}]", nameof(AdjustTipToPayment));
        }

        /// <summary>
        /// Makes the order's donation of the given payment type for one terminal transaction equal
        /// to value. Existing donations of that type with the same reference id are deleted first,
        /// then one new donation is added. Repeated calls therefore replace rather than stack: a
        /// tip of 2.00 followed by 3.00 leaves a single 3.00 donation. A value of zero or less only
        /// deletes. A null type throws on both paths.
        /// </summary>
        public void UpdateDonation(IOperationService operationService, IOrder order, IPaymentType type, DejavooPayData data, decimal value)
        {
            if (value > decimal.Zero)
            {
                if (type is null)
                {
                    var message = "The payment type is not configured (for tip or fee).";
                    _logger.Warning(message);
                    _printService.PrintInfo(message);
                    throw new PaymentActionFailedException(message);
                }

                _logger.Information(
                    "An attempt to add donation type {DonationTypeName} to order {OrderNumber}:{OrderId} with value {Value}.",
                    type.Name,
                    order.Number,
                    order.Id,
                    value);

                // Uses the first donation type compatible with the order whose payment types
                // include this type. Finding none is an error for a positive value.
                var donationType = operationService
                    .GetDonationTypesCompatibleWith(order)
                    .FirstOrDefault(item => item.PaymentTypes.Select(paymentType => paymentType.Id).Contains(type.Id));

                if (donationType is null)
                {
                    _logger.Warning(
                        "Donation type {DonationTypeName} was not found for order {OrderNumber}:{OrderId}.",
                        type.Name,
                        order.Number,
                        order.Id);

                    var message = "Payment type " + type.Name + " does not have tipping logic configured.";
                    _printService.PrintInfo(message);
                    throw new PaymentActionFailedException(message);
                }

                DeleteDonation(operationService, order, type, data);
                // The order is re-read after the deletion, so the add works on its current
                // version.
                order = operationService.GetOrderById(order.Id);
                
                // Only External and Card kinds receive a donation; for any other kind the old
                // donation is deleted and nothing is added. External stores the pay data JSON as
                // custom data, while Card stores it in the card number field.
                if (type.Kind == PaymentTypeKind.External)
                {
                    var paymentObject = operationService.AddDonation(_credentials, order, donationType, type,
                        new ExternalPaymentItemAdditionalData() { CustomData = data.ToJson() },
                        true,
                        value);
                    _logger.Information("[AddDonation] Id:{Id} Name:{Name} Sum:{Sum}", paymentObject.Id,
                        paymentObject.Type.Name, paymentObject.Sum);
                }
                else if (type.Kind == PaymentTypeKind.Card)
                {
                    var paymentObject = operationService.AddDonation(_credentials, order, donationType, type,
                        new CardPaymentItemAdditionalData() { CardNumber = data.ToJson() },
                        true,
                        value);
                    _logger.Information("[AddDonation] Id:{Id} Name:{Name} Sum:{Sum}", paymentObject.Id,
                        paymentObject.Type.Name, paymentObject.Sum);
                }
            }
            else
            {
                DeleteDonation(operationService, order, type, data);
            }
        }

        #endregion

        #region PrivateMethods

        /// <summary>
        /// Deletes the order's donations of this type whose stored pay data carries
        /// data.ReferenceId. Donations without pay data or with a blank reference id are never
        /// touched. Matches are copied into a list before deleting, so the loop does not walk the
        /// donation collection while it changes. The order is re-read before each deletion.
        /// </summary>
        private void DeleteDonation(IOperationService operationService, IOrder order, IPaymentType type, DejavooPayData data)
        {
            if (type is null)
            {
                var message = "The payment type is not configured (for tip or fee).";
                _logger.Warning(message);
                _printService.PrintInfo(message);

                throw new PaymentActionFailedException(message);
            }
                
            order.Donations
                .Where(x => x.Type.Id == type.Id)
                .Where(item =>
                {
                    var donationData = _paymentsTypeService.GetPayData(item);
                    if (donationData == null)
                    {
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(donationData.ReferenceId))
                    {
                        return false;
                    }

                    return donationData.ReferenceId == data.ReferenceId;
                })
                .ToList()
                .ForEach(item =>
                {
                    order = operationService.GetOrderById(order.Id);
                    operationService.DeleteDonation(_credentials, order, item);
                    _logger.Information("[DeleteDonation] Id:{Id} Name:{Name} Sum:{Sum}", item.Id, item.Type.Name,
                        item.Sum);
                });
        }

        /// <summary>
        /// Builds the sale request and sends it unless an earlier sale with this reference id is
        /// already approved. If this instance sent the id before, the status is asked first and
        /// reused when its message is exactly "Approved". Otherwise a new sale is sent and the id
        /// recorded, so an id may be recorded more than once.
        /// </summary>
        private (DejavooBody createBody, RestResponse<ResponseData> response) GetCreateBodyAndSale(string tpn, string authkey, int merchantNumber, string orderNumber, string referenceId, decimal amount)
        {
            var createBody = new DejavooBody(tpn, authkey, amount,
                referenceId, orderNumber)
            {
                MerchantNumber = merchantNumber,
                SPInProxyTimeout = 200
            };

            RestResponse<ResponseData> response = null;
            if (_sentReferenceIds.Contains(referenceId))
            {
                response = GetSaleResult(tpn, authkey, merchantNumber, referenceId);
            }

            if ((response?.Data?.GeneralResponse?.Message ?? string.Empty) != "Approved")
            {
                response = _paymentClient.Sale(createBody);
                _sentReferenceIds.Add(referenceId);
            }

            return (createBody, response);
        }

        /// <summary>
        /// Asks the terminal for the status of the sale with this reference id. It serves both the
        /// duplicate check in GetCreateBodyAndSale and each polling attempt in WaitSaleResult.
        /// </summary>
        private RestResponse<ResponseData> GetSaleResult(string tpn, string authkey, int merchantNumber, string referenceId)
        {
            var statusBody = new StatusBody()
            {
                Authkey = authkey,
                Tpn = tpn,
                SPInProxyTimeout = 60,
                MerchantNumber = merchantNumber,
                ReferenceId = referenceId
            };

            return _paymentClient.GetStatus(statusBody);
        }

        /// <summary>
        /// Polls the sale status after a five-second pause, retrying up to 25 times four seconds
        /// apart. Retries happen while there is no HTTP response, no data, a "Terminal was
        /// disconnected" message, or status 2007 or 2008. With every retry used, that is 26 status
        /// calls and 105 seconds of sleeping. The last response is returned whatever it holds, and
        /// exceptions thrown by GetSaleResult are not retried by this policy.
        /// </summary>
        private RestResponse<ResponseData> WaitSaleResult(string tpn, string authkey, int merchantNumber, string referenceId)
        {
            Thread.Sleep(TimeSpan.FromSeconds(5));

            return Policy.HandleResult<RestResponse<ResponseData>>(item =>
                {
                    if (item.StatusCode == 0)
                    {
                        return true;
                    }

                    if (item.Data is null)
                    {
                        return true;
                    }

                    var stateCode = item.Data.GeneralResponse?.StatusCode ?? string.Empty;
                    var detailedMessage = item.Data.GeneralResponse?.DetailedMessage ?? string.Empty;

                    if (detailedMessage.Contains("Terminal was disconnected"))
                    {
                        return true;
                    }

                    if (stateCode == "2007" || detailedMessage.Contains("Terminal was disconnected"))
                    {
                        return true;
                    }

                    if (stateCode == "2008")
                    {
                        return true;
                    }

                    return false;
                })
                .WaitAndRetry(25, item => TimeSpan.FromSeconds(4), (restResponse, timeSpan, retryNumber, context) =>
                {
                    _logger.Information(
                        "Sale request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. Uri={ResponseUri}; Content={Content}",
                        restResponse.Result.StatusCode, timeSpan, retryNumber, restResponse.Result.ResponseUri, restResponse.Result.Content);
                })
                .Execute(() =>
                {
                    return GetSaleResult(tpn, authkey, merchantNumber, referenceId);
                });
        }

        /// <summary>
        /// True when the order holds a different payment of the same payment type as this one.
        /// </summary>
        private bool CheckCombinedPayment(IOrder order, IPaymentItem payment)
        {
            return order.Payments
                .Where(item => item.Type.Id == payment.Type.Id)
                .Any(item => item.Id != payment.Id);
        }

        /// <summary>
        /// Creates a <see cref="DejavooPayData"/>, otherwise generates an exception
        /// </summary>
        private DejavooPayData GetDejavooPayDataOrThrow(DejavooBody createBody, RestResponse<ResponseData> response)
        {
            // Checks run in a fixed order so that each failure gets its own message: no response,
            // HTTP failure, empty body, empty general response, then the terminal codes below.
            if (response.StatusCode == 0)
            {
                const string errorMessage = "Failed to receive a response from the payment terminal.";
                _printService.PrintInfo(errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }
            
            if (!response.IsSuccessful)
            {
                const string errorMessage = "Failed to make a payment through the payment terminal.";
                _printService.PrintInfo(errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }
            
            var data = response.Data;
            if (data is null)
            {
                const string errorMessage = "Failed to make a payment through the payment terminal. (Empty Response).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            var generalData = data.GeneralResponse;
            if (generalData == null)
            {
                const string errorMessage =
                    "Failed to make a payment through the payment terminal. (Empty GeneralResponse).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // A partial approval is reversed by sending a return with the same create body before
            // the error is raised. Pay rethrows this code instead of polling.
            if (generalData.StatusCode == "0001")
            {
                const string errorMessage =
                    "Failed to make a payment through the payment terminal. (Only partial payment available).\nTo successfully pay using this card, you need to create a payment with the amount of the card balance.";
                _paymentClient.Return(createBody);
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // Pay also rethrows this cancel code instead of polling.
            if (generalData.StatusCode == "1001")
            {
                const string errorMessage = "The operation was canceled.";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            if (generalData.StatusCode == "1000" || generalData.DetailedMessage == "busy")
            {
                const string errorMessage =
                    "The server is busy right now. Please repeat the operation later or open the payment processing window.";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // Success needs status 0000 or null, and a result code of exactly "0", so a null
            // result code fails.
            if ((generalData.StatusCode != "0000" && generalData.StatusCode != null) || generalData.ResultCode != "0")
            {
                var message = "Failed to make a payment through the payment terminal.";
                var detailedMessage = generalData.DetailedMessage?.Trim();

                if (!string.IsNullOrWhiteSpace(detailedMessage))
                {
                    message += $"\n{detailedMessage}.";
                }

                _printService.PrintResponseData(data, message);
                throw new PaymentActionFailedException(message);
            }
            
            var amounts = data.Amounts;
            if (amounts is null)
            {
                const string errorMessage =
                    "Failed to make a payment through the payment terminal.(Empty AmountsData).";
                _printService.PrintResponseData(data, errorMessage);
                throw new PaymentActionFailedException(errorMessage);
            }

            // Amount, fee and tip come from the terminal's amounts block. The create body is kept
            // so Cancel and AdjustTipToPayment can reuse it.
            return new DejavooPayData
            {
                Amount = amounts.Amount,
                Fee = amounts.FeeAmount,
                PreTips = amounts.TipAmount,
                Last4 = data.CardData.Last4,
                CardType = data.CardData.CardType,
                AuthCode = data.AuthCode,
                BatchNumber = data.BatchNumber,
                PaymentType = data.PaymentType,
                ReferenceId = data.ReferenceId,
                TransactionNumber = data.TransactionNumber,
                CreateBody = createBody
            };
        }

        #endregion
    }
}
