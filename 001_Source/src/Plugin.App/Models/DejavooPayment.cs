/*
 * One Dejavoo card payment of a closed order, as built by PaymentsService.GetDejavooPayments. Tip
 * is the sum of the tip donations linked to it, and IsSelect is left false there.
 */
using System;

namespace Plugin.App.Models
{
    public class DejavooPayment
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public Guid PaymentId { get; set; }
        public decimal Amount { get; set; }
        public decimal Tip { get; set; }
        public string CardLast4 { get; set; }
        public bool IsSelect { get; set; }
    }
}
