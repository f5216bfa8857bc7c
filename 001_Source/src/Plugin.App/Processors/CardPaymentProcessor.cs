using System;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Plugin.Sdk.Extensions;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;
using Serilog;
using Plugin.App.Models;
using Plugin.App.Interfaces;
using System.Linq;
using Plugin.App.Validators;
using Resto.Front.Api.Exceptions;
using Plugin.Sdk.Attributes;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Processors
{
    /// <summary>
    /// Card payment system that hands card work to the terminal service. Pay and ReturnPayment call
    /// the terminal, and silent payment needs JSON custom data in the payment context. Several
    /// other callbacks only log the call.
    /// </summary>
    [UsedImplicitly]
    [Precreation]
    public sealed class CardPaymentProcessor : IPaymentProcessor
    {
        private readonly ILogger _logger;
        private readonly ICredentials _credentials;
        private readonly ITerminalService _terminalService;
        private readonly IPrintService _printService;
        private readonly ILicenseService _licenseService;
        private readonly IOperationService _operationService;

        public static string SystemKey => "dejavoo_card_payment";
        public static string SystemName => "Dejavoo Card Pay";
        public string PaymentSystemKey => SystemKey;
        public string PaymentSystemName => SystemName;

        public CardPaymentProcessor(ILogger logger, ICredentials credentials, ITerminalService terminalService, IPrintService printService, ILicenseService licenseService, IOperationService operationService)
        {
            _logger = logger;
            _credentials = credentials;
            _terminalService = terminalService;
            _printService = printService;
            _licenseService = licenseService;
            _operationService = operationService;
        }

        /// <summary>
        /// Обработать платеж.
        /// </summary>
        /// <param name="sum">Сумма платежа</param>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">Платежный элемент</param>
        /// <param name="transactionId">Id транзакции</param>
        /// <param name="pointOfSale">Кассовый аппарат</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="operationService">operationService</param>
        /// <param name="printer">Принтер. Может быть null.</param>
        /// <param name="viewManager">Менеджер интерфейса</param>
        /// <param name="context">Шлюз поставляет следующие данные: - Contact - Грид с контактной информацией (если есть - то может перезаполнить номер телефона) - AdditionalPaymentInfo - дополнительные данные о платеже, Hashtable - предупреждения(string) возникшие после проведения платежа на стороне РмсWaiter</param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                _logger.Information("Call {MethodName}", nameof(Pay));

                // The terminal gets the operation service passed in by the caller, not the
                // injected _operationService.
                _terminalService.Pay(order, paymentItem, context, operationService);
            }
            catch (PaymentActionFailedException e)
            {
                // A failure already raised as PaymentActionFailedException keeps its message but
                // gets the sum prefix, and is not logged or printed here. For a sum of 12.50 and
                // the message "Declined" the text is "[SUM:12.50] Payment: Declined". The sum is
                // formatted by the current culture.
                throw new PaymentActionFailedException($"[SUM:{sum}] Payment: {e.Message}");
            }
            catch (Exception e)
            {
                // Any other failure is logged and its message printed. It is then rethrown as
                // PaymentActionFailedException with the same sum prefix, so the host sees only
                // that type.
                _logger?.Error(e, e.Message);
                _printService.PrintInfo(e.Message);

                throw new PaymentActionFailedException($"[SUM:{sum}] Payment: {e.Message}");
            }
        }

        /// <summary>
        /// Возврат платежа для заказа.
        /// </summary>
        /// <param name="sum">Сумма, которую необходимо вернуть</param>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentTypeId">Id типа оплаты</param>
        /// <param name="transactionId">Id транзакции</param>
        /// <param name="pointOfSale">Кассовый аппарат</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Принтер. Может быть null.</param>
        /// <param name="viewManager">Менеджер интерфейса</param>
        /// <param name="context">Шлюз поставляет следующие данные: - CreditCardNumber - номер кредитной карты или ее часть - CardHolderName - имя владельца карты - ApprovalCode - ключ транзакции банка - AuthorizationDate - дата транзакции - Track2 - Track 2 - AcquirerInterchangeCode - торгово-сервисный код банка - VoucherNumber - id чека/fingerprint - CardSequenceNumber - id карты/endorsement - AccountType - tipjar</param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The license check runs before the try, so a missing license is thrown as it is,
            // without logging or printing.
            if (!_licenseService.IsLicenseActive())
            {
                throw new PaymentActionFailedException(_licenseService.GetNoLicenseMessage());
            }

            try
            {
                _logger.Information("Call {MethodName}", nameof(ReturnPayment));

                // orderId may be null and is passed to the terminal unchanged, together with the
                // transaction id and context.
                _terminalService.Cancel(orderId, transactionId, context);
            }
            catch (PaymentActionFailedException)
            {
                // Failures already of the host's type pass through unchanged, without the sum
                // prefix that Pay adds.
                throw;
            }
            catch (Exception e)
            {
                // Other failures are logged and printed, then rethrown as
                // PaymentActionFailedException with the bare message.
                _logger?.Error(e, e.Message);
                _printService.PrintInfo(e.Message);
                
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Тихий платеж, допускается выполнять только для безопасных платежных систем, для которых исключен риск жульничества при использовании данного способа (например для сертификатов), можно ли использовать тихое завершение данной платежной системы
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentTypeId">Id типа платежа</param>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Returns true whenever the context carries non-blank custom data that parses to an
            // object. Sum and orderId are not used here; the check against the sum happens in
            // PaySilently.
            _logger.Information("Call {MethodName}", nameof(CanPaySilently));

            try
            {
                var customData = GetCustomData(context);
                if (customData == null)
                {
                    return false;
                }

                return true;
            }
            catch (PaymentActionCancelledException e)
            {
                // Cancellation and failure exceptions pass through after an information log.
                // Anything else becomes PaymentActionFailedException.
                _logger.Information(e.Message);
                throw;
            }
            catch (PaymentActionFailedException e)
            {
                _logger.Information(e.Message);
                throw;
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Тихая онлайн оплата.
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">Платежный элемент</param>
        /// <param name="transactionId">Id транзакции</param>
        /// <param name="pointOfSale">Кассовый аппарат</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Принтер. Может быть null.</param>
        /// <param name="context">Шлюз поставляет следующие данные: - Contact - Грид с контактной информацией (если есть - то может перезаполнить номер телефона) - AdditionalPaymentInfo - дополнительные данные о платеже, Hashtable - предупреждения(string) возникшие после проведения платежа на стороне РмсWaiter</param>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.Information("Call {MethodName}", nameof(PaySilently));
            // This is null when the context has no custom data, and the validator below receives
            // it as it is.
            var dejavooPayData = GetCustomData(context);

            // Validation runs outside the try, so its error text reaches the host without the sum
            // prefix and is logged only at information level. The messages are joined with "; ",
            // so errors "A" and "B" give "A; B".
            var validationResult = new DejavooPayDataValidator(sum).Validate(dejavooPayData);
            if (!validationResult.IsValid)
            {
                var error = string.Join("; ", validationResult.Errors.Select(e => e.ErrorMessage));
                _logger.Information("[{Method}] {OrderNum}:{OrderId} {ErrorMessage}", nameof(PaySilently), order.Number, order.Id, error);

                throw new PaymentActionFailedException(error);
            }

            try
            {
                // Only the terminal call is wrapped. Any failure here, including a
                // PaymentActionFailedException, is logged and rethrown with the "[SUM:...]
                // Payment:" prefix, and no notice is printed.
                _terminalService.PaySilently(order, paymentItem, dejavooPayData);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
                throw new PaymentActionFailedException($"[SUM:{sum}] Payment: {e.Message}");
            }
        }

        /// <summary>
        /// Тихий возврат без привязки к заказу.
        /// </summary>
        /// <param name="sum">Сумма возврата</param>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentTypeId">Id типа платежа</param>
        /// <param name="pointOfSale">Кассовый аппарат</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Принтер. Может быть null.</param>
        /// <param name="viewManager">Менеджер интерфейса</param>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // After the license check this method only logs and makes no terminal call.
            if (!_licenseService.IsLicenseActive())
            {
                throw new PaymentActionFailedException(_licenseService.GetNoLicenseMessage());
            }

            _logger.Information("Call {MethodName}", nameof(ReturnPaymentWithoutOrder));
        }

        /// <summary>
        /// Дополнительные данные, связанные с внешней платежной системой, вводятся кассиром через UI в процессе подтверждения.
        /// </summary>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentTypeId">Id типа платежа</param>
        /// <param name="context">Шлюз поставляет следующие данные: - Contact - Грид с контактной информацией (если есть - то может перезаполнить номер телефона) - AdditionalPaymentInfo - дополнительные данные о платеже, Hashtable - предупреждения(string) возникшие после проведения платежа на стороне РмсWaiter</param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // This only enforces the license. The cashier is asked for nothing and the context is
            // not read.
            if (!_licenseService.IsLicenseActive())
            {
                throw new PaymentActionFailedException(_licenseService.GetNoLicenseMessage());
            }

            _logger.Information("Call {MethodName}", nameof(CollectData));
        }

        /// <summary>
        /// Аварийно сообщить внешней системе о невыполненном платеже.
        /// </summary>
        /// <param name="sum">Сумма отмененного платежа</param>
        /// <param name="orderId">Id чека</param>
        /// <param name="paymentTypeId">Id типа платежа</param>
        /// <param name="transactionId">Id транзакции</param>
        /// <param name="pointOfSale">Кассовый аппарат</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Принтер. Может быть null.</param>
        /// <param name="viewManager">Менеджер интерфейса</param>
        /// <param name="context">Шлюз поставляет следующие данные: - Contact - Грид с контактной информацией (если есть - то может перезаполнить номер телефона) - AdditionalPaymentInfo - дополнительные данные о платеже, Hashtable - предупреждения(string) возникшие после проведения платежа на стороне РмсWaiter</param>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // This only logs and does not contact the terminal.
            _logger.Information("Call {MethodName}", nameof(EmergencyCancelPayment));
        }

        /// <summary>
        /// Тихое аварийное сообщение о невыполненной транзакции.
        /// </summary>
        /// <param name="sum">Сумма отмененного платежа</param>
        /// <param name="orderId">Id чека</param>
        /// <param name="paymentTypeId">Id типа платежа</param>
        /// <param name="transactionId">Id транзакции</param>
        /// <param name="pointOfSale">Кассовый аппарат</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="printer">Принтер. Может быть null.</param>
        /// <param name="context">Шлюз поставляет следующие данные: - Contact - Грид с контактной информацией (если есть - то может перезаполнить номер телефона) - AdditionalPaymentInfo - дополнительные данные о платеже, Hashtable - предупреждения(string) возникшие после проведения платежа на стороне РмсWaiter</param>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.Information("Call {MethodName}", nameof(EmergencyCancelPaymentSilently));
        }

        /// <summary>
        /// Платеж добавлен к заказу.
        /// </summary>
        /// <param name="order">Заказ. Может быть null, если был возврат платежа</param>
        /// <param name="paymentItem">Платежный элемент</param>
        /// <param name="cashier">Кассир</param>
        /// <param name="operations">operations</param>
        /// <param name="printer">printer</param>
        /// <param name="viewManager">Менеджер интерфейса</param>
        /// <param name="context">Шлюз поставляет следующие данные - Contact - Грид с контактной информацией (если есть - то может перезаполнить номер телефона) - AdditionalPaymentInfo - дополнительные данные о платеже, Hashtable - предупреждения (string) возникшие после проведения платежа на стороне РмсWaiter</param>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // This only logs.
            _logger.Information("Call {MethodName}", nameof(OnPaymentAdded));
        }

        /// <summary>
        /// Предварительная реакция на редактирование или добавление платежа (только в UI).
        /// </summary>
        /// <param name="order">Redacted order</param>
        /// <param name="paymentItem">paymentItem</param>
        /// <param name="cashier">cashier</param>
        /// <param name="operationService">operationService</param>
        /// <param name="printer">printer</param>
        /// <param name="viewManager">viewManager</param>
        /// <param name="context">context</param>
        [NotNull]
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Always returns false.
            _logger.Information("Call {MethodName}", nameof(OnPreliminaryPaymentEditing));

            return false;
        }

        /// <summary>
        /// Returns null for null, empty or whitespace custom data. Otherwise the trimmed JSON is
        /// logged and parsed into DejavooPayData, so callers must handle a null result.
        /// </summary>
        private DejavooPayData GetCustomData(IPaymentDataContext context)
        {
            var customData = context.GetCustomData()?.Trim();
            if (string.IsNullOrWhiteSpace(customData))
            {
                return null;
            }

            _logger.Information("CustomData: " + customData);
            return customData.GetObjectFromJson<DejavooPayData>();
        }
    }
}
