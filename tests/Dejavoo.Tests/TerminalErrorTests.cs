/*
 * Drives card payments through a scripted IPaymentClient that hands back fixed answers, to cover
 * sale status codes and a sale that gets no answer. Answer builds an OK response whose ResultCode,
 * StatusCode and Message depend on whether the code is "0000". The scripted client records each
 * Return and counts status requests, so tests can see what the plugin asked for; its other
 * operations throw NotSupportedException, so a test fails if the code under test calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Resto.Front.Api.Exceptions;
using RestSharp;
using Xunit;

namespace Dejavoo.Tests
{
    /// <summary>
    /// TerminalService's branches for the terminal's answers that the SPIn stand-in does not give.
    /// </summary>
    [Collection(nameof(StandIns))]
    public sealed class TerminalErrorTests
    {
        private readonly StandIns _standIns;

        public TerminalErrorTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        /// <summary>
        /// Each row gives the status code, text the exception message must contain, and whether a
        /// Return is expected; only the partial-payment code "0001" expects one.
        /// </summary>
        [Theory]
        [InlineData("0001", "Only partial payment available", true)]
        [InlineData("1001", "The operation was canceled.", false)]
        [InlineData("1000", "The server is busy right now.", false)]
        public void SaleErrorCodesFailThePayment(string statusCode, string message, bool returned)
        {
            var client = new ScriptedPaymentClient { SaleAnswer = Answer(statusCode) };
            using (var plugin = new PluginHarness(_standIns, client))
            {
                var order = plugin.Host.CreateOrder(21, 10m);

                // A failed sale must throw and leave the order with no tip or fee donations.
                var error = Assert.Throws<PaymentActionFailedException>(() => plugin.PayByCard(order, 10m));

                Assert.Contains(message, error.Message);
                Assert.Equal(returned, client.Returns.Any());
                Assert.Empty(order.Donations);
            }
        }

        [Fact]
        public void ASaleWithoutAnAnswerIsPolledByStatus()
        {
            // An empty RestResponse has no status and no data, so the plugin has to ask for the
            // status, which here comes back approved with card data.
            var client = new ScriptedPaymentClient { SaleAnswer = new RestResponse<ResponseData>(), StatusAnswer = Answer("0000") };
            using (var plugin = new PluginHarness(_standIns, client))
            {
                var order = plugin.Host.CreateOrder(22, 10m);

                var payment = plugin.PayByCard(order, 10m);

                // Exactly one status request is expected, and the "1111" last four digits can only
                // come from that status answer.
                Assert.Equal(1, client.StatusRequests);
                Assert.Equal("1111", plugin.Payments.GetPayData(payment).Last4);
            }
        }

        /// <summary>
        /// ResultCode is "0" and Message "Approved" only for "0000"; any other code gets "2" and
        /// "Error". The 10 amounts match the 10 orders the tests pay.
        /// </summary>
        private static RestResponse<ResponseData> Answer(string statusCode) => new RestResponse<ResponseData>
        {
            StatusCode = HttpStatusCode.OK,
            IsSuccessStatusCode = true,
            ResponseStatus = ResponseStatus.Completed,
            Data = new ResponseData
            {
                ReferenceId = "scripted",
                Amounts = new AmountsData { Amount = 10m, TotalAmount = 10m },
                CardData = new CardData { Last4 = "1111" },
                GeneralResponse = new GeneralData { ResultCode = statusCode == "0000" ? "0" : "2", StatusCode = statusCode, Message = statusCode == "0000" ? "Approved" : "Error" },
            },
        };

        private sealed class ScriptedPaymentClient : IPaymentClient
        {
            public RestResponse<ResponseData> SaleAnswer { get; set; }
            /// <summary>The terminal's answer to a status request; by default the sale's own answer.</summary>
            public RestResponse<ResponseData> StatusAnswer { get; set; }
            /// <summary>
            /// Holds the body of every Return call, which the sale-error rows check for emptiness.
            /// </summary>
            public List<DejavooBody> Returns { get; } = new List<DejavooBody>();
            public int StatusRequests { get; private set; }

            public RestResponse<ResponseData> Sale(DejavooBody body) => SaleAnswer;

            public RestResponse<ResponseData> GetStatus(StatusBody body)
            {
                // The count rises before the answer is picked, so every call is counted whichever
                // answer is returned.
                StatusRequests++;
                return StatusAnswer ?? SaleAnswer;
            }

            public RestResponse<ResponseData> Return(DejavooBody body)
            {
                Returns.Add(body);
                // Every Return is approved with "0000", so a refund the plugin sends always
                // succeeds here.
                return Answer("0000");
            }

            /// <summary>
            /// These operations are outside the tested paths; throwing makes any unexpected call
            /// fail the test.
            /// </summary>
            public RestResponse<ResponseData> Auth(DejavooBody body) => throw new NotSupportedException();
            public RestResponse<ResponseData> TipAdjust(DejavooBody body) => throw new NotSupportedException();
            public RestResponse<ResponseData> Void(DejavooBody body) => throw new NotSupportedException();
            public RestResponse<StatusListResponseData> GetStatusList(StatusListBody body) => throw new NotSupportedException();
            public RestResponse<SettleResponseData> Settle(SettleBody body) => throw new NotSupportedException();
        }
    }
}
