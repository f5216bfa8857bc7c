/*
 * Loads the Dejavoo settings through the base configuration service, replaces an unusable server
 * address or missing tip values with built-in defaults, and writes the result back. The base class
 * is given the two file names and the default factory below. Because Load saves every time, any
 * repair is written back on each call.
 */
using System;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using LazyCache;
using Serilog;

namespace Plugin.App.Services.Configs
{
    public sealed class DejavooConfigurationService : BaseConfigurationService<DejavooConfig>
    {
        private readonly ILogger _logger;
        
        public DejavooConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
            : base(integrationService, appCache, logger)
        {
            _logger = logger;
        }

        protected override string BaseConfigFileName => "base.dejavoo_config.xml";

        protected override string ConfigFileName => "dejavoo_config.xml";

        public override DejavooConfig Load()
        {
            var config = base.Load();

            if ((!Uri.TryCreate(config.Server, UriKind.Absolute, out var serverUri)
                 || (serverUri?.Scheme != Uri.UriSchemeHttp && serverUri?.Scheme != Uri.UriSchemeHttps)))
            {
                config.Server = GetDefaultConfig().Server;
                _logger.Information("Server had an incorrect value, the default value will be applied");
            }

            // Only a null TipValues is replaced; existing values are kept as they are.
            if (config.TipValues == null)
            {
                config.TipValues = GetDefaultConfig().TipValues;
            }

            Save(config);
            return config;
        }

        protected override DejavooConfig GetDefaultConfig()
        {
            return new DejavooConfig
            {
                Server = "https://api.spinpos.net",
                Terminals = new DejavooTerminal[] { },
                TipValues = new ChequeTipValues
                {
                    TipLowest = 20,
                    TipMiddle = 22,
                    TipHighest = 25,
                }
            };
        }
    }
}
