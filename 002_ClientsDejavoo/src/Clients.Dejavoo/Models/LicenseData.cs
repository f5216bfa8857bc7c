/*
 * Maps the lowercase JSON field disabled to a boolean flag.
 */
namespace Clients.Dejavoo.Models
{
    public class LicenseData
    {
        [Newtonsoft.Json.JsonProperty("disabled")]
        public bool Disabled { get; set; }
    }
}
