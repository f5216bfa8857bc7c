/*
 * Builds one fixture shared by every test class in the StandIns collection: a SPIn server that
 * knows two terminal IDs with their auth keys, and an S3 server whose bucket is a folder in a
 * fresh temp directory. Tests seed bucket objects with PutFile and check them with BucketFile,
 * both working on plain files in that folder. Dispose stops both servers and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LazyCache;
using Serilog;
using Servers;
using Xunit;

namespace Dejavoo.Tests
{
    /// <summary>
    /// xUnit builds StandIns once for all classes marked with this collection's name and runs their
    /// tests one after another.
    /// </summary>
    [CollectionDefinition(nameof(StandIns))]
    public sealed class StandInsCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>
    /// The SPIn and S3 stand-ins on free loopback ports, shared by the tests (the S3 endpoint, and one attempt a request
    /// so that a failed request fails at once, are set for the whole process).
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string Tpn = "TPN100";
        public const string AuthKey = "KEY100";
        public const string SecondTpn = "TPN200";
        public const string SecondAuthKey = "KEY200";
        public const string Bucket = "dejavoo-bucket";

        public StandIns()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder.
            DataFolder = Path.Combine(Path.GetTempPath(), "dejavoo-s3-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(DataFolder, Bucket));

            // Port 0 lets the system choose a free port; the dictionary maps each TPN to its auth
            // key.
            Spin = new SpinServer(0, new Dictionary<string, string> { [Tpn] = AuthKey, [SecondTpn] = SecondAuthKey }, "VISA", "4242", 3.5m, 15m);
            Spin.Start();
            S3 = new S3Server(0, DataFolder);
            S3.Start();
            // This must follow Start because Url carries the port the server was given.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", S3.Url.TrimEnd('/'));
            Environment.SetEnvironmentVariable("AWS_RETRY_MODE", "standard");
            Environment.SetEnvironmentVariable("AWS_MAX_ATTEMPTS", "1");
        }

        public SpinServer Spin { get; }

        public S3Server S3 { get; }

        public string DataFolder { get; }

        /// <summary>
        /// No sinks are configured, so logged events go nowhere.
        /// </summary>
        public static ILogger Logger { get; } = new LoggerConfiguration().CreateLogger();

        /// <summary>
        /// A new cache on each call keeps tests from sharing cached entries.
        /// </summary>
        public static IAppCache NewCache() => new CachingService();

        /// <summary>
        /// An S3 key such as "a/b.json" becomes DataFolder/dejavoo-bucket/a/b.json, with the
        /// system's separator.
        /// </summary>
        public string BucketFile(string key) => Path.Combine(DataFolder, Bucket, key.Replace('/', Path.DirectorySeparatorChar));

        public void PutFile(string key, string content)
        {
            // WriteAllText does not create folders, so nested keys need their parents first.
            Directory.CreateDirectory(Path.GetDirectoryName(BucketFile(key)));
            File.WriteAllText(BucketFile(key), content);
        }

        public void Dispose()
        {
            Spin.Dispose();
            S3.Dispose();
            Directory.Delete(DataFolder, true);
        }
    }
}
