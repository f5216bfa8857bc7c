/*
 * Card payment details from a Dejavoo terminal. They are stored as JSON in a payment item and read
 * back by PaymentsService.GetPayData. Receipts print Amount, PreTips and Fee, and add them up for
 * the total.
 */
using Clients.Dejavoo.Models;

namespace Plugin.App.Models
{
    public class DejavooPayData
    {
        public decimal Amount { get; set; }
        public decimal Fee { get; set; }
        public decimal PreTips { get; set; }
        public string Last4 { get; set; }
        public string CardType { get; set; }
        public string AuthCode { get; set; }
        public string BatchNumber { get; set; }
        public string PaymentType { get; set; }
        public string ReferenceId { get; set; }
        public string TransactionNumber { get; set; }
        public DejavooBody CreateBody { get; set; }
    }
}
