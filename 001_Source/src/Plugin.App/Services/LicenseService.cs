/*
 * Decides whether the plugin license is active by reading license.json from the S3 bucket named in
 * the current config, using the access and secret keys from that config. Each call reads the
 * config and the file again, and this class caches nothing. The license counts as active only when
 * the file is found, parses as LicenseData and is not marked Disabled.
 */
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Serilog;

namespace Plugin.App.Services
{
    /// <summary>
    /// Лицензия: файл license.json в бакете AWS S3 из настроек.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        private const string LicenseFileKey = "license.json";

        private readonly ILogger _logger;
        private readonly IRemotePaymentClient _remotePaymentClient;
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;

        public LicenseService(ILogger logger, IRemotePaymentClient remotePaymentClient, BaseConfigurationService<DejavooConfig> configurationService)
        {
            _logger = logger;
            _remotePaymentClient = remotePaymentClient;
            _configurationService = configurationService;
        }

        public bool IsLicenseActive()
        {
            var config = _configurationService.Get();
            var settings = new AwsSettings
            {
                AccessKey = config.AccessKey,
                BucketName = config.BucketName,
                SecretKey = config.SecretKey,
            };

            // When TryGetFileData reports that the file is missing, the callback returns null and
            // the license counts as inactive.
            var licenseData = _remotePaymentClient.SentToS3(settings, client =>
                _remotePaymentClient.TryGetFileData(client, settings, LicenseFileKey, out var data)
                    ? data.GetObjectFromJson<LicenseData>()
                    : null);

            // A null license or one with Disabled set gives false. The result is logged on every
            // check.
            var isActive = licenseData != null && !licenseData.Disabled;
            _logger.Information("[License] The license is active: {IsActive}", isActive);
            return isActive;
        }

        public string GetNoLicenseMessage()
        {
            return "The Dejavoo plugin license is not active. Please contact your dealer.";
        }
    }
}
