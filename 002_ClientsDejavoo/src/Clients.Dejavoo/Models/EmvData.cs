/*
 * Holds chip-card data fields from a transaction response as strings.
 */
namespace Clients.Dejavoo.Models
{
    public class EmvData
    {
        public string ApplicationName { get; set; }
        public string AID { get; set; }
        public string TVR { get; set; }
        public string TSI { get; set; }
        public string IAD { get; set; }
        public string ARC { get; set; }
    }
}
