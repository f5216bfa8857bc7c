/*
 * One configured terminal as saved in the config. The configurator sets MerchantNumber to 1 and
 * marks only the first terminal added as main.
 */
namespace Plugin.App.Models
{
    public class DejavooTerminal
    {
        public string Tpn { get; set; }
        public string AuthKey { get; set; }
        public int MerchantNumber { get; set; }
        public bool IsMain { get; set; }
    }
}
