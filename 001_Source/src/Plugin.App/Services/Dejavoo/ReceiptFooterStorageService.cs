/*
 * Keeps an in-memory list of card payments, each tied to an order id and its pay data, and turns
 * them into receipt footer markup. The constructor seeds the list from the card payments of orders
 * whose status is below Closed and whose pay data can be read. AddPaymentInfo and
 * RemovePaymentInfo keep the list current after that. CountPayments and GetPayments filter by
 * order id, and TryAddReceiptFooterToElement uses them to append either one payment block with a
 * tip area or one block per payment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;

namespace Plugin.App.Services.Dejavoo
{
    public class ReceiptFooterStorageService : IReceiptFooterStorageService
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;
        /// <summary>
        /// Entries keep insertion order. Adding the same payment again creates a second entry,
        /// which is counted and printed like any other.
        /// </summary>
        private readonly List<(Guid orderId, IPaymentItem paymentItem, DejavooPayData payData)> _values;

        public ReceiptFooterStorageService(ILogger logger, IPaymentsService paymentsService, IOperationService operationService, BaseConfigurationService<DejavooConfig> configurationService)
        {
            _logger = logger;
            _operationService = operationService;
            _configurationService = configurationService;
            _values = new List<(Guid orderId, IPaymentItem paymentItem, DejavooPayData payData)>();
            // Seeding runs inside the constructor, so the operation and payments services must
            // already be able to list orders. The payments service is used only here and is not
            // stored.
            LoadInfo(logger, paymentsService, operationService);
        }

        public void AddPaymentInfo(Guid orderId, IPaymentItem paymentItem, DejavooPayData payData)
        {
            _logger.Information("Added payment:{PaymentId} to order:{OrderId} info:{@Data}", paymentItem.Id, orderId, payData);
            _values.Add((orderId, paymentItem, payData));
        }

        public void RemovePaymentInfo(Guid paymentItemId)
        {
            _logger.Information("Removed payment:{PaymentId}", paymentItemId);
            // Removes every entry with that payment id. The matches are copied with ToList first,
            // because removing from the list while the Where query enumerates it would throw.
            _values.Where(item => item.paymentItem.Id == paymentItemId).ToList().ForEach(item => _values.Remove(item));
        }

        public int CountPayments(Guid orderId)
        {
            return GetPayments(orderId).Count();
        }

        /// <summary>
        /// The query is deferred, so each enumeration reflects entries added or removed since the
        /// call.
        /// </summary>
        public IEnumerable<(IPaymentItem paymentItem, DejavooPayData payData)> GetPayments(Guid orderId)
        {
            return _values.Where(item => item.orderId == orderId).Select(item => (item.paymentItem, item.payData));
        }

        public void TryAddReceiptFooterToElement(Guid orderId, XElement element)
        {
            try
            {
                var order = _operationService.TryGetOrderById(orderId);
                // An order id the operation service cannot find adds nothing, even if payments are
                // stored for it.
                if (order == null) return;

                var payments = GetPayments(orderId);
                if (!payments.Any())
                {
                    _logger.Information("[{ModuleName}][{MethodName}] There are no payments processed by the plugin.", "ReceiptFooterStorageService", "TryAddReceiptFooterToElement");
                    return;
                }

                // A single payment gets the payment block plus the manual tip area, but only when
                // its pay data is not null. Several payments each get a separator line and a
                // payment block, with no tip area.
                if (payments.Count() == 1)
                {
                    var payData = payments.First().payData;
                    if (payData != null)
                    {
                        element.Add(new XElement("line"));
                        ReceiptHelpers.AddPaymentData(element, order, payData);
                        ReceiptHelpers.AddTipAreaForManuallySpecifying(element, payData, order, _configurationService.Get().TipValues);
                    }
                }
                else
                {
                    foreach (var item in payments)
                    {
                        var payData = item.payData;
                        element.Add(new XElement("line"));
                        ReceiptHelpers.AddPaymentData(element, order, payData);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private void LoadInfo(ILogger logger, IPaymentsService paymentsService, IOperationService operationService)
        {
            var orders = operationService.GetOrders();
            // Relies on the enum ordering: every status value below Closed counts as active.
            var activeOrders = orders.Where(item => item.Status < OrderStatus.Closed);
            foreach (var order in activeOrders)
            {
                var cardPayments = paymentsService.GetCardPayments(order);
                foreach (var payment in cardPayments)
                {
                    var payData = paymentsService.GetPayData(payment);
                    if (payData != null)
                        AddPaymentInfo(order.Id, payment, payData);
                    else
                        logger.Information("Payment:{PaymentId} not added to order:{OrderId} because payData is null", payment.Id, order.Id);
                }
            }
        }
    }
}
