/*
 * Sends each payment operation as a JSON POST to its own route under the configured server
 * address, and returns the typed RestSharp response. One RestClient is built in the constructor
 * with Newtonsoft.Json as its serializer, and every call reuses it. Each public method repeats the
 * same three steps: set a seven-minute timeout, attach the body as JSON, and pass the request and
 * the logger to the Execute overload from the extensions namespace. Nothing changes after
 * construction, so calls share only the client and the logger.
 */
using Clients.Dejavoo.Extensions;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;
using System;
using System.Net;

namespace Clients.Dejavoo.Clients
{
    public sealed class PaymentClient : IPaymentClient
    {
        /// <summary>
        /// Routes are relative paths resolved against _config.Server, which is the RestClient's
        /// base address, and each public method uses exactly one of them.
        /// </summary>
        private const string AuthRoute = "v2/Payment/Auth";

        private const string TipAdjustRoute = "v2/Payment/TipAdjust";

        private const string ReturnRoute = "v2/Payment/Return";

        private const string VoidRoute = "v2/Payment/Void";

        private const string SaleRoute = "v2/Payment/Sale";

        private const string StatusListRoute = "v2/Payment/StatusList";

        private const string StatusRoute = "v2/Payment/Status";

        private const string SettleRoute = "v2/Payment/Settle";

        private readonly ILogger _logger;

        private readonly DejavooClientConfig _config;

        private readonly RestClient _client;

        public PaymentClient(DejavooClientConfig config, ILogger logger)
        {
            this._config = config;
            this._logger = logger;

            // This static ServicePointManager setting turns off Nagle's algorithm for the whole
            // process, so small request packets are sent without waiting to be coalesced. It
            // applies to service points created afterwards, not just to this client.
            ServicePointManager.UseNagleAlgorithm = false;

            try
            {
                // UseNewtonsoftJson replaces RestSharp's default serializer, so AddJsonBody and
                // typed responses both go through Newtonsoft.Json. If the Server value cannot form
                // a base address, the exception is thrown here.
                this._client = new RestClient(this._config.Server).UseNewtonsoftJson();
            }
            catch (Exception ex)
            {
                // The exception is only logged at Information level and not rethrown, so the
                // instance is still created with _client unassigned.
                _logger.Information("Server value is incorrect, need to set the correct value and restart IikoFront, ErrorMessage: {ErrorMesage}", ex.Message);
            }
        }

        /// <inheritdoc />
        public RestResponse<SettleResponseData> Settle(SettleBody body)
        {
            // Seven minutes converts to 420,000 milliseconds. The same value is repeated in every
            // method below, so a different timeout has to be set in each one.
            var timeout = (int)TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(PaymentClient.SettleRoute, Method.Post) { Timeout = timeout }.AddJsonBody(body)
                .AddHeader("Content-Type", "application/json");

            // The typed response is returned as Execute gives it, with no status or error check in
            // this class.
            return this._client.Execute<SettleResponseData>(request, this._logger);
        }

        /// <inheritdoc />
        public RestResponse<ResponseData> Auth(DejavooBody body)
        {
            // Only the route, the body type and the response type differ between the eight
            // methods, so a change to headers or timeout must be repeated in all of them.
            var timeout = (int)TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(PaymentClient.AuthRoute, Method.Post) { Timeout = timeout }.AddJsonBody(body)
                .AddHeader("Content-Type", "application/json");

            return this._client.Execute<ResponseData>(request, this._logger);
        }

        /// <inheritdoc />
        public RestResponse<ResponseData> TipAdjust(DejavooBody body)
        {
            var timeout = (int)TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(PaymentClient.TipAdjustRoute, Method.Post) { Timeout = timeout }.AddJsonBody(body)
                .AddHeader("Content-Type", "application/json");

            return this._client.Execute<ResponseData>(request, this._logger);
        }

        /// <inheritdoc />
        public RestResponse<ResponseData> Return(DejavooBody body)
        {
            var timeout = (int)TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(PaymentClient.ReturnRoute, Method.Post) { Timeout = timeout }.AddJsonBody(body)
                .AddHeader("Content-Type", "application/json");

            return this._client.Execute<ResponseData>(request, this._logger);
        }

        /// <inheritdoc />
        public RestResponse<ResponseData> Void(DejavooBody body)
        {
            var timeout = (int)TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(PaymentClient.VoidRoute, Method.Post) { Timeout = timeout }.AddJsonBody(body)
                .AddHeader("Content-Type", "application/json");

            return this._client.Execute<ResponseData>(request, this._logger);
        }

        /// <inheritdoc />
        public RestResponse<ResponseData> Sale(DejavooBody body)
        {
            var timeout = (int)TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(PaymentClient.SaleRoute, Method.Post) { Timeout = timeout }.AddJsonBody(body)
                .AddHeader("Content-Type", "application/json");

            return this._client.Execute<ResponseData>(request, this._logger);
        }

        /// <inheritdoc />
        public RestResponse<StatusListResponseData> GetStatusList(StatusListBody body)
        {
            var timeout = (int)TimeSpan.FromMinutes(7).TotalMilliseconds;
            // Status queries are also sent as POST with a JSON body, not as GET.
            var request = new RestRequest(PaymentClient.StatusListRoute, Method.Post) { Timeout = timeout }.AddJsonBody(body)
                .AddHeader("Content-Type", "application/json");

            return this._client.Execute<StatusListResponseData>(request, this._logger);
        }

        /// <inheritdoc />
        public RestResponse<ResponseData> GetStatus(StatusBody body)
        {
            // GetStatus returns the same ResponseData type as the transaction calls, unlike
            // GetStatusList and Settle.
            var timeout = (int)TimeSpan.FromMinutes(7).TotalMilliseconds;
            var request = new RestRequest(PaymentClient.StatusRoute, Method.Post) { Timeout = timeout }.AddJsonBody(body)
                .AddHeader("Content-Type", "application/json");

            return this._client.Execute<ResponseData>(request, this._logger);
        }
    }
}
