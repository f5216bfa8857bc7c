/*
 * Builds receipt markup for the Front API by appending XElements such as center, left, pair, line
 * and f2 to an element supplied by the caller. The methods only append and never clear, so the
 * order of calls sets the order of lines on the receipt. AddResponseData adds the restaurant
 * header itself, while the payment and tip helpers expect the caller to combine them. Every pair
 * goes through Pair, which replaces null text with an empty string.
 */
using System;
using System.Xml.Linq;
using Clients.Dejavoo.Models;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Helpers
{
    /// <summary>
    /// Разметка чеков iikoFront (left, center, pair, line, f2).
    /// </summary>
    public static class ReceiptHelpers
    {
        public static void AddRestaurantData(XElement element, IOperationService operationService)
        {
            // When there is no host restaurant, the whole header is left out.
            var restaurant = operationService.GetHostRestaurant();
            if (restaurant == null) return;

            element.Add(new XElement("center", new XElement("f2", restaurant.Name)));
            if (!string.IsNullOrWhiteSpace(restaurant.Address))
                element.Add(new XElement("center", restaurant.Address));
        }

        public static void AddPaymentData(XElement element, IOrder order, DejavooPayData payData)
        {
            // A null order prints just "#". payData is used directly, so it must not be null.
            element.Add(Pair("Order:", $"#{order?.Number}"));
            element.Add(Pair("Card:", $"{payData.CardType} **** {payData.Last4}"));
            element.Add(Pair("Payment type:", payData.PaymentType));
            element.Add(Pair("Auth code:", payData.AuthCode));
            element.Add(Pair("Reference:", payData.ReferenceId));
            element.Add(Pair("Batch / Transaction:", $"{payData.BatchNumber} / {payData.TransactionNumber}"));
            element.Add(Pair("Amount:", $"${payData.Amount:F2}"));
            // The tip and fee lines appear only when positive, but the total always adds all
            // three. For example, Amount 20, PreTips 3 and Fee 0.5 give a total of $23.50.
            if (payData.PreTips > decimal.Zero)
                element.Add(Pair("Tip:", $"${payData.PreTips:F2}"));
            if (payData.Fee > decimal.Zero)
                element.Add(Pair("Fee:", $"${payData.Fee:F2}"));
            element.Add(Pair("Total:", $"${payData.Amount + payData.PreTips + payData.Fee:F2}"));
        }

        public static void AddTipAreaForManuallySpecifying(XElement element, DejavooPayData data, IOrder order, ChequeTipValues tipValues)
        {
            if (tipValues == null) return;

            // The base amount is the Dejavoo amount, then the order's ResultSum, then zero.
            var amount = data?.Amount ?? order?.ResultSum ?? decimal.Zero;

            element.Add(new XElement("line"));
            element.Add(new XElement("center", "Tip suggestions"));
            foreach (var percent in new[] { tipValues.TipLowest, tipValues.TipMiddle, tipValues.TipHighest })
            {
                // Each suggestion is amount × percent / 100, rounded to two decimals. For example,
                // amount 40 with 15, 18 and 20 percent gives 6.00, 7.20 and 8.00, with totals
                // 46.00, 47.20 and 48.00.
                var tip = Math.Round(amount * percent / 100, 2);
                element.Add(Pair($"{percent}% tip:", $"${tip:F2} (total ${amount + tip:F2})"));
            }

            // These blank lines are left for the tip, total and signature to be written by hand.
            element.Add(Pair("Tip:", "__________"));
            element.Add(Pair("Total:", "__________"));
            element.Add(Pair("Signature:", "__________"));
        }

        /// <summary>
        /// A null responseData still prints the header, the "Dejavoo" title and the description.
        /// The status, reference and total lines are added only when their data is present.
        /// </summary>
        public static void AddResponseData(XElement element, ResponseData responseData, string description, IOperationService operationService)
        {
            AddRestaurantData(element, operationService);

            element.Add(new XElement("center", new XElement("f2", "Dejavoo")));
            element.Add(new XElement("left", description));

            var generalData = responseData?.GeneralResponse;
            if (generalData != null)
            {
                element.Add(new XElement("line"));
                element.Add(Pair("Status:", $"{generalData.StatusCode} {generalData.Message}"));
                if (!string.IsNullOrWhiteSpace(generalData.DetailedMessage))
                    element.Add(new XElement("left", generalData.DetailedMessage));
            }

            if (responseData?.ReferenceId != null)
                element.Add(Pair("Reference:", responseData.ReferenceId));
            if (responseData?.Amounts != null)
                element.Add(Pair("Total:", $"${responseData.Amounts.TotalAmount:F2}"));
        }

        /// <summary>
        /// Null sides become empty strings, because XAttribute throws on a null value.
        /// </summary>
        private static XElement Pair(string left, string right)
        {
            return new XElement("pair", new XAttribute("left", left ?? string.Empty), new XAttribute("right", right ?? string.Empty));
        }
    }
}
