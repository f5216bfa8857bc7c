using System;
using Plugin.App.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
    public interface ITerminalService
    {
        /// <summary>
        /// Оплата заказов доставки по транзакциям из AWS S3.
        /// </summary>
        void RemotePay(IOperationService operationService);

        /// <summary>
        /// Закрытие пакета (batch) на всех терминалах.
        /// </summary>
        void Settle();

        DejavooPayData Pay(IOrder order, IPaymentItem payment, IPaymentDataContext context, IOperationService operationService);

        void PaySilently(IOrder order, IPaymentItem paymentItem, DejavooPayData customData);

        void Cancel(Guid? orderId, Guid paymentId, IPaymentDataContext context);

        void AdjustTipToPayment(IOrder order, IPaymentItem payment, decimal tip, IOperationService operationService);
    }
}
