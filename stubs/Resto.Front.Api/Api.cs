// Stand-in for the iikoFront plugin API (Resto.Front.Api, the host program's own assembly, not served anywhere):
// only the types and members that the plugin calls, in the namespaces that it imports.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        IEnumerable<IOrder> GetOrders();

        IOrder GetOrderById(Guid orderId);

        IOrder TryGetOrderById(Guid orderId);

        IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);

        IEnumerable<IPaymentType> GetPaymentTypes();

        IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order);

        IPaymentItem AddPreliminaryPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);

        IPaymentItem AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, IPaymentItemAdditionalData additionalData, bool isProcessed, decimal sum);

        void DeleteDonation(ICredentials credentials, IOrder order, IPaymentItem donation);

        void AddNotificationMessage(string message);

        ICredentials GetCredentials();

        IUser GetCurrentUser();

        IRestaurant GetHostRestaurant();

        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);

        IPrinterRef TryGetReceiptChequePrinter(bool checkIsOnline);

        IPrinterRef TryGetBillPrinter(IRestaurantSection section, bool checkIsOnline);

        IPrinterRef TryGetDocumentPrinter(IRestaurantSection section, bool checkIsOnline);

        IPrinterRef GetReportPrinter();

        void Print(IPrinterRef printer, Document document, bool checkIsOnline);
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();

        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);

        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor);

        IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback);
    }

    /// <summary>
    /// The plugin class that iikoFront creates with its public parameterless constructor, and disposes when it stops.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// The host's services, set by iikoFront before it creates the plugin.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }

        public static IPluginIntegrationService Integration { get; set; }
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }

        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);

        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Devices
{
    public interface IChequeTaskProcessor
    {
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>
        /// Shows the on-screen keyboard with the text; the text entered, or null when the cashier cancels.
        /// </summary>
        string ShowKeyboard(string initialText);

        void ShowOkPopup(string title, string message);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PublicAPIAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message) : base(message) { }
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
        public EntityModifiedException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Extensions
{
    using System.Linq;
    using Resto.Front.Api.Exceptions;

    public static class OperationServiceExtensions
    {
        public static IDeliveryOrder GetDeliveryOrderById(this IOperationService operationService, Guid orderId)
        {
            return operationService.GetDeliveryOrders(false).FirstOrDefault(item => item.Id == orderId)
                   ?? throw new EntityNotFoundException($"Delivery order {orderId} was not found.");
        }
    }
}
