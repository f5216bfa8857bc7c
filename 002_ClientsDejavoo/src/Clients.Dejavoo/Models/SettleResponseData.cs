/*
 * Settlement result holding only the general response codes and messages.
 */
namespace Clients.Dejavoo.Models
{
    public class SettleResponseData
    {
        public GeneralData GeneralResponse { get; set; }
    }
}
