using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using System;

namespace Plugin.App.Processors
{
    /// <summary>
    /// Payment system registered under SystemKey. CollectData, ReturnPayment and
    /// ReturnPaymentWithoutOrder check the license; the other callbacks only log their call, and
    /// the two bool callbacks always return false.
    /// </summary>
    [UsedImplicitly]
    [Precreation]
    public sealed class TipPaymentProcessor : IPaymentProcessor
    {
        private readonly ILicenseService _licenseService;
        private readonly ILogger _logger;

        /// <summary>
        /// The instance properties PaymentSystemKey and PaymentSystemName return these static
        /// values, so a lookup by the static key and the key reported by an instance always match.
        /// </summary>
        public static string SystemKey => "dejavoo_tip_payment";

        public static string SystemName => "Dejavoo Tip Pay";

        public string PaymentSystemKey => SystemKey;

        public string PaymentSystemName => SystemName;

        /// <summary>
        /// Dependencies are stored as given, with no null checks; a null service fails only when a
        /// callback first uses it.
        /// </summary>
        public TipPaymentProcessor(
            ILicenseService licenseService,
            ILogger logger)
        {
            _licenseService = licenseService;
            _logger = logger;
        }

        /// <summary>
        /// Тихий платеж, допускается выполнять только для безопасных платежных систем, для которых исключен риск жульничества при использовании данного способа (например для сертификатов), можно ли использовать тихое завершение данной платежной системы
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentTypeId">Id типа платежа</param>
        [UsedImplicitly]
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // The call is logged before returning, so every query shows up in the log.
            _logger.Information("Call {MethodName}", nameof(CanPaySilently));

            // Always false, whatever the sum, order or payment type, so this payment system never
            // takes the silent path.
            return false;
        }

        /// <summary>
        /// Дополнительные данные, связанные с внешней платежной системой, вводятся кассиром через UI в процессе подтверждения.
        /// </summary>
        /// <param name="orderId">Id заказа</param>
        /// <param name="paymentTypeId">Id типа платежа</param>
        /// <param name="context">Шлюз поставляет следующие данные: - Contact - Грид с контактной информацией (если есть - то может перезаполнить номер телефона) - AdditionalPaymentInfo - дополнительные данные о платеже, Hashtable - предупреждения(string) возникшие после проведения платежа на стороне РмсWaiter</param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The license is checked before the context is read, so without an active license the
            // cashier gets the license service's message and never reaches the custom-data check.
            if (!_licenseService.IsLicenseActive())
            {
                throw new PaymentActionFailedException(_licenseService.GetNoLicenseMessage());
            }

            try
            {
                // Custom data is the only thing that tells this payment apart from one added by
                // hand. Null, empty and whitespace-only data are all rejected.
                var customData = context.GetCustomData();
                if (string.IsNullOrWhiteSpace(customData))
                {
                    throw new PaymentActionFailedException("This payment type cannot be added manually.");
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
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
            // Only logs the call; nothing is sent for the cancelled payment.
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
            // Only logs the call, like the non-silent variant.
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
            // Only logs the call; the added payment is not recorded here.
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
            // Logs the call and always returns false.
            _logger.Information("Call {MethodName}", nameof(OnPreliminaryPaymentEditing));

            return false;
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
            // Only logs the call; the sum and transactionId are not used.
            _logger.Information("Call {MethodName}", nameof(Pay));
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
            // Only logs the call, like Pay.
            _logger.Information("Call {MethodName}", nameof(PaySilently));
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
            // Logging comes before the license check, so the call is logged even when the license
            // is inactive and the method then throws.
            _logger.Information("Call {MethodName}", nameof(ReturnPayment));

            // The only other step is this license check; with an active license the method returns
            // without further action.
            if (!_licenseService.IsLicenseActive())
            {
                throw new PaymentActionFailedException(_licenseService.GetNoLicenseMessage());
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
            _logger.Information("Call {MethodName}", nameof(ReturnPaymentWithoutOrder));

            // Same order as ReturnPayment: log first, then throw if the license is inactive.
            if (!_licenseService.IsLicenseActive())
            {
                throw new PaymentActionFailedException(_licenseService.GetNoLicenseMessage());
            }
        }
    }
}
