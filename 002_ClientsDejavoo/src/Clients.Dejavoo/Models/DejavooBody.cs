/*
 * Request body carrying an amount, an optional tip, identifiers and the auth key. Payment type,
 * receipt flags and SPInProxyTimeout have defaults.
 */
namespace Clients.Dejavoo.Models
{
    public class DejavooBody
    {
        public DejavooBody() { }

        /// <summary>
        /// Sets only the listed fields; MerchantNumber, the receipt flags and SPInProxyTimeout keep
        /// their initializer values. paymentType defaults to Credit, matching the property.
        /// </summary>
        public DejavooBody(string tpn, string authkey, decimal amount, string referenceId, string invoiceNumber, decimal? tipAmount = null, string paymentType = "Credit")
        {
            Tpn = tpn;
            Authkey = authkey;
            Amount = amount;
            ReferenceId = referenceId;
            InvoiceNumber = invoiceNumber;
            TipAmount = tipAmount;
            PaymentType = paymentType;
        }

        public decimal Amount { get; set; }
        public decimal? TipAmount { get; set; }
        public string ReferenceId { get; set; }
        public string Tpn { get; set; }
        /// <summary>
        /// Serialized under this name, the property is masked as "***" by the logging extension
        /// when the body is logged.
        /// </summary>
        public string Authkey { get; set; }

        public int MerchantNumber { get; set; }
        public string InvoiceNumber { get; set; }
        public string PaymentType { get; set; } = "Credit";
        public string PrintReceipt { get; set; } = "No";
        public string GetReceipt { get; set; } = "No";
        public bool CaptureSignature { get; set; }
        public bool GetExtendedData { get; set; }
        public int SPInProxyTimeout { get; set; } = 720;
    }
}
