/*
 * Holds the card details returned with a transaction, all kept as strings.
 */
namespace Clients.Dejavoo.Models
{
    public class CardData
    {
        public string CardType { get; set; }
        public string EntryType { get; set; }
        public string Last4 { get; set; }
        public string First4 { get; set; }
        public string ExpirationDate { get; set; }
        public string Name { get; set; }
    }
}
