// Stand-in till: an in-memory POS that does the host's part for the plugin and no more. It creates the
// plugin class, keeps orders, products, payments and discounts, runs the payment systems' life cycle,
// sends the order notifications and delivers external operations, and takes typed commands.
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.PiggyPlugin;
using Resto.Front.Api.UI;

namespace FrontHost;

public sealed class Till : IOperationService, INotificationService, IIntegrationService, ILog, IServiceProvider, ISubmittedEntities
{
    const string Help = "commands: add <number> [amount] | button | discount <name> | bill | payment <type name> | close | return | show | help | quit";

    private readonly TextReader input;
    private readonly TextWriter output;
    private readonly string dataDirectory;
    private readonly Seed seed;
    private readonly IViewManager view;
    private readonly IUser cashier = new User(Guid.NewGuid());
    private readonly Dictionary<Guid, Order> orders = [];
    private readonly Dictionary<Guid, PaymentContext> contexts = [];
    private readonly Dictionary<string, IPaymentProcessor> processors = [];
    private readonly Dictionary<(string plugin, string operation), Delegate> externalOperations = [];
    private readonly List<Action<IOrder, IOperationService, IViewManager>> buttons = [];
    private readonly List<Action<IOrder, IOperationService, IViewManager>> beforeBill = [];
    private readonly List<Action<IOrder>> orderChanged = [];
    private Guid? current;
    private Guid? lastClosed;

    public Till(TextReader input, TextWriter output, string dataDirectory, Seed seed)
    {
        this.input = input;
        this.output = TextWriter.Synchronized(output);
        this.dataDirectory = dataDirectory;
        this.seed = seed;
        view = new ConsoleView(input, this.output);
    }

    /// <summary>
    /// The order being edited, else the one closed or returned last.
    /// </summary>
    public Order Order => orders.GetValueOrDefault(current ?? lastClosed ?? Guid.Empty);

    public void Run()
    {
        Directory.CreateDirectory(dataDirectory);
        output.WriteLine($"log: {Path.Combine(dataDirectory, "plugin.log")}");
        PluginContext.Log = this;
        PluginContext.Operations = this;
        PluginContext.Notifications = this;
        PluginContext.Integration = this;
        PluginContext.Services = this;
        using (new PiggyPlugin())
        {
            output.WriteLine(Help);
            string line;
            while ((line = input.ReadLine()) != null && line != "quit")
            {
                try
                {
                    var words = line.Split(' ', 2);
                    Execute(words[0], words.Length > 1 ? words[1] : "");
                }
                catch (Exception e)
                {
                    output.WriteLine($"error: {e.Message}");
                }
            }
        }
    }

    private void Execute(string command, string argument)
    {
        switch (command)
        {
            case "add":
                var words = argument.Split(' ');
                var product = seed.Products.Find(a => a.Number == words[0]) ?? throw new KeyNotFoundException($"No product {words[0]}");
                AddOrderProductItem(words.Length > 1 ? decimal.Parse(words[1]) : 1, product, Open(), null, null, null, OrderItemCourse.Auto, product.Price);
                break;
            case "button":
                buttons.ForEach(a => a(Open(), this, view));
                break;
            case "discount":
                AddDiscount(seed.DiscountTypes.Find(a => a.Name == argument) ?? throw new KeyNotFoundException($"No discount {argument}"), Open(), null);
                break;
            case "bill":
                Bill();
                break;
            case "payment":
                AddPayment(seed.PaymentTypes.Find(a => a.Name == argument) ?? throw new KeyNotFoundException($"No payment type {argument}"));
                break;
            case "close":
                Close();
                break;
            case "return":
                Return();
                break;
            case "show":
                Show();
                break;
            default:
                output.WriteLine(Help);
                break;
        }
    }

    private Order Open()
    {
        current ??= Guid.NewGuid();
        return orders.TryGetValue(current.Value, out var order) ? order : orders[current.Value] = new Order(current.Value, OrderStatus.New, [], [], []);
    }

    /// <summary>
    /// Only SetStatus calls the orderChanged subscribers. Product, discount and payment changes and
    /// CancelBill go through Update alone and notify no one here, unlike the real host, which
    /// reports every change to an order.
    /// </summary>
    private void Update(Guid orderId, Func<Order, Order> change) => orders[orderId] = change(orders[orderId]);

    private void SetStatus(Guid orderId, OrderStatus status)
    {
        Update(orderId, o => o with { Status = status });
        orderChanged.ForEach(a => a(orders[orderId]));
    }

    private IPaymentProcessor Processor(IPaymentType type) => type.PaymentSystemKey == null ? null : processors[type.PaymentSystemKey];

    private PaymentContext Context(Guid paymentItemId) => contexts.TryGetValue(paymentItemId, out var context) ? context : contexts[paymentItemId] = new PaymentContext();

    private void Bill()
    {
        var order = Open();
        beforeBill.ForEach(a => a(order, this, view));
        SetStatus(order.Id, OrderStatus.Bill);
    }

    /// <summary>
    /// A payment system collects its data first; a refusal there adds nothing. Then the item is added
    /// for what is due and the payment system is told.
    /// </summary>
    private void AddPayment(PaymentType type)
    {
        var orderId = Open().Id;
        var context = new PaymentContext();
        try
        {
            Processor(type)?.CollectData(orderId, type.Id, cashier, null, view, context);
        }
        catch (PaymentActionFailedException e)
        {
            output.WriteLine($"error: {e.Message}");
            return;
        }
        var item = new PaymentItem(Guid.NewGuid(), type, Math.Max(0, orders[orderId].Due));
        Update(orderId, o => o.WithPayment(item));
        contexts[item.Id] = context;
        Processor(type)?.OnPaymentAdded(orders[orderId], item, cashier, this, null, view, context);
    }

    /// <summary>
    /// Bills the order if it is not billed, pays each payment system's item and the rest in cash, then
    /// closes it. When a payment fails, the ones already made are cancelled and the order stays open.
    /// </summary>
    private void Close()
    {
        var orderId = Open().Id;
        if (orders[orderId].Status == OrderStatus.New)
        {
            Bill();
        }
        var paid = new List<PaymentItem>();
        foreach (var item in orders[orderId].PaymentItems.Where(a => Processor(a.Type) != null))
        {
            try
            {
                Processor(item.Type).Pay(item.Sum, orders[orderId], item, item.Id, null, cashier, this, null, view, Context(item.Id));
                paid.Add(item);
            }
            catch (Exception e)
            {
                output.WriteLine($"error: {e.Message}");
                paid.ForEach(a => Processor(a.Type).EmergencyCancelPayment(a.Sum, orderId, a.Type.Id, a.Id, null, cashier, null, view, Context(a.Id)));
                return;
            }
        }
        if (orders[orderId].Due > 0)
        {
            var cash = new PaymentItem(Guid.NewGuid(), seed.PaymentTypes.Find(a => a.PaymentSystemKey == null), orders[orderId].Due);
            Update(orderId, o => o.WithPayment(cash));
        }
        current = null;
        lastClosed = orderId;
        SetStatus(orderId, OrderStatus.Closed);
        output.WriteLine($"closed, paid {orders[orderId].PaymentItems.Sum(a => a.Sum)}");
    }

    private void Return()
    {
        var order = orders.GetValueOrDefault(lastClosed ?? Guid.Empty);
        if (order?.Status != OrderStatus.Closed)
        {
            throw new InvalidOperationException("No closed order");
        }
        foreach (var item in order.PaymentItems.Where(a => Processor(a.Type) != null))
        {
            Processor(item.Type).ReturnPayment(item.Sum, order.Id, item.Type.Id, item.Id, null, cashier, null, view, Context(item.Id));
        }
        SetStatus(order.Id, OrderStatus.Returned);
        output.WriteLine("returned");
    }

    private void Show()
    {
        var order = Order ?? Open();
        output.WriteLine($"order {order.Status}");
        order.ProductItems.ToList().ForEach(a => output.WriteLine($"  item {a.Product.Number} {a.Product.Name} {a.Amount} x {a.Price}"));
        order.Discounts.ToList().ForEach(a => output.WriteLine($"  discount {a.Type.Name} {a.Sum}"));
        order.PaymentItems.ToList().ForEach(a => output.WriteLine($"  payment {a.Type.Name} {a.Sum}"));
        output.WriteLine($"  sum {order.ResultSum}");
    }

    public string GetDataStorageDirectoryPath() => dataDirectory;

    public void Info(string message) => WriteLog("INFO", message);

    public void Error(string message) => WriteLog("ERROR", message);

    private void WriteLog(string level, string message)
    {
        lock (orders)
        {
            File.AppendAllText(Path.Combine(dataDirectory, "plugin.log"), $"{DateTime.Now:O} {level} {message}{Environment.NewLine}");
        }
    }

    public object GetService(Type serviceType) => serviceType == typeof(IViewManager) ? view : null;

    public IDisposable SubscribeOnBeforeOrderBill(Action<IOrder, IOperationService, IViewManager> handler) => Subscribe(beforeBill, handler);

    public IDisposable SubscribeOnOrderChanged(Action<IOrder> handler) => Subscribe(orderChanged, handler);

    /// <summary>
    /// The caption is dropped here and the "button" command runs every registered callback in turn,
    /// while the real host shows one button per caption and runs only the one pressed.
    /// </summary>
    public IDisposable AddButtonToOrderEditScreen(string caption, Action<IOrder, IOperationService, IViewManager> callback) => Subscribe(buttons, callback);

    private static Subscription Subscribe<T>(List<T> list, T item)
    {
        list.Add(item);
        return new Subscription(() => list.Remove(item));
    }

    public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
    {
        processors.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
        return new Subscription(() => processors.Remove(paymentProcessor.PaymentSystemKey));
    }

    /// <summary>
    /// The operation belongs to the plugin whose assembly holds the handler.
    /// </summary>
    public IDisposable RegisterExternalOperation<TRequest, TResponse>(string operationName, Func<TRequest, TResponse> handler)
    {
        var key = (handler.Method.DeclaringType.Assembly.GetName().Name, operationName);
        externalOperations.Add(key, handler);
        return new Subscription(() => externalOperations.Remove(key));
    }

    /// <summary>
    /// The handler runs in this process on the calling thread, found by plugin id and operation
    /// name. moduleId is ignored and the terminal only names the output line, whereas the real host
    /// delivers the call to the plugin on that terminal.
    /// </summary>
    public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string pluginId, string operationName, TRequest request, ITerminal terminal)
    {
        output.WriteLine($"external operation {operationName} of {pluginId} on {((Terminal)terminal).Name}");
        return ((Func<TRequest, TResponse>)externalOperations[(pluginId, operationName)])(request);
    }

    public IReadOnlyList<ITerminal> GetTerminals() => [seed.Terminal, .. seed.OtherTerminals];

    public ITerminal GetHostTerminal() => seed.Terminal;

    public IOrder GetOrderById(Guid orderId) => orders[orderId];

    public IReadOnlyList<IProduct> GetAllProducts() => seed.Products;

    public IReadOnlyList<IDiscountType> GetDiscountTypes() => seed.DiscountTypes;

    public IReadOnlyList<IPaymentType> GetPaymentTypes() => seed.PaymentTypes;

    public ICredentials AuthenticateByPin(string pin) => pin == seed.CashierPin ? new Credentials() : throw new UnauthorizedAccessException("Unknown PIN");

    public IEditSession CreateEditSession() => new EditSession();

    public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
    {
        ((EditSession)editSession).Changes.ForEach(a => Update(a.orderId, a.change));
        return this;
    }

    public IPaymentItem Get(IPaymentItem newItem) => orders.Values.SelectMany(a => a.PaymentItems).First(a => a.Id == newItem.Id);

    public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size, ICredentials credentials, OrderItemCourse course, decimal price)
    {
        var item = new ProductItem(Guid.NewGuid(), product, amount, price);
        Update(order.Id, o => o with { ProductItems = [.. o.ProductItems, item] });
        return item;
    }

    public void DeleteOrderItem(IOrder order, IOrderItem orderItem, ICredentials credentials) =>
        Update(order.Id, o => o with { ProductItems = [.. o.ProductItems.Where(a => a.Id != orderItem.Id)] });

    public void AddDiscount(IDiscountType discountType, IOrder order, ICredentials credentials) =>
        Update(order.Id, o => o with { Discounts = [.. o.Discounts, new Discount(Guid.NewGuid(), (DiscountType)discountType, null)] });

    public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials) =>
        Update(order.Id, o => o with { Discounts = [.. o.Discounts, new Discount(Guid.NewGuid(), (DiscountType)discountType, sum)] });

    public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials) =>
        Update(order.Id, o => o with { Discounts = [.. o.Discounts.Where(a => a != (Discount)discount)] });

    public void CancelBill(IOrder order, ICredentials credentials) => Update(order.Id, o => o with { Status = OrderStatus.New });

    public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
        Update(order.Id, o => o.WithPaymentSum(paymentItem.Id, sum));

    public void AddNotificationMessage(string message, string source) => output.WriteLine($"notice: {source}: {message}");

    public void AddErrorMessage(string message, string source) => output.WriteLine($"error: {source}: {message}");
}
