using System;
using System.IO;
using System.Linq;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models.Configs;
using Plugin.App.Models;
using Plugin.App.Processors;
using Plugin.App.Services;
using Plugin.App.Services.Configs;
using Plugin.App.Services.Dejavoo;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Dejavoo.Tests
{
    /// <summary>
    /// The in-memory host with the Dejavoo payment and donation types and the settings, and the plugin's classes joined
    /// as the start joins them (registered with the host unless the test starts the plugin itself).
    /// </summary>
    public sealed class PluginHarness : IDisposable
    {
        /// <summary>
        /// joinByHand false builds everything but leaves registration to the test. otherTerminals
        /// are added after the first terminal, which is main only when hasMainTerminal is true.
        /// </summary>
        public PluginHarness(StandIns standIns, IPaymentClient paymentClient = null, bool hasMainTerminal = true, bool joinByHand = true, params DejavooTerminal[] otherTerminals)
        {
            // Each harness gets its own configs folder, and Dispose deletes it.
            ConfigsFolder = Path.Combine(Path.GetTempPath(), "dejavoo-configs-" + Guid.NewGuid().ToString("N"));
            Host = new InMemoryHost(ConfigsFolder);
            CardType = Host.AddPaymentType("Dejavoo Card", PaymentTypeKind.External, CardPaymentProcessor.SystemKey);
            TipType = Host.AddPaymentType("Dejavoo Tip", PaymentTypeKind.External, TipPaymentProcessor.SystemKey);
            FeeType = Host.AddPaymentType("Dejavoo Fee", PaymentTypeKind.External, FeePaymentProcessor.SystemKey);
            // The donations tie tips and fees to their own external payment types, which the tip
            // and fee processors serve.
            Host.AddDonationType("Tips", TipType);
            Host.AddDonationType("Fee", FeeType);

            var logger = StandIns.Logger;
            // One new cache is shared by the config service, the remote payment client and the
            // print service, so they see the same cached entries. It is not shared with other
            // harnesses.
            var cache = StandIns.NewCache();
            Config = new DejavooConfigurationService(Host, cache, logger);
            Config.Save(new DejavooConfig
            {
                Server = standIns.Spin.Url,
                BucketName = StandIns.Bucket,
                AccessKey = "access",
                SecretKey = "secret",
                Terminals = new[] { new DejavooTerminal { Tpn = StandIns.Tpn, AuthKey = StandIns.AuthKey, MerchantNumber = 1, IsMain = hasMainTerminal } }
                    .Concat(otherTerminals).ToArray(),
                TipValues = new ChequeTipValues { TipLowest = 18, TipMiddle = 20, TipHighest = 25 },
            });

            var remotePaymentClient = new RemotePaymentClient(logger, cache);
            Payments = new PaymentsService(logger, Host);
            Footer = new ReceiptFooterStorageService(logger, Payments, Host, Config);
            var printService = new PrintService(logger, cache, Host, Footer, Config);
            var license = new LicenseService(logger, remotePaymentClient, Config);
            Terminal = new TerminalService(logger, Host.GetCredentials(), Host,
                paymentClient ?? new PaymentClient(new DejavooClientConfig { Server = standIns.Spin.Url }, logger),
                Payments, printService, new RemotePaymentService(remotePaymentClient, Config), Footer, Config);

            Card = new CardPaymentProcessor(logger, Host.GetCredentials(), Terminal, printService, license, Host);
            Tip = new TipPaymentProcessor(license, logger);
            Fee = new FeePaymentProcessor(license, logger);
            Cheque = new ChequeTaskProcessor(logger, Host, printService);
            // The test that starts the plugin itself registers these processors. Registering them
            // here as well would join them twice.
            if (!joinByHand)
            {
                return;
            }

            Host.RegisterPaymentSystem(Card);
            Host.RegisterPaymentSystem(Tip);
            Host.RegisterPaymentSystem(Fee);
            Host.RegisterChequeTaskProcessor(Cheque);
        }

        public string ConfigsFolder { get; }
        public InMemoryHost Host { get; }
        public IPaymentType CardType { get; }
        public IPaymentType TipType { get; }
        public IPaymentType FeeType { get; }
        public DejavooConfigurationService Config { get; }
        public PaymentsService Payments { get; }
        public ReceiptFooterStorageService Footer { get; }
        public TerminalService Terminal { get; }
        public CardPaymentProcessor Card { get; }
        public TipPaymentProcessor Tip { get; }
        public FeePaymentProcessor Fee { get; }
        public ChequeTaskProcessor Cheque { get; }

        /// <summary>
        /// What the host does for a cashier's card payment after CollectData, which the licence refuses here: the payment
        /// item stands on the order without Dejavoo data, so the host completes it with the registered card processor's Pay
        /// and keeps the custom data that it sets on the item.
        /// </summary>
        public IPaymentItem PayByCard(IOrder order, decimal sum)
        {
            // The preliminary item carries empty external data, so it stands on the order without
            // Dejavoo data before Pay completes it.
            Host.AddPreliminaryPaymentItem(sum, new ExternalPaymentItemAdditionalData(), CardType, order, Host.GetCredentials());
            return Host.Pay(order, CardType, sum);
        }

        public void Dispose()
        {
            Directory.Delete(ConfigsFolder, true);
        }
    }

    /// <summary>
    /// The payment's data as the host hands it to a processor.
    /// </summary>
    public sealed class DataContext : IPaymentDataContext
    {
        /// <summary>
        /// Custom data set by a processor is returned by later GetCustomData calls on the same
        /// context.
        /// </summary>
        private string _customData;

        public DataContext(string customData) => _customData = customData;

        public string GetCustomData() => _customData;

        public void SetCustomData(string data) => _customData = data;
    }
}
