/*
 * Settings object that the configuration service loads, repairs and saves: server URL, bucket and
 * key strings, tip values and terminals.
 */
namespace Plugin.App.Models
{
    public class DejavooConfig
    {
        public string Server { get; set; }
        public string BucketName { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public ChequeTipValues TipValues { get; set; }
        public DejavooTerminal[] Terminals { get; set; }
    }
}
