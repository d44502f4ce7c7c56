// Stand-in for the till's plugin API (Resto.Front.Api), which no registry serves: the data, dialog and
// exception types that the plugin in src/ uses, with only the members it reads.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser : IEntity
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal : IEntity
    {
    }

    public interface IPointOfSale
    {
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Returned
    }

    public enum OrderItemCourse
    {
        Auto
    }

    /// <summary>
    /// A snapshot: an operation changes the till's order, and GetOrderById gives its new state.
    /// </summary>
    public interface IOrder : IEntity
    {
        OrderStatus Status { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; }
        IReadOnlyList<IOrderGuest> Guests { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderItem : IEntity
    {
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
    }

    public interface IOrderGuest : IEntity
    {
    }

    public interface IProduct : IEntity
    {
        string Number { get; }
        string Name { get; }
    }

    public interface IProductSize : IEntity
    {
    }

    public interface IDiscountType : IEntity
    {
        string Name { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscount
    {
        IDiscountItem Discount { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType : IEntity
    {
        string Name { get; }

        /// <summary>The key of the payment system bound to this type; null for the till's own types.</summary>
        string PaymentSystemKey { get; }
    }

    public interface IPaymentItem : IEntity
    {
        IPaymentType Type { get; }
    }

    public interface IPaymentItemAdditionalData
    {
    }

    /// <summary>
    /// Stays with one payment item through its life cycle.
    /// </summary>
    public interface IPaymentDataContext
    {
        void SetRollbackData<T>(T data);
        T GetRollbackData<T>();
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        InputDecimal
    }

    public interface IInputDialogResult
    {
    }

    public class StringInputDialogResult : IInputDialogResult
    {
        public StringInputDialogResult(string result) => Result = result;
        public string Result { get; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2) => Track2 = track2;
        public string Track2 { get; }
    }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public NumberInputDialogResult(decimal number) => Number = number;
        public decimal Number { get; }
    }
}

namespace Resto.Front.Api.UI
{
    /// <summary>
    /// The till's dialogs. A cancelled dialog gives null, or -1 for an index.
    /// </summary>
    public interface IViewManager
    {
        IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardSlider, int maxLength = int.MaxValue, bool isMultiline = false, bool capitalize = false, bool enableBarcode = false);
        string ShowKeyboard(string title, string initialText, bool isMultiline);
        IInputDialogResult ShowInputDialog(string title, InputDialogTypes type);
        bool ShowYesNoPopup(string title, string message);
        void ShowErrorPopup(string message);
        void ShowOkPopup(string title, string message);
        int ShowChooserPopup(string title, string[] items);
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>
    /// Thrown by a payment system to refuse a payment step; the till shows its message.
    /// </summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>
        /// Shows the items' texts and gives the chosen item, or the default on cancel.
        /// </summary>
        public static T ShowChooserPopup<T>(this UI.IViewManager viewManager, string title, IReadOnlyList<T> items, Func<T, string> textSelector, T selectedItem = default)
        {
            var index = viewManager.ShowChooserPopup(title, items.Select(textSelector).ToArray());
            return index < 0 ? selectedItem : items[index];
        }
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider services) => (T)services.GetService(typeof(T));
    }
}
