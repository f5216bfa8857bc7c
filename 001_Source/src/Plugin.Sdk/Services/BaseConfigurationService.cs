/*
 * Keeps a plugin's settings of type T in an XML file in the plugin config directory, cached
 * through LazyCache. Get loads the file only on a cache miss, trying ConfigFileName, then
 * BaseConfigFileName, then GetDefaultConfig. Save writes the file and puts the saved instance into
 * the cache. Get returns the shared cached instance, so changes made to it are seen by every
 * caller before they are saved.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using LazyCache;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Настройки плагина в XML-файле в папке конфигураций плагина.
    /// </summary>
    public abstract class BaseConfigurationService<T> where T : class
    {
        private readonly IPluginIntegrationService _integrationService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        protected BaseConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
        {
            _integrationService = integrationService;
            _appCache = appCache;
            _logger = logger;
        }

        protected abstract string BaseConfigFileName { get; }

        protected abstract string ConfigFileName { get; }

        /// <summary>
        /// The key includes the runtime type, so two subclasses using the same file name get
        /// separate cache entries.
        /// </summary>
        private string CacheKey => $"{GetType().FullName}:{ConfigFileName}";

        public T Get()
        {
            return _appCache.GetOrAdd(CacheKey, Load);
        }

        /// <summary>
        /// Файл настроек, иначе базовый файл, иначе настройки по умолчанию.
        /// </summary>
        public virtual T Load()
        {
            // The base file is used only when the plugin's own file is missing or cannot be read.
            // For example, a corrupt own file and a valid base file give the base settings.
            foreach (var fileName in new[] { ConfigFileName, BaseConfigFileName })
            {
                var filePath = GetFilePath(fileName);
                if (!File.Exists(filePath))
                {
                    continue;
                }

                try
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                    }
                }
                catch (Exception ex)
                {
                    // A read error is logged and the next file is tried, instead of throwing.
                    _logger.Error(ex, "Config file {FilePath} could not be read: {ErrorMessage}", filePath, ex.Message);
                }
            }

            _logger.Information("Config file {FileName} was not found, the default config will be applied", ConfigFileName);
            return GetDefaultConfig();
        }

        public virtual void Save(T config)
        {
            var filePath = GetFilePath(ConfigFileName);
            // Creates the config directory if it is missing, so the first save does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));

            using (var stream = File.Create(filePath))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, config);
            }

            // The cache is updated only after the file is written. If serialization throws, the
            // cached instance stays as it was.
            _appCache.Add(CacheKey, config);
            _logger.Information("Config file {FilePath} was saved", filePath);
        }

        protected abstract T GetDefaultConfig();

        private string GetFilePath(string fileName)
        {
            return Path.Combine(_integrationService.GetConfigsDirectoryPath(), fileName);
        }
    }
}
