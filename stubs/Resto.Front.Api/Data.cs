// Stand-in for the iikoFront plugin API's data types (Resto.Front.Api.Data.*), only the members that the plugin reads.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted,
    }

    public interface IOrder : IEntity
    {
        int Number { get; }

        OrderStatus Status { get; }

        decimal ResultSum { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }

        IReadOnlyList<IPaymentItem> Donations { get; }

        IReadOnlyList<ITable> Tables { get; }

        IUser Waiter { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        External,
    }

    public interface IPaymentType : IEntity
    {
        string Name { get; }

        PaymentTypeKind Kind { get; }

        /// <summary>The key of the plugin payment system that processes this type.</summary>
        string PaymentSystemKey { get; }
    }

    public interface IDonationType : IEntity
    {
        string Name { get; }

        IReadOnlyList<IPaymentType> PaymentTypes { get; }
    }

    public interface IPaymentItem : IEntity
    {
        decimal Sum { get; }

        IPaymentType Type { get; }

        IPaymentItemAdditionalData AdditionalData { get; }
    }

    public interface IPaymentItemAdditionalData
    {
    }

    public sealed class ExternalPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public sealed class CardPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CardNumber { get; set; }
    }

    public interface IPaymentDataContext
    {
        string GetCustomData();

        void SetCustomData(string data);
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser : IEntity
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public interface IRestaurant
    {
        string Name { get; }

        string Address { get; }
    }

    public interface ICafeSession
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
    }

    public interface ITable
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public sealed class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
        string FriendlyName { get; }

        string SerialNumber { get; }
    }

    public interface IPrinterRef
    {
    }

    public sealed class BeforeDoCheckActionResult
    {
        public List<Document> AfterCheque { get; set; }
    }

    public sealed class CashRegisterChequeExtensions
    {
        public List<Document> BeforeCheque { get; set; } = new List<Document>();

        public List<Document> AfterCheque { get; set; } = new List<Document>();
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public sealed class ChequeTask
    {
        public Guid OrderId { get; set; }

        public int OrderNumber { get; set; }

        public bool IsRefund { get; set; }

        public DateTime OperationTime { get; set; }

        public string CashierName { get; set; }

        public decimal ResultSum { get; set; }

        public List<ChequePayment> CashPayments { get; set; } = new List<ChequePayment>();

        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
    }

    public sealed class ChequePayment
    {
        public string Name { get; set; }

        public decimal Sum { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public enum PostResult
    {
        Success,
        Failure,
    }
}
