/*
 * Fetches remote payments through a client and, once they are handled, files them into S3
 * directories for failed or successful transactions. GetUnhandledRemotePayments hands both
 * directory names to the client along with the bucket settings. MarkAsFailed and MarkAsSuccessful
 * rename a payment's file under the matching directory and, when report text is given, write a
 * report file next to it. Every call builds fresh settings from the current configuration.
 */
using System.Linq;
using Amazon.S3;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.Sdk.Services;

namespace Plugin.App.Services.Dejavoo
{
    public class RemotePaymentService : IRemotePaymentService
    {
        private const string FailedDirectoryName = "Failed transactions";
        private const string SuccessfulDirectoryName = "Successful transactions";

        private readonly IRemotePaymentClient _remotePaymentClient;
        private readonly BaseConfigurationService<DejavooConfig> _configurationService;

        public RemotePaymentService(IRemotePaymentClient remotePaymentClient, BaseConfigurationService<DejavooConfig> configurationService)
        {
            _remotePaymentClient = remotePaymentClient;
            _configurationService = configurationService;
        }

        public RemotePaymentData[] GetUnhandledRemotePayments()
        {
            var settings = GetAwsSettings();
            return _remotePaymentClient.GetPayments(settings, FailedDirectoryName, SuccessfulDirectoryName);
        }

        public void MarkAsFailed(RemotePaymentData remotePaymentData, string reportContent = null)
        {
            var settings = GetAwsSettings();
            var handlingFileKey = remotePaymentData.FileKey;
            // Example: the file key abc.json moves to "Failed transactions/abc.json", and its
            // report goes to "Failed transactions/abc.json.report".
            var failedFileName = FailedDirectoryName + "/" + handlingFileKey;
            var reportFileName = failedFileName + ".report";
            _remotePaymentClient
                .SentToS3(settings, client =>
                {
                    // The rename and the optional report both run inside one SentToS3 call and
                    // share its client. The report is written only after the rename call.
                    _remotePaymentClient.RenameFile(client, settings, handlingFileKey, failedFileName);
                    if (reportContent != null)
                        _remotePaymentClient.CreateFile(client, settings, reportFileName, reportContent);
                });
        }

        public void MarkAsSuccessful(RemotePaymentData remotePaymentData, string reportContent = null)
        {
            var settings = GetAwsSettings();
            var handlingFileKey = remotePaymentData.FileKey;
            // Same layout as the failed case, under "Successful transactions". A null report
            // content skips the report file.
            var successfulFileName = SuccessfulDirectoryName + "/" + handlingFileKey;
            var reportFileName = successfulFileName + ".report";
            _remotePaymentClient
                .SentToS3(settings, client =>
                {
                    _remotePaymentClient.RenameFile(client, settings, handlingFileKey, successfulFileName);
                    if (reportContent != null)
                        _remotePaymentClient.CreateFile(client, settings, reportFileName, reportContent);
                });
        }

        /// <summary>
        /// Reads the configuration on every call, so changed keys, bucket or terminals apply to the
        /// next operation. TpnList is a deferred Select over the configured terminals.
        /// </summary>
        private AwsSettings GetAwsSettings()
        {
            var dejavooConfig = _configurationService.Get();
            return new AwsSettings
            {
                AccessKey = dejavooConfig.AccessKey,
                BucketName = dejavooConfig.BucketName,
                SecretKey = dejavooConfig.SecretKey,
                TpnList = dejavooConfig.Terminals.Select(item => item.Tpn),
            };
        }
    }
}
