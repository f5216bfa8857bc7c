/*
 * Contract for printing Dejavoo documents: payment receipts for merchant and customer built from
 * the order, payment and stored pay data, a copy of an order receipt, and slips made from terminal
 * responses or plain text.
 */
using Clients.Dejavoo.Models;
using Plugin.App.Models;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
    public interface IPrintService
    {
        void TryPrintPaymentReceipt(IOrder order, IPaymentItem payment, DejavooPayData payData);

        void PrintPaymentReceiptForMerchant(IOrder order, IPaymentItem payment, DejavooPayData payData);

        void PrintPaymentReceiptForCustomer(IOrder order, IPaymentItem payment, DejavooPayData payData);

        void TryPrintCopyOrderReceipt(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions);

        /// <summary>
        /// Returns the order receipt as a BeforeDoCheckActionResult instead of printing it itself.
        /// </summary>
        BeforeDoCheckActionResult GetOrderReceipt(IOrder order);

        void PrintResponseData(ResponseData responseData, string description);

        void PrintInfo(string description);
    }
}
