using System;
using System.Linq;
using System.Xml.Linq;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Dejavoo.Tests
{
    /// <summary>
    /// Shares the StandIns collection with ClientsTests, so the two classes never run at the same
    /// time against the one SPIn batch.
    /// </summary>
    [Collection(nameof(StandIns))]
    public sealed class PluginTests
    {
        private readonly StandIns _standIns;

        public PluginTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        /// <summary>
        /// Reads back the DejavooPayData that the plugin stores as JSON in the external payment
        /// item's custom data.
        /// </summary>
        private static DejavooPayData PayData(IPaymentItem payment) =>
            ((ExternalPaymentItemAdditionalData)payment.AdditionalData).CustomData.GetObjectFromJson<DejavooPayData>();

        /// <summary>
        /// Flattens printed markup into text, one line per element: its attribute values, then its
        /// Value, which includes its descendants' text. Assertions can then find words whether they
        /// sit in attributes or in content.
        /// </summary>
        private static string Text(XElement markup) =>
            string.Join("\n", markup.DescendantsAndSelf().Select(item => string.Join(" ", item.Attributes().Select(attribute => attribute.Value)) + item.Value));

        [Fact]
        public void CardPaymentKeepsThePayDataAndAddsTheTipAndFeeDonations()
        {
            using (var plugin = new PluginHarness(_standIns))
            {
                var order = plugin.Host.CreateOrder(11, 40m);
                // Paying straight through the host reaches the licence check and is refused.
                // PayByCard then takes the path the host uses after CollectData.
                var refusal = Assert.Throws<PaymentActionFailedException>(() => plugin.Host.Pay(order, plugin.CardType, 40m));
                Assert.Equal("The Dejavoo plugin license is not active. Please contact your dealer.", refusal.Message);

                var payment = plugin.PayByCard(order, 40m);

                var payData = PayData(payment);
                Assert.Equal(40m, payData.Amount);
                Assert.Equal("4242", payData.Last4);
                Assert.Equal(StandIns.Tpn, payData.CreateBody.Tpn);
                // 40 gives a tip of 6 (15%) and a fee of 1.4 (3.5%).
                Assert.Equal(6m, order.Donations.Single(item => item.Type.Id == plugin.TipType.Id).Sum);
                Assert.Equal(1.4m, order.Donations.Single(item => item.Type.Id == plugin.FeeType.Id).Sum);
                // The donation's pay data is tied to the card payment by the same reference id.
                Assert.Equal(payData.ReferenceId, plugin.Payments.GetPayData(order.Donations.First()).ReferenceId);
            }
        }

        [Fact]
        public void CardPaymentWithoutAMainTerminalPrintsAndFails()
        {
            using (var plugin = new PluginHarness(_standIns, hasMainTerminal: false))
            {
                var order = plugin.Host.CreateOrder(12, 10m);

                // With no terminal marked as main the payment fails, its message is also printed,
                // and no donations are added.
                var error = Assert.Throws<PaymentActionFailedException>(() => plugin.PayByCard(order, 10m));

                Assert.Contains("The payment terminal is not configured.", error.Message);
                Assert.Contains(plugin.Host.Printed, item => Text(item).Contains("The payment terminal is not configured."));
                Assert.Empty(order.Donations);
            }
        }

        [Fact]
        public void RefundIsRefusedWithoutALicenseAndCancelReturnsAtTheTerminal()
        {
            using (var plugin = new PluginHarness(_standIns))
            {
                var order = plugin.Host.CreateOrder(13, 20m);
                var payment = plugin.PayByCard(order, 20m);
                var customData = ((ExternalPaymentItemAdditionalData)payment.AdditionalData).CustomData;

                // The host's refund is refused by the licence, which leaves the tip and fee
                // donations in place.
                var error = Assert.Throws<PaymentActionFailedException>(() => plugin.Host.Refund(order, payment));
                Assert.Equal("The Dejavoo plugin license is not active. Please contact your dealer.", error.Message);
                Assert.Equal(2, order.Donations.Count);

                // Cancel is called directly, with the payment's custom data handed over as the
                // host would hand it.
                plugin.Terminal.Cancel(order.Id, payment.Id, new DataContext(customData));

                Assert.Empty(order.Donations);
                Assert.Equal(0, plugin.Footer.CountPayments(order.Id));
                var list = new PaymentClient(new DejavooClientConfig { Server = _standIns.Spin.Url }, StandIns.Logger)
                    .GetStatusList(new StatusListBody { Tpn = StandIns.Tpn, Authkey = StandIns.AuthKey, TransactionToIndex = 100000 });
                // A TransactionToIndex past the end of the batch takes every kept transaction. The
                // last one is expected to be the return made by Cancel, whose 20.7 matches the
                // sale's 20 plus its 0.7 fee (3.5% of 20).
                Assert.Equal(20.7m, list.Data.Transactions.Last().Amounts.Amount);
            }
        }

        [Fact]
        public void SilentPaymentNeedsDejavooDataThatMatchesTheSum()
        {
            using (var plugin = new PluginHarness(_standIns))
            {
                var order = plugin.Host.CreateOrder(14, 30m);
                var context = new DataContext(new DejavooPayData { Amount = 25m, ReferenceId = "remote-1" }.ToJson());

                // The data names 25 while the sum is 30. CanPaySilently still answers true when
                // Dejavoo data is present and false without it, and PaySilently then refuses the
                // mismatch.
                Assert.True(plugin.Card.CanPaySilently(30m, order.Id, plugin.CardType.Id, context));
                Assert.False(plugin.Card.CanPaySilently(30m, order.Id, plugin.CardType.Id, new DataContext(null)));
                var error = Assert.Throws<PaymentActionFailedException>(() =>
                    plugin.Card.PaySilently(30m, order, null, Guid.NewGuid(), null, plugin.Host.User, null, context));
                Assert.Contains("differs", error.Message);
            }
        }

        [Fact]
        public void TipAndFeeTypesCannotBeAddedWithoutALicense()
        {
            using (var plugin = new PluginHarness(_standIns))
            {
                var order = plugin.Host.CreateOrder(15, 30m);

                // The tip processor's CollectData must be refused as well, though only the fee
                // processor's message is checked.
                Assert.Throws<PaymentActionFailedException>(() =>
                    plugin.Tip.CollectData(order.Id, plugin.TipType.Id, plugin.Host.User, null, null, new DataContext(null)));
                var error = Assert.Throws<PaymentActionFailedException>(() =>
                    plugin.Fee.CollectData(order.Id, plugin.FeeType.Id, plugin.Host.User, null, null, new DataContext(null)));
                Assert.Equal("The Dejavoo plugin license is not active. Please contact your dealer.", error.Message);
            }
        }

        [Fact]
        public void ClosingAnOrderPrintsTheMerchantCopyAndReturnsTheFooter()
        {
            using (var plugin = new PluginHarness(_standIns))
            {
                var order = plugin.Host.CreateOrder(16, 50m);
                var payData = PayData(plugin.PayByCard(order, 50m));
                // Clearing the printed list makes the first entry after Close the merchant copy
                // printed on closing.
                plugin.Host.Printed.Clear();

                var footer = Text(plugin.Host.Close(order).AfterCheque.Single().Markup);

                var copy = Text(plugin.Host.Printed.First());
                Assert.Contains("MERCHANT COPY", copy);
                // 50 gives a tip of 7.50 (15%) and a fee of 1.75 (3.5%), so the total is 50 + 7.50
                // + 1.75 = 59.25.
                Assert.Contains("Dejavoo Card $50.00", copy);
                Assert.Contains("Dejavoo Tip $7.50", copy);
                Assert.Contains("Dejavoo Fee $1.75", copy);
                Assert.Contains("TOTAL AMT $59.25", copy);
                Assert.Contains(payData.AuthCode, footer);
                // The footer's 20% line comes from the harness's middle tip value: 20% of 50 is
                // 10.
                Assert.Contains("20% tip: $10.00", footer);

                var refund = plugin.Cheque.BeforeDoCheckAction(new ChequeTask { OrderId = order.Id, IsRefund = true }, null, null, null);
                // A refund receipt is expected to get no footer.
                Assert.Null(refund.AfterCheque);
            }
        }

        [Fact]
        public void TipAdjustmentOfAClosedOrderChangesTheTipAtTheTerminalAndTheDonation()
        {
            using (var plugin = new PluginHarness(_standIns))
            {
                var order = plugin.Host.CreateOrder(17, 60m);
                var payment = plugin.PayByCard(order, 60m);
                plugin.Host.Close(order);
                // After closing, the tip on 60 at 15% is 9.
                Assert.Equal(9m, plugin.Payments.GetDejavooPayments().Single(item => item.PaymentId == payment.Id).Tip);

                plugin.Terminal.AdjustTipToPayment(order, payment, 12m, plugin.Host);

                Assert.Equal(12m, order.Donations.Single(item => item.Type.Id == plugin.TipType.Id).Sum);
                // The terminal transaction is looked up by the payment's Id, which the plugin is
                // expected to send as the reference id.
                var status = new PaymentClient(new DejavooClientConfig { Server = _standIns.Spin.Url }, StandIns.Logger)
                    .GetStatus(new StatusBody { Tpn = StandIns.Tpn, Authkey = StandIns.AuthKey, ReferenceId = payment.Id.ToString() });
                Assert.Equal(12m, status.Data.Amounts.TipAmount);
            }
        }

        [Fact]
        public void AnInvalidServerFallsBackToTheDefaultAndIsSaved()
        {
            using (var plugin = new PluginHarness(_standIns))
            {
                var config = plugin.Config.Get();
                // An unusable server value is saved to show that Load replaces it with the default
                // server and writes that back to the config file.
                config.Server = "not a server";
                plugin.Config.Save(config);

                Assert.Equal("https://api.spinpos.net", plugin.Config.Load().Server);
                Assert.Contains("https://api.spinpos.net", System.IO.File.ReadAllText(System.IO.Path.Combine(plugin.ConfigsFolder, "dejavoo_config.xml")));
                // The other settings survive the replacement, so TipHighest stays at the harness's
                // 25.
                Assert.Equal(25, plugin.Config.Get().TipValues.TipHighest);
            }
        }
    }
}
