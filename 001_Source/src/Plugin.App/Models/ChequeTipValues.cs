/*
 * Groups three integer tip values; the defaults set elsewhere are 20, 22 and 25.
 */
namespace Plugin.App.Models
{
    public class ChequeTipValues
    {
        public int TipLowest { get; set; }
        public int TipMiddle { get; set; }
        public int TipHighest { get; set; }
    }
}
