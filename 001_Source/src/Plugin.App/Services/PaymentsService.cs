/*
 * Finds the plugin's payment types by payment system key and reads Dejavoo pay data stored as JSON
 * in payment items. GetDejavooPayments combines both: it takes the current user's closed orders,
 * keeps the card payments that carry pay data, and adds up the tip donations that share each
 * payment's ReferenceId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Processors;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.App.Services
{
    public class PaymentsService : IPaymentsService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;

        public PaymentsService(ILogger logger, IOperationService operationService)
        {
            _logger = logger;
            _operationService = operationService;
        }

        /// <summary>
        /// Each type is found through its processor's SystemKey and is null when no payment type
        /// with that key exists.
        /// </summary>
        public IPaymentType GetCardType() => GetPaymentType(CardPaymentProcessor.SystemKey);

        public IPaymentType GetTipsType() => GetPaymentType(TipPaymentProcessor.SystemKey);

        public IPaymentType GetFeeType() => GetPaymentType(FeePaymentProcessor.SystemKey);

        public DejavooPayData GetPayData(IPaymentItem paymentItem)
        {
            // The JSON comes from CustomData for external payments and from the CardNumber field
            // for card payments. Any other data, or a null item, gives null.
            var customData = paymentItem?.AdditionalData switch
            {
                ExternalPaymentItemAdditionalData data => data.CustomData,
                CardPaymentItemAdditionalData data => data.CardNumber,
                _ => null
            };

            if (string.IsNullOrWhiteSpace(customData))
            {
                return null;
            }

            try
            {
                // Malformed JSON is logged and gives null, so callers treat the payment as having
                // no Dejavoo data.
                return customData.GetObjectFromJson<DejavooPayData>();
            }
            catch (Exception e)
            {
                _logger.Information("Payment:{PaymentId} has no Dejavoo data: {ErrorMessage}", paymentItem.Id, e.Message);
                return null;
            }
        }

        public IEnumerable<IPaymentItem> GetCardPayments(IOrder order)
        {
            var cardType = GetCardType();
            // If no card type is found, its Id is null. A Guid never equals null, so no payment
            // matches and the result is empty.
            return order.Payments.Where(item => item.Type.Id == cardType?.Id);
        }

        public IEnumerable<DejavooPayment> GetDejavooPayments()
        {
            var user = _operationService.GetCurrentUser();
            var tipsType = GetTipsType();

            // The waiter is compared by Id with the current user. When there is no current user,
            // only orders with no waiter match.
            return _operationService.GetOrders()
                .Where(order => order.Status == OrderStatus.Closed && order.Waiter?.Id == user?.Id)
                .SelectMany(order => GetCardPayments(order).Select(payment => (order, payment, payData: GetPayData(payment))))
                .Where(item => item.payData != null)
                .Select(item => new DejavooPayment
                {
                    OrderId = item.order.Id,
                    OrderNumber = item.order.Number,
                    PaymentId = item.payment.Id,
                    Amount = item.payment.Sum,
                    CardLast4 = item.payData.Last4 ?? string.Empty,
                    Tip = item.order.Donations
                        .Where(donation => donation.Type.Id == tipsType?.Id)
                        .Where(donation => GetPayData(donation)?.ReferenceId == item.payData.ReferenceId)
                        .Sum(donation => donation.Sum)
                })
                .ToList();
        }

        private IPaymentType GetPaymentType(string paymentSystemKey)
        {
            // Returns the first type with the given key, or null.
            return _operationService.GetPaymentTypes().FirstOrDefault(item => item.PaymentSystemKey == paymentSystemKey);
        }
    }
}
