/*
 * Reads and writes payment records stored as JSON objects in an S3 bucket. SentToS3 checks the
 * credentials and bucket name, opens a client fixed to the US East 1 region, and hands that client
 * to a callback. The other public methods each take that client and run a bucket operation with
 * it. GetPayments lists every key, keeps the ones that name a configured TPN, downloads each
 * through a five-minute in-memory cache and parses it into RemotePaymentData. Renaming is done as
 * a copy followed by a delete.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Clients.Dejavoo.Interfaces;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using LazyCache;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Clients.Dejavoo.Clients
{
    /// <summary>
    /// The class holds no mutable fields, and the LazyCache store is the only thing shared across
    /// calls.
    /// </summary>
    public sealed class RemotePaymentClient : IRemotePaymentClient
    {
        private readonly ILogger _logger;

        private readonly IAppCache _appCache;

        public RemotePaymentClient(ILogger logger, IAppCache appCache)
        {
            this._logger = logger;
            this._appCache = appCache;
        }

        /// <inheritdoc />
        public RemotePaymentData[] GetPayments(AmazonS3Client client, AwsSettings settings, params string[] excludedLines)
        {
            // Each bucket key is paired with every trimmed TPN and tested once per TPN. With TPNs
            // ' 123 ' and '456', key 'x_123_y' yields ('x_123_y','123') and ('x_123_y','456'), and
            // only the first passes the '_123_' check. A key containing any of the excludedLines
            // substrings is dropped for all TPNs. An empty TpnList yields no payments at all.
            var result = this.GetFileNames(client, settings)
                .SelectMany(key => settings.TpnList.Select(tpn => (FileName: key, Tpn: tpn.Trim())))
                .Where(item => !excludedLines.Any(line => item.FileName.Contains(line)))
                .Where(item => item.FileName.Contains($"_{item.Tpn}_"))
                .Select(item => item.FileName)
                .GroupBy(item => item)
                .Select(item => item.Key)
                .Select(key => (FileName: key, Data: this.GetFileData(client, settings, key)))
                .Where(item => !string.IsNullOrWhiteSpace(item.Data))
                .Select(item =>
                {
                    // A parse failure is logged and turns into null, which the following Where
                    // removes, so one bad file never aborts the batch. This includes JSON that
                    // deserializes to null and then fails on the first assignment.
                    try
                    {
                        var value = JsonConvert.DeserializeObject<RemotePaymentData>(item.Data);
                        // FileKey records which object the record came from. ReferenceId and
                        // InvoiceNumber are filled from the parsed Id and ClerkId.
                        value.FileKey = item.FileName;
                        value.ReferenceId = value.Id;
                        value.InvoiceNumber = value.ClerkId;
                        return value;
                    }
                    catch (Exception ex)
                    {
                        this._logger.Information("[AWS S3] {ErrorMessage}", ex.Message);
                        return null;
                    }
                })
                .Where(item => item != null)
                .ToArray();

            // The summary is built after the result is final and inside its own try, so a logging
            // failure is recorded as an error and the payments are still returned.
            try
            {
                var stringBuilder = new StringBuilder().AppendLine("[AWS S3] Request transactions.");

                if (settings.TpnList.Any())
                {
                    stringBuilder = stringBuilder.AppendLine().AppendLine("TPN's:");

                    foreach (var tpn in settings.TpnList)
                    {
                        // TPNs are logged as configured, before trimming, and in quotes, so
                        // surrounding spaces stay visible.
                        stringBuilder = stringBuilder.AppendLine($@"  '{tpn}'");
                    }
                }
                else
                {
                    stringBuilder = stringBuilder.AppendLine("TPNs not sent.");
                }

                if (excludedLines.Any())
                {
                    stringBuilder = stringBuilder.AppendLine().AppendLine("Excluded lines:");

                    foreach (var line in excludedLines)
                    {
                        stringBuilder = stringBuilder.AppendLine($@"  '{line}'");
                    }
                }
                else
                {
                    stringBuilder = stringBuilder.AppendLine("Excluded lines not sent.");
                }

                if (result.Any())
                {
                    stringBuilder = stringBuilder.AppendLine().AppendLine("List of transactions:");

                    foreach (var item in result)
                    {
                        stringBuilder = stringBuilder.AppendLine($@"  '{item.FileKey}'");
                    }
                }
                else
                {
                    stringBuilder = stringBuilder.AppendLine("No transactions received.");
                }

                // The whole summary goes out as one Information entry.
                this._logger.Information(stringBuilder.ToString());
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, ex.Message);
            }

            return result;
        }

        /// <inheritdoc />
        public RemotePaymentData[] GetPayments(AwsSettings settings, params string[] excludedLines)
        {
            // Returns null instead of throwing when a credential or the bucket name is missing, or
            // when anything inside fails, because SentToS3<T> turns both cases into default.
            return this.SentToS3(
                settings: settings,
                action: client => this.GetPayments(client: client, settings: settings, excludedLines: excludedLines)
            );
        }

        /// <inheritdoc />
        public void SentToS3(AwsSettings settings, Action<AmazonS3Client> action)
        {
            try
            {
                // The three checks run in order and stop at the first missing value. That value is
                // logged, and the method returns without creating a client or calling action.
                if (string.IsNullOrWhiteSpace(settings.AccessKey))
                {
                    this._logger.Information("[AWS S3] AccessKey is null or white space.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(settings.SecretKey))
                {
                    this._logger.Information("[AWS S3] SecretKey is null or white space.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(settings.BucketName))
                {
                    this._logger.Information("[AWS S3] BucketName is null or white space.");
                    return;
                }

                var credentials = new BasicAWSCredentials(settings.AccessKey, settings.SecretKey);
                // The region is fixed to US East 1 whatever the settings say. The client is
                // disposed as soon as action returns, so action must not keep it for later use.
                using (var client = new AmazonS3Client(credentials, RegionEndpoint.USEast1))
                {
                    action.Invoke(client);
                }
            }
            catch (AmazonS3Exception ex)
            {
                // AmazonS3Exception derives from AmazonServiceException, so it has to be caught
                // first. Both are logged at Information level, and every exception is rethrown
                // unchanged.
                this._logger.Information(ex, "[AWS S3] {ErrorMessage}", ex.Message);
                throw;
            }
            catch (AmazonServiceException ex)
            {
                this._logger.Information(ex, "[AWS S3] {ErrorMessage}", ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "[AWS S3] {ErrorMessage}", ex.Message);
                throw;
            }
        }

        /// <inheritdoc />
        public T SentToS3<T>(AwsSettings settings, Func<AmazonS3Client, T> action)
        {
            try
            {
                // Uses the same validation order as the void overload, but returns default instead
                // of returning nothing.
                if (string.IsNullOrWhiteSpace(settings.AccessKey))
                {
                    this._logger.Information("[AWS S3] AccessKey is null or white space.");
                    return default;
                }

                if (string.IsNullOrWhiteSpace(settings.SecretKey))
                {
                    this._logger.Information("[AWS S3] SecretKey is null or white space.");
                    return default;
                }

                if (string.IsNullOrWhiteSpace(settings.BucketName))
                {
                    this._logger.Information("[AWS S3] BucketName is null or white space.");
                    return default;
                }

                var credentials = new BasicAWSCredentials(settings.AccessKey, settings.SecretKey);
                using (var client = new AmazonS3Client(credentials, RegionEndpoint.USEast1))
                {
                    return action.Invoke(client);
                }
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, ex.Message);
                return default;
            }
        }

        /// <inheritdoc />
        public void CreateFile(AmazonS3Client client, AwsSettings settings, string fileKey, string content)
        {
            // PutObject writes the string as the object body, and an existing object with the same
            // key is replaced.
            var request = new PutObjectRequest
            {
                ContentBody = content,
                BucketName = settings.BucketName,
                Key = fileKey
            };

            client.PutObject(request);

            this._logger.Information("[AWS S3] File created {FileKey}", fileKey);
        }

        /// <inheritdoc />
        public void DeleteFile(AmazonS3Client client, AwsSettings settings, string fileKey)
        {
            var request = new DeleteObjectRequest
            {
                BucketName = settings.BucketName,
                Key = fileKey
            };

            // An S3 error from DeleteObject propagates to the caller, and the log line is only
            // written after the call succeeds.
            client.DeleteObject(request);

            this._logger.Information("[AWS S3] File deleted {FileKey}", fileKey);
        }

        /// <inheritdoc />
        public void RenameFile(AmazonS3Client client, AwsSettings settings, string fileKey, string newFileKey)
        {
            // Content comes through the five-minute cache, so a copy read recently is reused
            // instead of downloaded again. The new object is written before the old one is
            // deleted, so a failed write leaves the original in place.
            var data = this.GetFileData(client, settings, fileKey);

            this.CreateFile(client, settings, newFileKey, data);
            this.DeleteFile(client, settings, fileKey);

            this._logger.Information("[AWS S3] File renamed {FileKey} -> {NewFileKey}", fileKey, newFileKey);
        }

        /// <summary>
        /// Lists the whole bucket with no prefix. Each response holds one page of keys, and the
        /// loop repeats while IsTruncated reports that more remain.
        /// </summary>
        private string[] GetFileNames(AmazonS3Client client, AwsSettings settings)
        {
            var request = new ListObjectsV2Request
            {
                BucketName = settings.BucketName,
            };

            var keys = new List<string>();
            ListObjectsV2Response result;
            do
            {
                result = client.ListObjectsV2(request);
                keys.AddRange(result.S3Objects.Select(item => item.Key));
                // Taking the token from the last response makes the next call resume where this
                // page ended.
                request.ContinuationToken = result.NextContinuationToken;
            }
            while (result.IsTruncated);

            return keys.ToArray();
        }

        private string GetFileData(AmazonS3Client client, AwsSettings settings, string fileKey)
        {
            // The cache key joins both credentials, the bucket and the file key, so entries stay
            // separate per account, bucket and object.
            var key = $"GetFileData {settings.AccessKey} {settings.SecretKey} {settings.BucketName} {fileKey}";
            // On a miss, the object is downloaded and its body is stored as a string. The entry
            // expires five minutes after this call builds the options, and a hit skips the
            // download entirely.
            return this._appCache.GetOrAdd(key,
                entry =>
                {
                    var request = new GetObjectRequest
                    {
                        BucketName = settings.BucketName,
                        Key = fileKey
                    };

                    using (var response = client.GetObject(request))
                    {
                        // Disposing the reader closes the response stream, and the response itself
                        // is disposed after that.
                        using (var reader = new StreamReader(response.ResponseStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                },
                new Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions
                {
                    AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(5)
                });
        }

        /// <inheritdoc />
        public bool TryGetFileData(AmazonS3Client client, AwsSettings settings, string fileKey, out string data)
        {
            // Assigned first so that every false return leaves data as an empty string.
            data = string.Empty;

            // Unlike GetFileData, this call skips the cache and reads the object as it currently
            // is.
            var request = new GetObjectRequest
            {
                BucketName = settings.BucketName,
                Key = fileKey
            };

            try
            {
                using (var response = client.GetObject(request))
                {
                    // A response with a status other than OK counts as absent and is not logged.
                    if (response.HttpStatusCode != HttpStatusCode.OK)
                    {
                        return false;
                    }

                    this._logger.Information("[AWS S3] File found {FileKey}", fileKey);

                    using (var reader = new StreamReader(response.ResponseStream))
                    {
                        data = reader.ReadToEnd();
                    }

                    if (string.IsNullOrEmpty(data))
                    {
                        this._logger.Information("[AWS S3] File was empty {FileKey}", fileKey);
                        return false;
                    }

                    return true;
                }
            }
            catch (AmazonS3Exception ex)
            {
                // S3 and service errors, including a missing key, are logged as not found at
                // Information level. Any other exception is logged as an error, and all of these
                // paths return false.
                this._logger.Information("[AWS S3] File not found {FileKey}: {ErrorMessage}", fileKey, ex.Message);
                return false;
            }
            catch (AmazonServiceException ex)
            {
                this._logger.Information("[AWS S3] File not found {FileKey}: {ErrorMessage}", fileKey, ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                this._logger.Error(ex, "[AWS S3] There was an error while getting file {FileKey}: {ErrorMessage}", fileKey, ex.Message);
                return false;
            }
        }
    }
}
