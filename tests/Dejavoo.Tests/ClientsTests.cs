using System;
using System.IO;
using System.Linq;
using Clients.Dejavoo.Clients;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using Serilog;
using Xunit;

namespace Dejavoo.Tests
{
    /// <summary>
    /// Joining the StandIns collection makes xunit run these tests one at a time together with
    /// PluginTests. Another test therefore never changes the in-memory batch between a request and
    /// its read-back.
    /// </summary>
    [Collection(nameof(StandIns))]
    public sealed class ClientsTests
    {
        private readonly StandIns _standIns;
        private readonly PaymentClient _client;

        public ClientsTests(StandIns standIns)
        {
            _standIns = standIns;
            _client = new PaymentClient(new DejavooClientConfig { Server = standIns.Spin.Url }, StandIns.Logger);
        }

        /// <summary>
        /// The second TPN carries a leading space, yet the GetPayments test still expects that
        /// TPN's file. The list is therefore expected to be matched after trimming.
        /// </summary>
        private AwsSettings Settings => new AwsSettings
        {
            BucketName = StandIns.Bucket,
            AccessKey = "access",
            SecretKey = "secret",
            TpnList = new[] { StandIns.Tpn, " " + StandIns.SecondTpn },
        };

        /// <summary>
        /// Each sale gets a new Guid reference id, so later lookups by that id find only this
        /// test's sale. Asserting approval here stops the test at a failed sale rather than at a
        /// confusing later check.
        /// </summary>
        private DejavooBody Sale(decimal amount, decimal? tip = null)
        {
            var body = new DejavooBody(StandIns.Tpn, StandIns.AuthKey, amount, Guid.NewGuid().ToString(), "17", tip);
            Assert.Equal("Approved", _client.Sale(body).Data.GeneralResponse.Message);
            return body;
        }

        [Fact]
        public void SaleThenStatusAnswersTheKeptTransaction()
        {
            var body = Sale(100m);

            var status = _client.GetStatus(new StatusBody { Tpn = StandIns.Tpn, Authkey = StandIns.AuthKey, ReferenceId = body.ReferenceId });

            Assert.True(status.IsSuccessful);
            Assert.Equal("0000", status.Data.GeneralResponse.StatusCode);
            Assert.Equal(body.ReferenceId, status.Data.ReferenceId);
            Assert.Equal(100m, status.Data.Amounts.Amount);
            Assert.Equal(15m, status.Data.Amounts.TipAmount);
            Assert.Equal(3.5m, status.Data.Amounts.FeeAmount);
            Assert.Equal(118.5m, status.Data.Amounts.TotalAmount);
            Assert.Equal("4242", status.Data.CardData.Last4);
        }

        [Fact]
        public void TheRequestLogLeavesTheAuthKeyOut()
        {
            var logFile = Path.GetTempFileName();
            // The logger is disposed before the file is read, so the file sink has flushed and let
            // go of the file.
            using (var logger = new LoggerConfiguration().WriteTo.File(logFile).CreateLogger())
            {
                new PaymentClient(new DejavooClientConfig { Server = _standIns.Spin.Url }, logger)
                    .Sale(new DejavooBody(StandIns.Tpn, StandIns.AuthKey, 5m, Guid.NewGuid().ToString(), "17"));
            }

            var log = File.ReadAllText(logFile);
            File.Delete(logFile);
            // The TPN being present shows the request was logged at all, which gives the missing
            // auth key its meaning.
            Assert.Contains(StandIns.Tpn, log);
            Assert.DoesNotContain(StandIns.AuthKey, log);
        }

        [Fact]
        public void TipAdjustChangesTheTipOfTheSale()
        {
            // A zero tip is sent, so the sale keeps a tip of 0 and a fee of 0.7 (3.5% of 20).
            var body = Sale(20m, 0m);
            body.TipAmount = 4m;

            var response = _client.TipAdjust(body);

            Assert.Equal("0000", response.Data.GeneralResponse.StatusCode);
            Assert.Equal(4m, response.Data.Amounts.TipAmount);
            Assert.Equal(24.7m, response.Data.Amounts.TotalAmount);
        }

        [Fact]
        public void ReturnIsApproved()
        {
            var body = Sale(30m);
            // A new reference id makes the return its own kept transaction instead of matching the
            // sale. Returns get no fee, hence the 0 expected below.
            body.ReferenceId = Guid.NewGuid().ToString();

            var response = _client.Return(body);

            Assert.Equal("Approved", response.Data.GeneralResponse.Message);
            Assert.Equal(30m, response.Data.Amounts.Amount);
            Assert.Equal(0m, response.Data.Amounts.FeeAmount);
        }

        [Fact]
        public void SettleClosesTheBatch()
        {
            var body = Sale(10m);

            var response = _client.Settle(new SettleBody { Tpn = StandIns.Tpn, Authkey = StandIns.AuthKey, ReferenceId = Guid.NewGuid().ToString() });

            Assert.Equal("0000", response.Data.GeneralResponse.StatusCode);
            var status = _client.GetStatus(new StatusBody { Tpn = StandIns.Tpn, Authkey = StandIns.AuthKey, ReferenceId = body.ReferenceId });
            // Settle empties the terminal's kept transactions and starts a new batch. The sale's
            // status lookup then answers error 1015 instead of 0000.
            Assert.NotEqual("0000", status.Data.GeneralResponse.StatusCode);
        }

        [Fact]
        public void TerminalStatusTellsAKnownTerminalFromAnUnknownOne()
        {
            var client = new CommonClient(StandIns.Logger);

            var known = client.TerminalStatus(_standIns.Spin.Url, StandIns.AuthKey, StandIns.Tpn);
            var unknown = client.TerminalStatus(_standIns.Spin.Url, StandIns.AuthKey, "UNKNOWN");

            Assert.Equal("0", known.Data.GeneralResponse.ResultCode);
            Assert.NotEqual("0", unknown.Data.GeneralResponse.ResultCode);
        }

        [Fact]
        public void GetPaymentsKeepsTheFilesOfTheGivenTpnsOutsideTheExcludedFolders()
        {
            // Each test works in its own Guid folder because the bucket is shared.
            var folder = Guid.NewGuid().ToString("N");
            _standIns.PutFile($"{folder}/tx_{StandIns.Tpn}_1.json", "{\"Id\":\"ref-1\",\"ClerkId\":\"5\",\"Amount\":1000,\"TPN\":\"" + StandIns.Tpn + "\"}");
            _standIns.PutFile($"{folder}/tx_{StandIns.SecondTpn}_2.json", "{\"Id\":\"ref-2\",\"ClerkId\":\"6\",\"Amount\":2000}");
            _standIns.PutFile($"{folder}/tx_OTHER_3.json", "{\"Id\":\"ref-3\"}");
            // This key lies under the "Done " folder that is passed below as the excluded one.
            _standIns.PutFile($"Done {folder}/tx_{StandIns.Tpn}_4.json", "{\"Id\":\"ref-4\"}");

            // The listing covers the whole shared bucket, so only keys under this test's folder
            // are kept.
            var payments = new RemotePaymentClient(StandIns.Logger, StandIns.NewCache())
                .GetPayments(Settings, "Done " + folder)
                .Where(item => item.FileKey.StartsWith(folder))
                .OrderBy(item => item.FileKey)
                .ToArray();

            // ref-3 is expected to drop out because its TPN is not in the list.
            Assert.Equal(new[] { "ref-1", "ref-2" }, payments.Select(item => item.ReferenceId));
            // InvoiceNumber is expected to come from the file's ClerkId, and Tpn from its TPN
            // field.
            Assert.Equal("5", payments[0].InvoiceNumber);
            Assert.Equal(StandIns.Tpn, payments[0].Tpn);
        }

        [Fact]
        public void GetPaymentsReadsTheListingPastItsFirstPage()
        {
            var folder = Guid.NewGuid().ToString("N");
            for (var i = 0; i < 1000; i++)
                _standIns.PutFile($"{folder}/filler_{i}.json", "{}");
            _standIns.PutFile($"{folder}/tx_{StandIns.Tpn}_1.json", "{\"Id\":\"last\",\"TPN\":\"" + StandIns.Tpn + "\"}");

            var payments = new RemotePaymentClient(StandIns.Logger, StandIns.NewCache()).GetPayments(Settings);
            // The fillers are removed before the assertion, so a failing assertion still leaves
            // the shared bucket without them.
            Directory.Delete(Path.Combine(_standIns.DataFolder, StandIns.Bucket, folder), true);

            Assert.Contains("last", payments.Select(item => item.ReferenceId));
        }

        [Fact]
        public void RenameFileMovesTheFileWithItsContent()
        {
            var key = Guid.NewGuid().ToString("N") + ".json";
            const string content = "{\"Id\":\"moved\",\"Amount\":1234}";
            _standIns.PutFile(key, content);
            var client = new RemotePaymentClient(StandIns.Logger, StandIns.NewCache());

            // RenameFile runs inside SentToS3's callback, with the S3 client that it supplies. The
            // file moves from the bucket root into the "Successful transactions/" folder.
            client.SentToS3(Settings, s3 => client.RenameFile(s3, Settings, key, "Successful transactions/" + key));

            Assert.False(File.Exists(_standIns.BucketFile(key)));
            Assert.Equal(content, File.ReadAllText(_standIns.BucketFile("Successful transactions/" + key)));
        }
    }
}
