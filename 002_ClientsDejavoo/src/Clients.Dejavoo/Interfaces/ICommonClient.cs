/*
 * Declares a terminal status query that takes server, auth key and TPN on each call.
 */
using Clients.Dejavoo.Models;
using RestSharp;

namespace Clients.Dejavoo.Interfaces
{
    public interface ICommonClient
    {
        RestResponse<ResponseData> TerminalStatus(string server, string authKey, string tpn);
    }
}
