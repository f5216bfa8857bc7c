/*
 * Request body asking for the transactions between two indexes, with tpn, auth key, payment type
 * and timeout.
 */
namespace Clients.Dejavoo.Models
{
    public class StatusListBody
    {
        public int TransactionFromIndex { get; set; }
        public int TransactionToIndex { get; set; }
        public string Tpn { get; set; }
        public string Authkey { get; set; }
        public string PaymentType { get; set; } = "Credit";
        public int SPInProxyTimeout { get; set; } = 720;
    }
}
