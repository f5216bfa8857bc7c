/*
 * Typed result for a single transaction: identifiers and codes as strings, a Voided flag, and
 * nested amount, general response, card, chip and receipt objects. Each nested object stays null
 * when absent from the JSON.
 */
namespace Clients.Dejavoo.Models
{
    public class ResponseData
    {
        public string PaymentType { get; set; }
        public string AuthCode { get; set; }
        public string ReferenceId { get; set; }
        public string InvoiceNumber { get; set; }
        public string SerialNumber { get; set; }
        public string BatchNumber { get; set; }
        public string TransactionNumber { get; set; }
        public string Signature { get; set; }
        public string IPosToken { get; set; }
        public string RRN { get; set; }
        public bool Voided { get; set; }
        public AmountsData Amounts { get; set; }
        public GeneralData GeneralResponse { get; set; }
        public CardData CardData { get; set; }
        public EmvData EmvData { get; set; }
        public ReceiptsData Receipts { get; set; }
    }
}
