using System.Collections.Generic;
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
    public interface IPaymentsService
    {
        IPaymentType GetCardType();

        IPaymentType GetTipsType();

        IPaymentType GetFeeType();

        /// <summary>
        /// Данные оплаты Dejavoo, сохранённые в платеже, иначе null.
        /// </summary>
        DejavooPayData GetPayData(IPaymentItem paymentItem);

        IEnumerable<IPaymentItem> GetCardPayments(IOrder order);

        /// <summary>
        /// Платежи Dejavoo закрытых заказов авторизованного пользователя.
        /// </summary>
        IEnumerable<DejavooPayment> GetDejavooPayments();
    }
}
