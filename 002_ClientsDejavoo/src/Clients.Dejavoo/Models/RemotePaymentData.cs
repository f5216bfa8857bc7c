/*
 * Describes a remote payment record with identifiers, card and merchant fields, a timestamp and
 * amounts. Unlike AmountsData, the amounts here are integers, so these properties cannot hold
 * fractional values.
 */
using Newtonsoft.Json;
using System;

namespace Clients.Dejavoo.Models
{
    public sealed class RemotePaymentData
    {
        public string Id { get; set; }
        public string Number { get; set; }
        public string InvoiceNumber { get; set; }
        public string BatchNumber { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the offset that comes with the value.
        /// </summary>
        public DateTimeOffset DateTime { get; set; }

        public int TotalAmount { get; set; }
        public int Amount { get; set; }
        public int Status { get; set; }
        public string CardHolder { get; set; }
        public string CardNumber { get; set; }
        public string CardTypeName { get; set; }
        public string TransactionTypeName { get; set; }
        public int SurchargeAmount { get; set; }
        public int TipAmount { get; set; }
        public string ExternalVoucherId { get; set; }
        public string ClerkId { get; set; }
        public string TypeTransaction { get; set; }
        public string TerminalId { get; set; }
        /// <summary>
        /// Read and written under the JSON name TPN instead of the property name.
        /// </summary>
        [JsonProperty("TPN")]
        public string Tpn { get; set; }
        public string MerchantName { get; set; }
        public string AprovalCode { get; set; }
        public string ReferenceId { get; set; }
        public string FileKey { get; set; }
    }
}
