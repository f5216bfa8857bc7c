using System;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Orders;
using Plugin.App.Interfaces;
using Serilog;
using Plugin.Sdk.Attributes;

namespace Plugin.App.Processors
{
    /// <summary>
    /// Cheque hook that prints an order copy and supplies receipt content before a cheque that is
    /// not a refund. It derives from MarshalByRefObject so the host can call it by reference across
    /// an application domain boundary. The other hooks only log the call.
    /// </summary>
    [UsedImplicitly]
    [Precreation]
    public sealed class ChequeTaskProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        private readonly ILogger _logger;
        private readonly IOperationService _operationService;
        private readonly IPrintService _printService;

        [PublicAPI] public bool IsPrimary => true;

        public ChequeTaskProcessor(
            ILogger logger,
            IOperationService operationService,
            IPrintService printService)
        {
            _logger = logger;
            _operationService = operationService;
            _printService = printService;
        }

        /// <summary>
        /// Событие вызывается прежде, чем выполнится задача печати чека
        /// </summary>
        /// <param name="chequeTask">Задача на печать чека</param>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="chequeExtensions">Расширения (доп. функциональность, например, печать двух копий с разными реквизитами)</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // Every path returns a result. A missing order, a refund and a caught failure all give
            // a default BeforeDoCheckActionResult.
            try
            {
                _logger.Information("Call {MethodName}", nameof(BeforeDoCheckAction));

                // The order is looked up by the cheque's order id. If none is found, no copy is
                // printed and nothing is added.
                var order = _operationService.GetOrderById(chequeTask.OrderId);
                if (order == null)
                {
                    _logger?.Error("[BeforeDoCheckAction] Order is null");
                    return new BeforeDoCheckActionResult();
                }

                // Refund cheques get neither the copy nor the content from GetOrderReceipt.
                if (chequeTask.IsRefund)
                {
                    _logger?.Error("[BeforeDoCheckAction] Forming the footer and printing a copy are skipped since this is a Refund.");
                    return new BeforeDoCheckActionResult();
                }

                // The copy is attempted before the result is built, so a failure inside
                // GetOrderReceipt can follow a copy that has already printed.
                _printService.TryPrintCopyOrderReceipt(chequeTask, device, chequeExtensions);

                return _printService.GetOrderReceipt(order);
            }
            catch (Exception e)
            {
                // The failure is logged and its message printed, then a default result is
                // returned. An exception thrown by PrintInfo itself is not caught here.
                _logger?.Error(e, e.Message);
                _printService.PrintInfo(e.Message);
                return new BeforeDoCheckActionResult();
            }
        }

        /// <summary>
        /// Событие перед внесением
        /// </summary>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="sumToPayIn">Сумма к внесению</param>
        /// <param name="isCloseSession">Вносится ли сумма для закрытия смены</param>
        /// <param name="cashier">cashier</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            _logger.Information("Call {MethodName}", nameof(BeforePayIn));
        }

        /// <summary>
        /// Событие перед выемкой
        /// </summary>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="availableSum">Доступно для выемки</param>
        /// <param name="sumToPayOut">Сумма к выемке</param>
        /// <param name="isCloseSession">Выемается ли сумма для закрытия смены</param>
        /// <param name="cashier">cashier</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            // sumToPayOut is passed by ref but left unchanged.
            _logger.Information("Call {MethodName}", nameof(BeforePayOut));
        }

        /// <summary>
        /// Событие после того, как закончилась печать чека
        /// </summary>
        /// <param name="chequeTask">Задача на печать чека</param>
        /// <param name="result">Статус выполнения задачи на печать чека</param>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
            _logger.Information("Call {MethodName}", nameof(AfterDoCheckAction));
        }

        /// <summary>
        /// Событие после того, как закончилось проведение внесения
        /// </summary>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="sum">Сумма внесения</param>
        /// <param name="result">Статус выполнения задачи внесения</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
            _logger.Information("Call {MethodName}", nameof(AfterPayIn));
        }

        /// <summary>
        /// Событие после того, как закончилось проведение выемки
        /// </summary>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="sum">Сумма выемки</param>
        /// <param name="result">Статус выполнения задачи выемки</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
            _logger.Information("Call {MethodName}", nameof(AfterPayOut));
        }

        /// <summary>
        /// Событие после того, как закончилась печать X-отчета
        /// </summary>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="result">Статус выполнения задачи печати X-отчета</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
            _logger.Information("Call {MethodName}", nameof(AfterXReport));
        }

        /// <summary>
        /// Событие после того, как закончилась печать Z-отчета
        /// </summary>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="result">Статус выполнения задачи печати Z-отчета</param>
        /// <param name="authUser">Пользователь, который авторизовался перед печатью Z-отчета</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
            _logger.Information("Call {MethodName}", nameof(AfterZReport));
        }

        /// <summary>
        /// Событие вызывается прежде, чем выполнится задача печати X-отчета
        /// </summary>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="authUser">Пользователь, который авторизовался перед задачей печати X-отчета</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
            _logger.Information("Call {MethodName}", nameof(BeforeXReport));
        }

        /// <summary>
        /// Событие вызывается прежде, чем выполнится задача печати Z-отчета
        /// </summary>
        /// <param name="device">Состояние кассового аппарата</param>
        /// <param name="cashRest">Сумма в кассе</param>
        /// <param name="authUser">Пользователь, который авторизовался перед задачей печати Z-отчета</param>
        /// <param name="viewManager">Менеджер представлений, при использовании открытых методов вызывающий CashChangeRequestProcessor интерфейса</param>
        [UsedImplicitly]
        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
            _logger.Information("Call {MethodName}", nameof(BeforeZReport));
        }
    }
}
