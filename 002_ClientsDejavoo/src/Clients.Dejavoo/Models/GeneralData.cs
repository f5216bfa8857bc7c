/*
 * Holds the host and general result codes and messages of a response, all as strings.
 */
namespace Clients.Dejavoo.Models
{
    public class GeneralData
    {
        public string HostResponseCode { get; set; }
        public string HostResponseMessage { get; set; }
        public string ResultCode { get; set; }
        public string StatusCode { get; set; }
        public string Message { get; set; }
        public string DetailedMessage { get; set; }
    }
}
