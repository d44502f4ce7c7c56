// Stand-in for the till's plugin API (Resto.Front.Api), which no registry serves: only the types and
// members that the plugin in src/ calls, in the forms its calls use. The till stand-in, stubs/FrontHost,
// implements them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// What the till hands to its plugins. The till sets it before it creates them.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static IServiceProvider Services { get; set; }
    }

    /// <summary>
    /// The class that the till creates with no arguments and disposes at shutdown.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    /// <summary>
    /// Each subscription lasts until the returned object is disposed.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>Called before the till bills an order.</summary>
        IDisposable SubscribeOnBeforeOrderBill(Action<IOrder, IOperationService, IViewManager> handler);

        /// <summary>Called with the order's new state each time its status changes.</summary>
        IDisposable SubscribeOnOrderChanged(Action<IOrder> handler);
    }

    public interface IOperationService
    {
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<IProduct> GetAllProducts();
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size, ICredentials credentials, OrderItemCourse course, decimal price);
        void DeleteOrderItem(IOrder order, IOrderItem orderItem, ICredentials credentials);
        void AddDiscount(IDiscountType discountType, IOrder order, ICredentials credentials);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);
        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);
        void CancelBill(IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void AddNotificationMessage(string message, string source);
        void AddErrorMessage(string message, string source);
        IReadOnlyList<ITerminal> GetTerminals();
        ITerminal GetHostTerminal();
        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string pluginId, string operationName, TRequest request, ITerminal terminal);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string operationName, Func<TRequest, TResponse> handler);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<IOrder, IOperationService, IViewManager> callback);
    }

    /// <summary>
    /// Queues changes to orders; SubmitChanges applies them.
    /// </summary>
    public interface IEditSession
    {
        /// <summary>Returns a stub of the new item, which ISubmittedEntities.Get turns into the item itself.</summary>
        IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }

    public interface ISubmittedEntities
    {
        IPaymentItem Get(IPaymentItem newItem);
    }

    /// <summary>
    /// A payment system: the till calls it through a payment's life cycle.
    /// </summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}
