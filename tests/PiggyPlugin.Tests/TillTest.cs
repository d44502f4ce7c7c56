using FrontHost;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.PiggyPlugin.Tests;

/// <summary>
/// Each test runs the till stand-in, which creates the plugin, against a loyalty stand-in of its own
/// on a free port, with the plugin's server setting pointed at it.
/// </summary>
public abstract class TillTest : IAsyncLifetime
{
    private WebApplication server;
    private readonly StringWriter output = new();
    protected readonly string DataDirectory = Directory.CreateTempSubdirectory().FullName;
    protected readonly Seed Seed = Seed.Load();
    protected Till Till;

    public async Task InitializeAsync()
    {
        server = PiggyServer.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        Properties.Settings.Default.server = server.Urls.First();
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    protected void StopServer() => server.StopAsync().Wait();

    protected string Output => output.ToString();

    /// <summary>
    /// Runs the till on the given lines, commands and dialog answers alike; an action among them runs
    /// when the till reads that far.
    /// </summary>
    protected string Run(params object[] steps)
    {
        Till = new Till(new Script(steps), output, DataDirectory, Seed);
        Till.Run();
        return Output;
    }

    protected PiggyData Record => PiggyPlugin.Storage.GetData(Till.Order.Id);

    protected static Contact Contact(string uuid) => Piggy.FindContactByUUID(uuid, out _);

    protected static int Card(string hash) => Piggy.FindGiftcard(hash, out _).data.amount_in_cents;

    protected static string VoucherStatus(string code) => Piggy.FindVoucher(code, out _).data.status;

    protected IEnumerable<string> Items => Till.Order.ProductItems.Select(a => $"{a.Product.Number} {a.Price:0.00}");

    protected IEnumerable<string> Payments => Till.Order.PaymentItems.Select(a => $"{a.Type.Name} {a.Sum:0.00}");

    private sealed class Script(object[] steps) : TextReader
    {
        private int next;

        public override string ReadLine()
        {
            while (next < steps.Length && steps[next] is Action action)
            {
                next++;
                action();
            }
            return next < steps.Length ? (string)steps[next++] : null;
        }
    }
}
