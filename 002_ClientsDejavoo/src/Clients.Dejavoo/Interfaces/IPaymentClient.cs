/*
 * Contract that PaymentClient implements, with one synchronous method per payment operation. Each
 * method takes a request body and returns the typed RestSharp response, and status-list and
 * settlement have their own body and response types.
 */
using Clients.Dejavoo.Models;
using RestSharp;

namespace Clients.Dejavoo.Interfaces
{
    public interface IPaymentClient
    {
        RestResponse<ResponseData> Auth(DejavooBody body);

        RestResponse<ResponseData> TipAdjust(DejavooBody body);

        RestResponse<ResponseData> Return(DejavooBody body);

        RestResponse<ResponseData> Void(DejavooBody body);

        RestResponse<ResponseData> Sale(DejavooBody body);

        RestResponse<StatusListResponseData> GetStatusList(StatusListBody body);

        RestResponse<ResponseData> GetStatus(StatusBody body);

        RestResponse<SettleResponseData> Settle(SettleBody body);
    }
}
