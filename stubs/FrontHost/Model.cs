// Stand-in till: the in-memory data behind the plugin API's interfaces. Orders are immutable
// snapshots; the till replaces an order with a changed copy at each operation.
using System.Text.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace FrontHost;

/// <summary>
/// The till's catalogue and set-up, from till.json beside the program.
/// </summary>
public record Seed(string CashierPin, Terminal Terminal, List<Terminal> OtherTerminals, List<Product> Products, List<PaymentType> PaymentTypes, List<DiscountType> DiscountTypes)
{
    public static Seed Load() => JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "till.json")), JsonSerializerOptions.Web);
}

public record Terminal(string Name) : ITerminal
{
    public Guid Id { get; } = Guid.NewGuid();
}

public record Product(string Number, string Name, decimal Price) : IProduct
{
    public Guid Id { get; } = Guid.NewGuid();
}

public record PaymentType(string Name, string PaymentSystemKey) : IPaymentType
{
    public Guid Id { get; } = Guid.NewGuid();
}

/// <summary>
/// A discount by percent, or, with a percent of 0, one that takes a flexible sum.
/// </summary>
public record DiscountType(string Name, decimal Percent) : IDiscountType
{
    public Guid Id { get; } = Guid.NewGuid();
}

record User(Guid Id) : IUser;

record Guest(Guid Id) : IOrderGuest;

record Credentials : ICredentials;

public record ProductItem(Guid Id, IProduct Product, decimal Amount, decimal Price) : IOrderProductItem;

public record PaymentItem(Guid Id, IPaymentType Type, decimal Sum) : IPaymentItem;

public record Discount(Guid Id, DiscountType Type, decimal? Sum) : IDiscountItem, IAppliedDiscount
{
    IDiscountType IDiscountItem.DiscountType => Type;
    IDiscountItem IAppliedDiscount.Discount => this;
}

public record Order(Guid Id, OrderStatus Status, IReadOnlyList<ProductItem> ProductItems, IReadOnlyList<PaymentItem> PaymentItems, IReadOnlyList<Discount> Discounts) : IOrder
{
    public IReadOnlyList<IOrderItem> Items => ProductItems;
    public IReadOnlyList<IPaymentItem> Payments => PaymentItems;
    public IReadOnlyList<IAppliedDiscount> AppliedDiscounts => Discounts;
    public IReadOnlyList<IOrderGuest> Guests { get; } = [new Guest(Guid.NewGuid())];
    public decimal Total => ProductItems.Sum(a => a.Amount * a.Price);
    public decimal ResultSum => Math.Max(0, Math.Round(Total - Discounts.Sum(a => a.Sum ?? Total * a.Type.Percent / 100), 2));
    public decimal Due => ResultSum - PaymentItems.Sum(a => a.Sum);

    public Order WithPayment(PaymentItem item) => this with { PaymentItems = [.. PaymentItems, item] };

    public Order WithPaymentSum(Guid paymentItemId, decimal sum) =>
        this with { PaymentItems = [.. PaymentItems.Select(a => a.Id == paymentItemId ? a with { Sum = sum } : a)] };
}

/// <summary>
/// Stays with one payment item.
/// </summary>
class PaymentContext : IPaymentDataContext
{
    private object data;
    public void SetRollbackData<T>(T data) => this.data = data;
    public T GetRollbackData<T>() => data is T t ? t : default;
}

/// <summary>
/// Queues order changes until the till's SubmitChanges applies them. A payment item added here is added
/// as it is: its payment system is first called when the order is paid.
/// </summary>
class EditSession : Resto.Front.Api.IEditSession
{
    public readonly List<(Guid orderId, Func<Order, Order> change)> Changes = [];

    public IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order)
    {
        var item = new PaymentItem(Guid.NewGuid(), paymentType, sum);
        Changes.Add((order.Id, o => o.WithPayment(item)));
        return item;
    }

    public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order) =>
        Changes.Add((order.Id, o => o.WithPaymentSum(paymentItem.Id, sum)));

    public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) =>
        Changes.Add((order.Id, o => o with { PaymentItems = [.. o.PaymentItems.Where(a => a.Id != paymentItem.Id)] }));
}

sealed class Subscription(Action dispose) : IDisposable
{
    public void Dispose() => dispose();
}
