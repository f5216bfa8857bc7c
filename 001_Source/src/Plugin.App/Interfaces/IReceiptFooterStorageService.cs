/*
 * Declares per-order storage of Dejavoo payment data. Each entry is added with its payment item
 * and removed by payment item id, and the order's entries can be counted, listed or tried as a
 * receipt footer in an XML element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Plugin.App.Models;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
    public interface IReceiptFooterStorageService
    {
        void AddPaymentInfo(Guid orderId, IPaymentItem paymentItem, DejavooPayData payData);

        void RemovePaymentInfo(Guid paymentItemId);

        int CountPayments(Guid orderId);

        IEnumerable<(IPaymentItem paymentItem, DejavooPayData payData)> GetPayments(Guid orderId);

        void TryAddReceiptFooterToElement(Guid orderId, XElement element);
    }
}
