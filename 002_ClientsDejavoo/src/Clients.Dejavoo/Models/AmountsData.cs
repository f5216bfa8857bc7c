/*
 * Holds the decimal amount breakdown of a transaction: total, base, tip, fee and tax.
 */
namespace Clients.Dejavoo.Models
{
    public class AmountsData
    {
        public decimal TotalAmount { get; set; }
        public decimal Amount { get; set; }
        public decimal TipAmount { get; set; }
        public decimal FeeAmount { get; set; }
        public decimal TaxAmount { get; set; }
    }
}
