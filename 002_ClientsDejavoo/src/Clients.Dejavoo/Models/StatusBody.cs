/*
 * Request body for a status query by reference id. It shares DejavooBody's default payment type,
 * receipt flags and timeout but carries no amounts.
 */
namespace Clients.Dejavoo.Models
{
    public class StatusBody
    {
        public string ReferenceId { get; set; }
        public string Tpn { get; set; }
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
