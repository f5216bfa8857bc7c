/*
 * Transaction list result: an array of ResponseData plus the general response.
 */
namespace Clients.Dejavoo.Models
{
    public class StatusListResponseData
    {
        public ResponseData[] Transactions { get; set; }
        public GeneralData GeneralResponse { get; set; }
    }
}
