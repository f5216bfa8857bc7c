/*
 * Acts as the plugin's entry point. It builds an Autofac container around iikoFront's operation
 * and integration services, then resolves every class marked with PrecreationAttribute and
 * registers it with the host as a payment system, a cheque task processor, or both. It also adds
 * three plugin-menu buttons and starts a timer that runs the terminal service's RemotePay every 30
 * seconds. All host registrations go into one subscription list. Dispose releases that list and
 * the container under the lock the timer callback holds, so it waits for a RemotePay that is
 * already running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autofac;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models.Configs;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services;
using Plugin.App.Services.Configs;
using Plugin.App.Services.Dejavoo;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Devices;
using Serilog;

namespace Plugin.App
{
    /// <summary>
    /// Точка входа плагина: iikoFront создаёт этот класс при запуске и освобождает при остановке.
    /// </summary>
    [UsedImplicitly]
    public sealed class DejavooPlugin : IFrontPlugin
    {
        private static readonly TimeSpan RemotePayInterval = TimeSpan.FromSeconds(30);

        private readonly ILogger _logger;
        private readonly IContainer _container;
        /// <summary>
        /// Its first tick fires at once, and later ticks follow RemotePayInterval. Each tick runs
        /// on a thread-pool thread.
        /// </summary>
        private readonly Timer _remotePayTimer;
        /// <summary>
        /// Holds the host's registration handles. Dispose disposes each one and then clears the
        /// list.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// Both RemotePay and Dispose take this lock, so they never run at the same time and two
        /// ticks never overlap.
        /// </summary>
        private readonly object _remotePayLock = new object();

        public DejavooPlugin()
        {
            // Both PluginContext services must be set before the plugin is constructed. If the
            // integration service is null, the next statement throws.
            var operationService = PluginContext.Operations;
            var integrationService = PluginContext.Integration;

            // With daily rolling, Serilog puts the date before the extension of dejavoo-.log, so
            // each day gets its own file in the logs folder under the configs directory.
            _logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(integrationService.GetConfigsDirectoryPath(), "logs", "dejavoo-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
            _logger.Information("Call {MethodName}", "DejavooPlugin");

            // Only classes that carry the attribute themselves are picked up, because the
            // attribute is declared with Inherited = false.
            var precreationTypes = typeof(Processors.CardPaymentProcessor).Assembly.GetTypes()
                .Where(type => type.GetCustomAttribute<PrecreationAttribute>() != null)
                .ToArray();

            _container = BuildContainer(operationService, integrationService, precreationTypes);

            foreach (var type in precreationTypes)
            {
                // These classes are registered as single instances, so the object the host
                // receives is the same one the container hands out later. A class that implements
                // neither interface is still created here but is not given to the host.
                var instance = _container.Resolve(type);
                if (instance is IPaymentProcessor paymentProcessor)
                    _subscriptions.Add(integrationService.RegisterPaymentSystem(paymentProcessor));
                if (instance is IChequeTaskProcessor chequeTaskProcessor)
                    _subscriptions.Add(integrationService.RegisterChequeTaskProcessor(chequeTaskProcessor));
            }

            var terminalService = _container.Resolve<ITerminalService>();
            _subscriptions.Add(integrationService.AddButtonToPluginsMenu("Settle", viewManager => terminalService.Settle()));
            _subscriptions.Add(integrationService.AddButtonToPluginsMenu("Dejavoo settings",
                viewManager => ShowScreen(container => PluginScreens.ShowSettings(container, viewManager))));
            _subscriptions.Add(integrationService.AddButtonToPluginsMenu("Adjust tips",
                viewManager => ShowScreen(container => PluginScreens.ShowAdjustmentTips(container, viewManager))));

            // If a tick arrives while the previous RemotePay still holds the lock, that tick does
            // nothing.
            _remotePayTimer = new Timer(_ => RemotePay(terminalService, operationService), null, TimeSpan.Zero, RemotePayInterval);
        }

        public void Dispose()
        {
            // The timer is stopped first so no new ticks start. The lock then waits for any
            // RemotePay that is already inside.
            _remotePayTimer.Dispose();
            lock (_remotePayLock)
            {
                _subscriptions.ForEach(item => item.Dispose());
                _subscriptions.Clear();
                _container.Dispose();
            }
        }

        private IContainer BuildContainer(IOperationService operationService, IPluginIntegrationService integrationService, Type[] precreationTypes)
        {
            var builder = new ContainerBuilder();

            builder.RegisterInstance(_logger).As<ILogger>();
            // ExternallyOwned keeps the container's Dispose from disposing the host's services.
            // The logger has no ExternallyOwned, so it is disposed along with the container.
            builder.RegisterInstance(operationService).As<IOperationService>().ExternallyOwned();
            builder.RegisterInstance(integrationService).As<IPluginIntegrationService>().ExternallyOwned();
            // Credentials are read once, at container build time, and served as ICredentials for
            // the container's whole life.
            builder.RegisterInstance(operationService.GetCredentials()).ExternallyOwned();
            builder.RegisterType<CachingService>().As<IAppCache>().SingleInstance();

            builder.RegisterType<DejavooConfigurationService>().AsSelf().As<BaseConfigurationService<DejavooConfig>>().SingleInstance();
            // This registration is not a single instance, so it reads the configured server on
            // each resolution. The clients below are singletons, however, and keep the value they
            // received when first resolved.
            builder.Register(context => new DejavooClientConfig { Server = context.Resolve<DejavooConfigurationService>().Get().Server });
            builder.RegisterType<PaymentClient>().As<IPaymentClient>().SingleInstance();
            builder.RegisterType<CommonClient>().As<ICommonClient>().SingleInstance();
            builder.RegisterType<RemotePaymentClient>().As<IRemotePaymentClient>().SingleInstance();

            builder.RegisterType<PaymentsService>().As<IPaymentsService>().SingleInstance();
            builder.RegisterType<LicenseService>().As<ILicenseService>().SingleInstance();
            builder.RegisterType<ReceiptFooterStorageService>().As<IReceiptFooterStorageService>().SingleInstance();
            builder.RegisterType<PrintService>().As<IPrintService>().SingleInstance();
            builder.RegisterType<RemotePaymentService>().As<IRemotePaymentService>().SingleInstance();
            builder.RegisterType<TerminalService>().As<ITerminalService>().SingleInstance();

            // The classes are registered only as themselves, which is why the constructor resolves
            // them by their class type.
            builder.RegisterTypes(precreationTypes).AsSelf().SingleInstance();

            return builder.Build();
        }

        /// <summary>
        /// Окно плагина открывается из своего потока (сами окна живут в общем STA-потоке PluginScreens).
        /// </summary>
        private void ShowScreen(Action<ILifetimeScope> show)
        {
            // Button callbacks return right away. The window work runs on this new thread.
            var thread = new Thread(() =>
            {
                try
                {
                    show(_container);
                }
                catch (Exception e)
                {
                    // Exceptions are logged here because an exception left unhandled on a thread
                    // would end the process.
                    _logger.Error(e, "[Screens] {ErrorMessage}", e.Message);
                }
            });

            // The apartment state must be set before Start. It cannot be changed once the thread
            // is running.
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive after the host stops.
            thread.IsBackground = true;
            thread.Start();
        }

        private void RemotePay(ITerminalService terminalService, IOperationService operationService)
        {
            // TryEnter does not wait. A tick that finds the lock taken, by an earlier tick or by
            // Dispose, is skipped.
            if (!Monitor.TryEnter(_remotePayLock))
                return;

            try
            {
                terminalService.RemotePay(operationService);
            }
            catch (Exception e)
            {
                // Errors are caught so that a failing remote pay does not take down the process
                // from the timer thread.
                _logger.Error(e, "[AWS S3] {ErrorMessage}", e.Message);
            }
            finally
            {
                Monitor.Exit(_remotePayLock);
            }
        }
    }
}
