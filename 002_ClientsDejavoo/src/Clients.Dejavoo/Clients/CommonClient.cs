/*
 * Asks a server for a terminal's status. It sends a POST to a fixed route with the tpn and auth
 * key in the query string, through the logging Execute extension. Transport failures therefore
 * come back as a response with ErrorException set, not as exceptions.
 */
using Clients.Dejavoo.Extensions;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;
using System;
using System.Net;

namespace Clients.Dejavoo.Clients
{
    public sealed class CommonClient : ICommonClient
    {
        private const string TerminalStatusRoute = "spin/v2/Common/TerminalStatus";

        private readonly ILogger _logger;

        public CommonClient(ILogger logger)
        {
            _logger = logger;
        }

        public RestResponse<ResponseData> TerminalStatus(string server, string authKey, string tpn)
        {
            // This is a process-wide static, so setting it here also changes other connections
            // made in the process.
            ServicePointManager.UseNagleAlgorithm = false;

            // Each call creates and disposes its own client.
            using var restClient = new RestClient(server).UseNewtonsoftJson();

            // Five seconds, expressed as 5000 milliseconds.
            var timeout = (int)TimeSpan.FromSeconds(5).TotalMilliseconds;

            var request = new RestRequest(TerminalStatusRoute, Method.Post) { Timeout = timeout }
                        .AddQueryParameter("request.tpn", tpn)
                        .AddQueryParameter("request.authkey", authKey)
                        .AddHeader("Content-Type", "application/json")
                        ;

            return restClient.Execute<ResponseData>(request, _logger);
        }
    }
}
