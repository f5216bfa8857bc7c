/*
 * Holds the customer and merchant receipt strings of a transaction.
 */
namespace Clients.Dejavoo.Models
{
    public class ReceiptsData
    {
        public string Customer { get; set; }
        public string Merchant { get; set; }
    }
}
