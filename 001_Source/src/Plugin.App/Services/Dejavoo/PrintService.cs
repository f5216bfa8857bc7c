/*
 * Builds receipt markup as XElement trees and sends it to a printer through the operation service.
 * The customer and merchant payment copies share one path: each passes before and after callbacks
 * to PrintPaymentReceipt, which places the restaurant header and copy label before the payment
 * block and the tip area after it, then calls TryPrint. TryPrintPaymentReceipt uses the footer
 * storage's per-order payment count to decide whether those two copies print at all. The
 * copy-order receipt and the footer returned by GetOrderReceipt take their payment blocks from the
 * same footer storage. Every printed document goes through TryPrint's printer fallback chain.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using Clients.Dejavoo.Models;
using LazyCache;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Serilog;

namespace Plugin.App.Services.Dejavoo
{
    public class PrintService : IPrintService
    {
        private readonly ILogger _logger;
        private readonly IAppCache _cache;
        private readonly IOperationService _operationService;
        private readonly IReceiptFooterStorageService _footerStorageService;
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;

        public PrintService(ILogger logger, IAppCache cache, IOperationService operationService, IReceiptFooterStorageService footerStorageService, BaseConfigurationService<DejavooConfig> configurationService)
        {
            _logger = logger;
            _cache = cache;
            _operationService = operationService;
            _footerStorageService = footerStorageService;
            _configurationService = configurationService;
        }

        /// <summary>
        /// Prints the customer copy and then the merchant copy only when the order counts more than
        /// one payment. The count starts from the payments stored for the order. When exactly one
        /// is stored, the order is reloaded and its payments of the same payment type are counted
        /// instead, unless that count is zero. Example: one stored payment, but the reloaded order
        /// holds three payments of this type, gives 3, so both copies print. Exceptions are logged
        /// and not rethrown.
        /// </summary>
        public void TryPrintPaymentReceipt(IOrder order, IPaymentItem payment, DejavooPayData payData)
        {
            try
            {
                var countPayments = _footerStorageService.CountPayments(order.Id);
                if (countPayments == 1)
                {
                    // If the reload returns null, the type count falls back to 0, the stored count
                    // of 1 is kept, and the method returns before printing.
                    order = _operationService.TryGetOrderById(order.Id);
                    var orderCountPayments = order?.Payments.Count(item => item.Type.Id == payment.Type.Id) ?? 0;
                    if (orderCountPayments != 0)
                        countPayments = orderCountPayments;
                }

                if (countPayments == 0) return;

                // With one payment, nothing prints here. For that case
                // TryAddReceiptFooterToElement adds the payment block and tip area to the order
                // receipt footer.
                if (countPayments == 1) return;

                PrintPaymentReceiptForCustomer(order, payment, payData);
                PrintPaymentReceiptForMerchant(order, payment, payData);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[{ModuleName}][{MethodName}]: {ErrorMessage}", "PrintService", nameof(TryPrintPaymentReceipt), ex.Message);
            }
        }

        /// <summary>
        /// Differs from the customer copy only in the upper-cased label. The tip values are read
        /// from the configuration each time a receipt is built, so a configuration change applies
        /// to the next print.
        /// </summary>
        public void PrintPaymentReceiptForMerchant(IOrder order, IPaymentItem payment, DejavooPayData payData)
        {
            PrintPaymentReceipt(order, payment, payData, beforeGenerator: (data, element) =>
            {
                ReceiptHelpers.AddRestaurantData(element, _operationService);
                element.Add(new XElement("center", new XElement("f2", "Merchant Copy".ToUpper())));
            }, afterGenerator: (data, element) =>
            {
                ReceiptHelpers.AddTipAreaForManuallySpecifying(element, data, order, _configurationService.Get().TipValues);
            });
        }

        public void PrintPaymentReceiptForCustomer(IOrder order, IPaymentItem payment, DejavooPayData payData)
        {
            PrintPaymentReceipt(order, payment, payData, beforeGenerator: (data, element) =>
            {
                ReceiptHelpers.AddRestaurantData(element, _operationService);
                element.Add(new XElement("center", new XElement("f2", "Customer Copy".ToUpper())));
            }, afterGenerator: (data, element) =>
            {
                ReceiptHelpers.AddTipAreaForManuallySpecifying(element, data, order, _configurationService.Get().TipValues);
            });
        }

        /// <summary>
        /// Rebuilds a merchant copy of an order cheque as one document. It holds the restaurant
        /// header and the cheque's before-documents, then the terminal, register, shift, date,
        /// tables and staff lines. After those come the cash, card and donation lines, the total,
        /// the stored payment footer and the after-documents. Null arguments throw at once, and
        /// that exception, like any later failure, is only logged.
        /// </summary>
        public void TryPrintCopyOrderReceipt(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions)
        {
            try
            {
                if (chequeTask == null)
                    throw new ArgumentNullException(nameof(chequeTask));

                if (device == null)
                    throw new ArgumentNullException(nameof(device));

                if (chequeExtensions == null)
                    throw new ArgumentNullException(nameof(chequeExtensions));

                var stopwatch = Stopwatch.StartNew();
                var element = new XElement("left");
                // The session may be null, in which case the till shift number prints empty.
                var cafeSession = _operationService.TryGetCafeSessionByCashRegister(device);
                var order = _operationService.TryGetOrderById(chequeTask.OrderId);

                ReceiptHelpers.AddRestaurantData(element, _operationService);

                // Each extension document is preceded by an np element and then its markup is
                // appended. The after-documents below follow the same rule.
                foreach (Document document in chequeExtensions.BeforeCheque)
                {
                    element.Add(new XElement("np"));
                    element.Add(document.Markup);
                }

                element.Add(new XElement("left", "Current terminal: " + device.FriendlyName));
                element.Add(new XElement("pair", new XAttribute("left", "Cash register: " + device.SerialNumber), new XAttribute("right", $"Till shift:{cafeSession?.Number}")));
                // Prints the short date pattern followed by a 12-hour time with an AM/PM
                // designator.
                element.Add(new XElement("pair", new XAttribute("left", "Date:"), new XAttribute("right", $"{chequeTask.OperationTime:d} {chequeTask.OperationTime:hh:mm tt}")));
                // Adds one Table pair per table of the order, so an order with two tables prints
                // two lines.
                foreach (var orderTable in order.Tables)
                {
                    element.Add(new XElement("pair",
                        new XAttribute("left", "Table:"), new XAttribute("right", $"#{orderTable.Number}")
                    ));
                }

                element.Add(new XElement("pair", new XAttribute("left", "Cashier: " + chequeTask.CashierName), new XAttribute("right", "Waiter: " + order?.Waiter?.Name)));
                element.Add(new XElement("center", new XElement("f2", "Merchant Copy".ToUpper())));
                element.Add(new XElement("center", new XElement("f2", $"Check #{chequeTask.OrderNumber}".ToUpper())));

                element.Add(new XElement("line"));
                order = _operationService.TryGetOrderById(chequeTask.OrderId);
                // Groups donations by type name. A null order or null donation list yields an
                // empty sequence. GroupBy is deferred, so the grouping is evaluated again at the
                // loop below and again for the total.
                var donations = order?.Donations?.GroupBy(item => item.Type.Name) ?? Enumerable.Empty<IGrouping<string, IPaymentItem>>();
                foreach (var cashPayment in chequeTask.CashPayments)
                {
                    element.Add(new XElement("pair", new XAttribute("left", cashPayment.Name ?? ""), new XAttribute("right", $"${cashPayment.Sum:F2}")));
                }

                foreach (var cardPayment in chequeTask.CardPayments)
                {
                    element.Add(new XElement("pair", new XAttribute("left", cardPayment.Name ?? ""), new XAttribute("right", $"${cardPayment.Sum:F2}")));
                }

                foreach (var donation in donations)
                {
                    // Each donation type prints one line carrying the sum of all its items.
                    element.Add(new XElement("pair", new XAttribute("left", donation.Key ?? ""), new XAttribute("right", $"${donation.Sum(item => item.Sum):F2}")));
                }

                element.Add(new XElement("line"));

                order = _operationService.TryGetOrderById(chequeTask.OrderId);
                var donationsSum = donations.Sum(donation => donation.Sum(item => item.Sum));
                // The total is the cheque result plus every donation. Example: a ResultSum of
                // 40.00 with donations of 2.50 and 1.50 prints $44.00.
                element.Add(new XElement("pair", new XAttribute("left", "TOTAL AMT"), new XAttribute("right", $"${chequeTask.ResultSum + donationsSum:F2}")));

                // Appends the payment blocks stored for this order. With a single payment this
                // also includes the tip area.
                _footerStorageService.TryAddReceiptFooterToElement(order.Id, element);

                foreach (Document document in chequeExtensions.AfterCheque)
                {
                    element.Add(new XElement("np"));
                    element.Add(document.Markup);
                }

                TryPrint(new Document { Markup = element });
                stopwatch.Stop();
                // The elapsed time covers both building the markup and the print call.
                _logger.Information("[{ModuleName}][{MethodName}] stopwatch:{Stopwatch}", "PrintService", "TryPrintCopyOrderReceipt", stopwatch.Elapsed);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[{ModuleName}][{MethodName}]: {ErrorMessage}", "PrintService", nameof(TryPrintCopyOrderReceipt), ex.Message);
            }
        }

        /// <summary>
        /// Returns the stored payment footer as one after-cheque document for the order cheque. If
        /// the order cannot be found or has no stored payments, the document is an empty left
        /// element. The footer call logs its own errors, and the timing is logged either way.
        /// </summary>
        public BeforeDoCheckActionResult GetOrderReceipt(IOrder order)
        {
            var stopwatch = Stopwatch.StartNew();
            var element = new XElement("left");

            _footerStorageService.TryAddReceiptFooterToElement(order.Id, element);
            stopwatch.Stop();
            _logger.Information("[{ModuleName}][{MethodName}] stopwatch:{Stopwatch}", "PrintService", "GetOrderReceipt", stopwatch.Elapsed);

            return new BeforeDoCheckActionResult
            {
                AfterCheque = new System.Collections.Generic.List<Document>
                {
                    new Document { Markup = element }
                }
            };
        }

        public void PrintResponseData(ResponseData responseData, string description)
        {
            var element = new XElement("left");

            ReceiptHelpers.AddResponseData(element, responseData, description, _operationService);

            var document = new Document
            {
                Markup = element
            };

            TryPrint(document);
        }

        public void PrintInfo(string description)
        {
            var element = new XElement("left");

            // Passes null response data, so only the description and whatever AddResponseData adds
            // without a response reach the printout.
            ReceiptHelpers.AddResponseData(element, null, description, _operationService);

            var document = new Document
            {
                Markup = element
            };

            TryPrint(document);
        }

        /// <summary>
        /// Both callbacks are optional and receive the same pay data and root element. Their order
        /// fixes the layout: before content, then the payment block from AddPaymentData, then after
        /// content.
        /// </summary>
        private void PrintPaymentReceipt(IOrder order, IPaymentItem payment, DejavooPayData payData, Action<DejavooPayData, XElement> beforeGenerator = null, Action<DejavooPayData, XElement> afterGenerator = null)
        {
            var element = new XElement("left");

            if (beforeGenerator != null)
                beforeGenerator(payData, element);

            ReceiptHelpers.AddPaymentData(element, order, payData);

            if (afterGenerator != null)
                afterGenerator(payData, element);

            var document = new Document
            {
                Markup = element
            };

            TryPrint(document);
        }

        /// <summary>
        /// Picks the first printer found in this order: receipt cheque printer, bill printer,
        /// document printer, then the report printer. The report printer is used without a null
        /// check. Any failure, including one from Print, is logged with its message and not
        /// rethrown.
        /// </summary>
        private void TryPrint(Document document)
        {
            try
            {
                var printerRef = _operationService.TryGetReceiptChequePrinter(false);
                if (printerRef == null)
                {
                    printerRef = _operationService.TryGetBillPrinter(null, false);
                }

                if (printerRef == null)
                {
                    printerRef = _operationService.TryGetDocumentPrinter(null, false);
                }

                if (printerRef == null)
                {
                    printerRef = _operationService.GetReportPrinter();
                }

                _operationService.Print(printerRef, document, false);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }
    }
}
