// Stand-in for Dejavoo's SPIn cloud and the terminals behind it (devices, not rebuilt): it answers the routes that
// Clients.Dejavoo calls in the JSON that Clients.Dejavoo.Models reads, and keeps each terminal's open batch in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class SpinServer : StubServer
    {
        private readonly Dictionary<string, Terminal> _terminals;
        private readonly string _cardType;
        private readonly string _last4;
        private readonly decimal _feePercent;
        private readonly decimal _tipPercent;
        private int _transactionNumber;

        /// <param name="terminals">TPN -> auth key</param>
        /// <param name="tipPercent">The tip that the customer enters on the device when the request carries none.</param>
        public SpinServer(int port, IDictionary<string, string> terminals, string cardType, string last4, decimal feePercent, decimal tipPercent = 0)
            : base(port)
        {
            _terminals = terminals.ToDictionary(item => item.Key, item => new Terminal { AuthKey = item.Value });
            _cardType = cardType;
            _last4 = last4;
            _feePercent = feePercent;
            _tipPercent = tipPercent;
        }

        protected override void Handle(HttpListenerContext context)
        {
            var route = context.Request.Url.AbsolutePath.Trim('/');
            var body = context.Request.HasEntityBody
                ? JObject.Parse(Encoding.UTF8.GetString(ReadBody(context.Request)))
                : new JObject();

            var tpn = Value(body, "Tpn") ?? context.Request.QueryString["request.tpn"];
            var authKey = Value(body, "Authkey") ?? context.Request.QueryString["request.authkey"];

            JObject answer;
            if (!_terminals.TryGetValue(tpn ?? string.Empty, out var terminal) || terminal.AuthKey != authKey)
            {
                answer = Error("1011", "Invalid TPN or Auth key");
            }
            else
            {
                answer = Route(route, terminal, body);
            }

            Answer(context, answer == null ? 404 : 200, answer?.ToString(), "application/json");
        }

        private JObject Route(string route, Terminal terminal, JObject body)
        {
            var referenceId = Value(body, "ReferenceId");
            var kept = terminal.Transactions.LastOrDefault(item => (string)item["ReferenceId"] == referenceId);

            switch (route)
            {
                case "v2/Payment/Sale":
                case "v2/Payment/Auth":
                    return Keep(terminal, body, Amount(body, "TipAmount") ?? Math.Round(Amount(body, "Amount").Value * _tipPercent / 100, 2), _feePercent);
                case "v2/Payment/Return":
                    return Keep(terminal, body, Amount(body, "TipAmount") ?? 0, 0);
                case "v2/Payment/Void":
                    if (kept == null) return Error("1015", "Transaction not found");
                    kept["Voided"] = true;
                    return kept;
                case "v2/Payment/TipAdjust":
                    if (kept == null) return Error("1015", "Transaction not found");
                    var amounts = (JObject)kept["Amounts"];
                    amounts["TipAmount"] = Amount(body, "TipAmount") ?? 0;
                    amounts["TotalAmount"] = (decimal)amounts["Amount"] + (decimal)amounts["TipAmount"] + (decimal)amounts["FeeAmount"];
                    return kept;
                case "v2/Payment/Status":
                    return kept ?? Error("1015", "Transaction not found");
                case "v2/Payment/StatusList":
                    var from = Math.Max((int)(Amount(body, "TransactionFromIndex") ?? 0), 0);
                    var to = (int)(Amount(body, "TransactionToIndex") ?? terminal.Transactions.Count - 1);
                    return new JObject
                    {
                        ["Transactions"] = new JArray(terminal.Transactions.Skip(from).Take(to - from + 1)),
                        ["GeneralResponse"] = General("0", "0000", "Approved", null),
                    };
                case "v2/Payment/Settle":
                    terminal.Transactions.Clear();
                    terminal.Batch++;
                    return new JObject { ["GeneralResponse"] = General("0", "0000", "Approved", null) };
                case "spin/v2/Common/TerminalStatus":
                    return new JObject { ["TerminalStatus"] = "Online", ["GeneralResponse"] = General("0", "0000", "Online", null) };
                default:
                    return null;
            }
        }

        private JObject Keep(Terminal terminal, JObject body, decimal tip, decimal feePercent)
        {
            var amount = Amount(body, "Amount") ?? 0;
            var fee = Math.Round(amount * feePercent / 100, 2);
            var number = ++_transactionNumber;

            var transaction = new JObject
            {
                ["PaymentType"] = Value(body, "PaymentType"),
                ["AuthCode"] = (100000 + number * 7919 % 900000).ToString(),
                ["ReferenceId"] = Value(body, "ReferenceId"),
                ["InvoiceNumber"] = Value(body, "InvoiceNumber"),
                ["BatchNumber"] = terminal.Batch.ToString(),
                ["TransactionNumber"] = number.ToString(),
                ["Voided"] = false,
                ["Amounts"] = new JObject
                {
                    ["TotalAmount"] = amount + tip + fee,
                    ["Amount"] = amount,
                    ["TipAmount"] = tip,
                    ["FeeAmount"] = fee,
                    ["TaxAmount"] = 0m,
                },
                ["GeneralResponse"] = General("0", "0000", "Approved", null),
                ["CardData"] = new JObject { ["CardType"] = _cardType, ["EntryType"] = "Chip", ["Last4"] = _last4 },
            };

            terminal.Transactions.Add(transaction);
            return transaction;
        }

        private static JObject Error(string statusCode, string detailedMessage)
        {
            return new JObject { ["GeneralResponse"] = General("2", statusCode, "Error", detailedMessage) };
        }

        private static JObject General(string resultCode, string statusCode, string message, string detailedMessage)
        {
            return new JObject
            {
                ["ResultCode"] = resultCode,
                ["StatusCode"] = statusCode,
                ["Message"] = message,
                ["DetailedMessage"] = detailedMessage,
            };
        }

        private static string Value(JObject body, string name)
        {
            return (string)body.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static decimal? Amount(JObject body, string name)
        {
            return (decimal?)body.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class Terminal
        {
            public string AuthKey { get; set; }
            public int Batch { get; set; } = 1;
            public List<JObject> Transactions { get; } = new List<JObject>();
        }
    }
}
