/*
 * Starts the plugin against an in-memory host and the shared servers, and checks what it does
 * while running: the payment systems, cheque processor and buttons it registers and removes again,
 * how transaction files in the S3 bucket become payments of matching delivery orders, and how the
 * Settle button closes terminal batches. Each test builds a PluginHarness, points the static
 * PluginContext at its host, and disposes the plugin before most assertions. Tests that wait on a
 * bucket file poll every 100 ms for up to 20 seconds and then assert whether or not the file
 * appeared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using Plugin.App;
using Plugin.App.Models;
using Plugin.App.Processors;
using Resto.Front.Api;
using Xunit;

namespace Dejavoo.Tests
{
    [Collection(nameof(StandIns))]
    public sealed class StartTests
    {
        private readonly StandIns _standIns;

        public StartTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        /// <summary>
        /// PluginContext is static, so each test repoints it at its own host before the plugin is
        /// built.
        /// </summary>
        private static DejavooPlugin Start(PluginHarness plugin)
        {
            PluginContext.Operations = plugin.Host;
            PluginContext.Integration = plugin.Host;
            return new DejavooPlugin();
        }

        [Fact]
        public void TheStartRegistersThePaymentSystemsTheChequeProcessorAndTheButtons()
        {
            using (var plugin = new PluginHarness(_standIns, joinByHand: false))
            {
                var host = plugin.Host;
                using (Start(plugin))
                {
                    // Sorting makes the check independent of the order the plugin registers in.
                    Assert.Equal(
                        new[] { CardPaymentProcessor.SystemKey, FeePaymentProcessor.SystemKey, TipPaymentProcessor.SystemKey },
                        host.PaymentSystems.Select(item => item.PaymentSystemKey).OrderBy(item => item));
                    Assert.IsType<ChequeTaskProcessor>(host.ChequeTaskProcessors.Single());
                    Assert.Equal(new[] { "Adjust tips", "Dejavoo settings", "Settle" }, host.Buttons.OrderBy(item => item));
                }

                // Once the plugin is disposed, every registration it made must be gone from the
                // host.
                Assert.Empty(host.PaymentSystems);
                Assert.Empty(host.ChequeTaskProcessors);
                Assert.Empty(host.Buttons);
            }
        }

        [Fact]
        public void ARemotePaymentBecomesAPreliminaryCardPaymentOfTheMatchingDeliveryOrder()
        {
            using (var plugin = new PluginHarness(_standIns, joinByHand: false))
            {
                var order = plugin.Host.CreateOrder(31, 25m, isDelivery: true);
                // A fresh folder name per test keeps its files apart from other tests' files in
                // the shared bucket.
                var folder = Guid.NewGuid().ToString("N");
                // Doubled braces are string.Format escapes; {0} fills Id and {1} ClerkId. Amounts
                // are in cents: SurchargeAmount 88 gives the 0.88 fee and TipAmount 300 the 3 tip
                // checked below.
                const string transaction = "{{\"Id\":\"{0}\",\"Number\":\"501\",\"ClerkId\":\"{1}\",\"Amount\":2500,\"SurchargeAmount\":88,\"TipAmount\":300,\"Status\":1,\"CardNumber\":\"4242\",\"TPN\":\"" + StandIns.Tpn + "\"}}";
                // Two files with ClerkId 31 and 32; the test expects only the 31 file, matching
                // the order created above, to be taken, while the 32 file stays in place.
                _standIns.PutFile($"{folder}/tx_{StandIns.Tpn}_31.json", string.Format(transaction, folder + "-31", 31));
                _standIns.PutFile($"{folder}/tx_{StandIns.Tpn}_32.json", string.Format(transaction, folder + "-32", 32));

                using (Start(plugin))
                {
                    var stopwatch = Stopwatch.StartNew();
                    // Without this wait the plugin could be disposed before it handles the file;
                    // its copy under "Successful transactions/" marks that handling ended.
                    while (!File.Exists(_standIns.BucketFile($"Successful transactions/{folder}/tx_{StandIns.Tpn}_31.json")) && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
                        Thread.Sleep(100);
                }

                var payment = (InMemoryHost.PaymentItem)order.Payments.Single();
                Assert.True(payment.IsPreliminary);
                Assert.Equal(plugin.CardType.Id, payment.Type.Id);
                Assert.Equal(folder + "-31", plugin.Payments.GetPayData(payment).ReferenceId);
                Assert.Equal(3m, order.Donations.Single(item => item.Type.Id == plugin.TipType.Id).Sum);
                Assert.Equal(0.88m, order.Donations.Single(item => item.Type.Id == plugin.FeeType.Id).Sum);
                // The original key is gone, so the file was moved rather than copied.
                Assert.False(File.Exists(_standIns.BucketFile($"{folder}/tx_{StandIns.Tpn}_31.json")));
                Assert.True(File.Exists(_standIns.BucketFile($"{folder}/tx_{StandIns.Tpn}_32.json")));
            }
        }

        [Fact]
        public void ARemotePaymentWhoseFileCannotBeMovedToSuccessfulIsMovedToFailed()
        {
            using (var plugin = new PluginHarness(_standIns, joinByHand: false))
            {
                plugin.Host.CreateOrder(33, 25m, isDelivery: true);
                var folder = Guid.NewGuid().ToString("N");
                _standIns.PutFile($"{folder}/tx_{StandIns.Tpn}_33.json", "{\"Id\":\"" + folder + "\",\"ClerkId\":\"33\",\"Amount\":2500,\"Status\":1,\"TPN\":\"" + StandIns.Tpn + "\"}");
                // A plain file sits where the "Successful transactions/{folder}" folder would be,
                // so the move there cannot succeed and the plugin falls back to "Failed
                // transactions".
                _standIns.PutFile($"Successful transactions/{folder}", "a file where the folder would be");

                using (Start(plugin))
                {
                    var stopwatch = Stopwatch.StartNew();
                    // The wait ends on the ".report" file; the transaction file itself is checked
                    // afterwards.
                    while (!File.Exists(_standIns.BucketFile($"Failed transactions/{folder}/tx_{StandIns.Tpn}_33.json.report")) && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
                        Thread.Sleep(100);
                }

                Assert.True(File.Exists(_standIns.BucketFile($"Failed transactions/{folder}/tx_{StandIns.Tpn}_33.json")));
                Assert.False(File.Exists(_standIns.BucketFile($"{folder}/tx_{StandIns.Tpn}_33.json")));
            }
        }

        [Fact]
        public void SettleClosesTheBatchOfEachConfiguredTerminal()
        {
            var second = new DejavooTerminal { Tpn = StandIns.SecondTpn, AuthKey = StandIns.SecondAuthKey };
            using (var plugin = new PluginHarness(_standIns, null, true, false, second))
            {
                // A direct client makes one 5 sale on each terminal before the plugin starts, so
                // both batches hold an open transaction for Settle to close.
                var client = new PaymentClient(new DejavooClientConfig { Server = _standIns.Spin.Url }, StandIns.Logger);
                var sales = new[] { (StandIns.Tpn, StandIns.AuthKey), (second.Tpn, second.AuthKey) }
                    .Select(item => new DejavooBody(item.Item1, item.Item2, 5m, Guid.NewGuid().ToString(), "41"))
                    .ToList();
                sales.ForEach(item => client.Sale(item));

                using (Start(plugin))
                {
                    plugin.Host.PressButton("Settle");
                }

                // Each sale's status is read back after the Settle button ran, and every one must
                // report status code "1015".
                Assert.All(sales, item => Assert.Equal("1015",
                    client.GetStatus(new StatusBody { Tpn = item.Tpn, Authkey = item.Authkey, ReferenceId = item.ReferenceId }).Data.GeneralResponse.StatusCode));
            }
        }
    }
}
