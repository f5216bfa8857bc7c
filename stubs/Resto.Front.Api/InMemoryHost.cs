// Stand-in for the iikoFront program itself (a host program, not rebuilt): a small in-memory host behind
// IOperationService with orders and delivery orders, their payments and donations, payment and donation types,
// credentials and printing, and the host's part of a payment, a refund and a closed cheque, written once for the
// tests and stubs/FrontHost to share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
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
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public sealed class InMemoryHost : IOperationService, IPluginIntegrationService
    {
        private readonly string _configsDirectoryPath;
        private readonly TextWriter _output;
        private readonly List<Order> _orders = new List<Order>();
        private readonly List<IPaymentType> _paymentTypes = new List<IPaymentType>();
        private readonly List<IDonationType> _donationTypes = new List<IDonationType>();
        private readonly Dictionary<string, IPaymentProcessor> _paymentSystems = new Dictionary<string, IPaymentProcessor>();
        private readonly List<IChequeTaskProcessor> _chequeTaskProcessors = new List<IChequeTaskProcessor>();
        private readonly Dictionary<string, Action<IViewManager>> _buttons = new Dictionary<string, Action<IViewManager>>();
        private readonly IPrinterRef _printer = new Printer();
        private readonly ICredentials _credentials = new Credentials();

        public InMemoryHost(string configsDirectoryPath, TextWriter output = null)
        {
            _configsDirectoryPath = configsDirectoryPath;
            _output = output ?? TextWriter.Null;
        }

        public IUser User { get; } = new Cashier { Id = Guid.NewGuid(), Name = "Cashier" };

        public List<XElement> Printed { get; } = new List<XElement>();

        public List<string> Notifications { get; } = new List<string>();

        public IReadOnlyCollection<IPaymentProcessor> PaymentSystems => _paymentSystems.Values;

        public IReadOnlyCollection<IChequeTaskProcessor> ChequeTaskProcessors => _chequeTaskProcessors;

        public IReadOnlyCollection<string> Buttons => _buttons.Keys;

        public IPaymentType AddPaymentType(string name, PaymentTypeKind kind, string paymentSystemKey = null)
        {
            var paymentType = new PaymentType { Id = Guid.NewGuid(), Name = name, Kind = kind, PaymentSystemKey = paymentSystemKey };
            _paymentTypes.Add(paymentType);
            return paymentType;
        }

        public IDonationType AddDonationType(string name, params IPaymentType[] paymentTypes)
        {
            var donationType = new DonationType { Id = Guid.NewGuid(), Name = name, PaymentTypes = paymentTypes };
            _donationTypes.Add(donationType);
            return donationType;
        }

        public IOrder CreateOrder(int number, decimal sum, bool isDelivery = false)
        {
            var order = new Order { Id = Guid.NewGuid(), Number = number, ResultSum = sum, IsDelivery = isDelivery, Waiter = User };
            _orders.Add(order);
            return order;
        }

        /// <summary>
        /// The host's part of a payment: the payment item (a preliminary one of that type, when there is one), the data the
        /// processor collects for a new item (a cashier's payment), the silent or the ordinary payment, and the custom data
        /// kept on the item.
        /// </summary>
        public IPaymentItem Pay(IOrder order, IPaymentType paymentType, decimal sum)
        {
            var target = (Order)order;
            var paymentItem = target.PaymentItems.FirstOrDefault(item => item.IsPreliminary && item.Type.Id == paymentType.Id);
            var isNew = paymentItem == null;
            if (isNew)
            {
                paymentItem = new PaymentItem { Id = Guid.NewGuid(), Sum = sum, Type = paymentType, AdditionalData = new ExternalPaymentItemAdditionalData() };
                target.PaymentItems.Add(paymentItem);
            }

            var context = new PaymentDataContext((paymentItem.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData);
            try
            {
                var processor = GetProcessor(paymentType);
                if (isNew)
                {
                    processor.CollectData(order.Id, paymentType.Id, User, null, null, context);
                }

                if (processor.CanPaySilently(paymentItem.Sum, order.Id, paymentType.Id, context))
                {
                    processor.PaySilently(paymentItem.Sum, order, paymentItem, paymentItem.Id, null, User, null, context);
                }
                else
                {
                    processor.Pay(paymentItem.Sum, order, paymentItem, paymentItem.Id, null, User, this, null, null, context);
                }
            }
            catch (Exception)
            {
                if (isNew)
                {
                    target.PaymentItems.Remove(paymentItem);
                }

                throw;
            }

            paymentItem.AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = context.GetCustomData() };
            paymentItem.IsPreliminary = false;
            return paymentItem;
        }

        /// <summary>
        /// The host's part of a refund: the processor returns the payment with the custom data kept on it, then the payment goes.
        /// </summary>
        public void Refund(IOrder order, IPaymentItem paymentItem)
        {
            var context = new PaymentDataContext((paymentItem.AdditionalData as ExternalPaymentItemAdditionalData)?.CustomData);

            GetProcessor(paymentItem.Type).ReturnPayment(paymentItem.Sum, order.Id, paymentItem.Type.Id, paymentItem.Id, null, User, null, null, context);

            ((Order)order).PaymentItems.RemoveAll(item => item.Id == paymentItem.Id);
        }

        /// <summary>
        /// The host's part of closing an order: the cheque task goes to each cheque task processor, the cheque is printed
        /// with what they add after it, and the order is closed.
        /// </summary>
        public BeforeDoCheckActionResult Close(IOrder order)
        {
            var payments = order.Payments.Select(item => (item.Type.Kind, Payment: new ChequePayment { Name = item.Type.Name, Sum = item.Sum })).ToList();
            var chequeTask = new ChequeTask
            {
                OrderId = order.Id,
                OrderNumber = order.Number,
                OperationTime = DateTime.Now,
                CashierName = User.Name,
                ResultSum = order.ResultSum,
                CashPayments = payments.Where(item => item.Kind == PaymentTypeKind.Cash).Select(item => item.Payment).ToList(),
                CardPayments = payments.Where(item => item.Kind != PaymentTypeKind.Cash).Select(item => item.Payment).ToList(),
            };

            var device = new CashRegister();
            var result = new BeforeDoCheckActionResult { AfterCheque = new List<Document>() };
            foreach (var processor in _chequeTaskProcessors)
            {
                result.AfterCheque.AddRange(processor.BeforeDoCheckAction(chequeTask, device, new CashRegisterChequeExtensions(), null)?.AfterCheque ?? new List<Document>());
            }

            var cheque = new XElement("doc",
                new XElement("center", $"Check #{order.Number}"),
                new XElement("pair", new XAttribute("left", "TOTAL"), new XAttribute("right", $"${order.ResultSum:F2}")),
                result.AfterCheque.Select(item => item.Markup));
            Print(_printer, new Document { Markup = cheque }, false);

            ((Order)order).Status = OrderStatus.Closed;
            return result;
        }

        public string GetConfigsDirectoryPath() => _configsDirectoryPath;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            _paymentSystems.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
            return new Registration(() => _paymentSystems.Remove(paymentProcessor.PaymentSystemKey));
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor chequeTaskProcessor)
        {
            _chequeTaskProcessors.Add(chequeTaskProcessor);
            return new Registration(() => _chequeTaskProcessors.Remove(chequeTaskProcessor));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback)
        {
            _buttons.Add(caption, callback);
            return new Registration(() => _buttons.Remove(caption));
        }

        /// <summary>
        /// The cashier presses a button of the plugins menu.
        /// </summary>
        public void PressButton(string caption)
        {
            if (!_buttons.TryGetValue(caption, out var callback))
            {
                throw new InvalidOperationException($"There is no plugins-menu button {caption}.");
            }

            // The callback gets a null view manager here, while iikoFront passes one that the
            // plugin can use to show dialogs.
            callback(null);
        }

        public IEnumerable<IOrder> GetOrders() => _orders.ToList();

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Order {orderId} was not found.");

        public IOrder TryGetOrderById(Guid orderId) => _orders.FirstOrDefault(item => item.Id == orderId);

        public IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted) =>
            _orders.Where(item => item.IsDelivery && (includeDeleted || item.Status != OrderStatus.Deleted)).ToList();

        public IEnumerable<IPaymentType> GetPaymentTypes() => _paymentTypes.ToList();

        public IEnumerable<IDonationType> GetDonationTypesCompatibleWith(IOrder order) => _donationTypes.ToList();

        public IPaymentItem AddPreliminaryPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            var paymentItem = new PaymentItem { Id = Guid.NewGuid(), Sum = sum, Type = paymentType, AdditionalData = additionalData, IsPreliminary = true };
            GetOrder(order).PaymentItems.Add(paymentItem);
            return paymentItem;
        }

        public IPaymentItem AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, IPaymentItemAdditionalData additionalData, bool isProcessed, decimal sum)
        {
            var donation = new PaymentItem { Id = Guid.NewGuid(), Sum = sum, Type = paymentType, AdditionalData = additionalData };
            GetOrder(order).DonationItems.Add(donation);
            return donation;
        }

        public void DeleteDonation(ICredentials credentials, IOrder order, IPaymentItem donation)
        {
            if (GetOrder(order).DonationItems.RemoveAll(item => item.Id == donation.Id) == 0)
            {
                throw new EntityNotFoundException($"Donation {donation.Id} was not found.");
            }
        }

        /// <summary>
        /// The message is only recorded and written to the output, whereas iikoFront shows it to
        /// the cashier on screen.
        /// </summary>
        public void AddNotificationMessage(string message)
        {
            Notifications.Add(message);
            _output.WriteLine("[notification] " + message);
        }

        public ICredentials GetCredentials() => _credentials;

        public IUser GetCurrentUser() => User;

        /// <summary>
        /// A new restaurant with a fixed name and address comes back on each call, whereas
        /// iikoFront returns the restaurant it is set up for.
        /// </summary>
        public IRestaurant GetHostRestaurant() => new Restaurant { Name = "Restaurant", Address = "1 Main Street" };

        /// <summary>
        /// Session 1 is returned for any register, even null, whereas iikoFront looks up the
        /// session of that register and gives null when there is none.
        /// </summary>
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) => new CafeSession { Number = 1 };

        /// <summary>
        /// These printer lookups ignore the section and checkIsOnline and all return the one shared
        /// printer, whereas iikoFront returns the printer set up for that role, or null from the
        /// TryGet forms when none is available.
        /// </summary>
        public IPrinterRef TryGetReceiptChequePrinter(bool checkIsOnline) => _printer;

        public IPrinterRef TryGetBillPrinter(IRestaurantSection section, bool checkIsOnline) => _printer;

        public IPrinterRef TryGetDocumentPrinter(IRestaurantSection section, bool checkIsOnline) => _printer;

        public IPrinterRef GetReportPrinter() => _printer;

        /// <summary>
        /// The printer and checkIsOnline are ignored: the markup is kept in Printed and written to
        /// the output, whereas iikoFront sends the document to that printer.
        /// </summary>
        public void Print(IPrinterRef printer, Document document, bool checkIsOnline)
        {
            Printed.Add(document.Markup);
            _output.WriteLine("[printed]");
            _output.WriteLine(document.Markup);
        }

        private Order GetOrder(IOrder order) => (Order)GetOrderById(order.Id);

        private IPaymentProcessor GetProcessor(IPaymentType paymentType) =>
            _paymentSystems.TryGetValue(paymentType.PaymentSystemKey ?? string.Empty, out var processor)
                ? processor
                : throw new PaymentActionFailedException($"No payment system is registered for {paymentType.Name}.");

        public sealed class PaymentItem : IPaymentItem
        {
            public Guid Id { get; set; }
            public decimal Sum { get; set; }
            public IPaymentType Type { get; set; }
            public IPaymentItemAdditionalData AdditionalData { get; set; }
            public bool IsPreliminary { get; set; }
        }

        private sealed class Order : IDeliveryOrder
        {
            public Guid Id { get; set; }
            public int Number { get; set; }
            public OrderStatus Status { get; set; }
            public decimal ResultSum { get; set; }
            public bool IsDelivery { get; set; }
            public IUser Waiter { get; set; }
            public List<PaymentItem> PaymentItems { get; } = new List<PaymentItem>();
            public List<PaymentItem> DonationItems { get; } = new List<PaymentItem>();
            public IReadOnlyList<IPaymentItem> Payments => PaymentItems.ToList();
            public IReadOnlyList<IPaymentItem> Donations => DonationItems.ToList();
            public IReadOnlyList<ITable> Tables { get; } = new ITable[0];
        }

        private sealed class PaymentType : IPaymentType
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public PaymentTypeKind Kind { get; set; }
            public string PaymentSystemKey { get; set; }
        }

        private sealed class DonationType : IDonationType
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public IReadOnlyList<IPaymentType> PaymentTypes { get; set; }
        }

        private sealed class PaymentDataContext : IPaymentDataContext
        {
            private string _customData;

            public PaymentDataContext(string customData) => _customData = customData;

            public string GetCustomData() => _customData;

            public void SetCustomData(string data) => _customData = data;
        }

        private sealed class Cashier : IUser
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
        }

        private sealed class Credentials : ICredentials
        {
        }

        private sealed class Restaurant : IRestaurant
        {
            public string Name { get; set; }
            public string Address { get; set; }
        }

        private sealed class CafeSession : ICafeSession
        {
            public int Number { get; set; }
        }

        private sealed class CashRegister : ICashRegisterInfo
        {
            public string FriendlyName => "Front cash register";
            public string SerialNumber => "0001";
        }

        private sealed class Printer : IPrinterRef
        {
        }

        private sealed class Registration : IDisposable
        {
            private Action _dispose;

            public Registration(Action dispose) => _dispose = dispose;

            public void Dispose()
            {
                _dispose?.Invoke();
                _dispose = null;
            }
        }
    }
}
