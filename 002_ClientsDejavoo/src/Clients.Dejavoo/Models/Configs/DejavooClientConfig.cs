/*
 * Configuration holding a single server address string.
 */
namespace Clients.Dejavoo.Models.Configs
{
    public class DejavooClientConfig
    {
        public string Server { get; set; }
    }
}
