// Stand-in for the loyalty service's register API, which can't be had here. It serves every call that
// src/Piggy.cs makes, from the seed data in data.json beside it, which it keeps in memory and changes
// as the calls come in. A refused call answers 4xx with {"message": "..."}.
using System.Text.Json;
using System.Text.Json.Nodes;

PiggyServer.Create(args).Run();

public static class PiggyServer
{
    public class Contact { public string uuid, email, firstname, lastname, tier, allergies; public int credits, prepaid_in_cents; }
    public class Identifier { public string name, value, contact; }
    public class Giftcard { public string uuid, hash; public int amount_in_cents; }
    public class Voucher { public string uuid, code, name, description, status; public Dictionary<string, string> attributes; }
    public class Transaction { public string uuid, giftcard_uuid; public int amount_in_cents; public DateTime created_at; public bool corrected; }
    public class Seed
    {
        public decimal credits_per_unit;
        public List<Contact> contacts;
        public List<Identifier> contact_identifiers;
        public List<Giftcard> giftcards;
        public List<JsonObject> rewards;
        public List<Voucher> vouchers;
    }

    record NewContact(string email);
    record NewIdentifier(string contact, string name, string value);
    record RewardReception(string contact_uuid, string reward_uuid);
    record CreditReception(string contact_uuid, decimal? discount_order_amount, int? credits);
    record GiftcardTransfer(string giftcard_uuid, int amount_in_cents);
    record PrepaidTransfer(string contact_uuid, int amount_in_cents);
    record VoucherRedemption(string contact_uuid, string code);

    static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    /// <summary>
    /// Builds the service on 127.0.0.1:5080, the plugin's default server, unless --urls names another.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null)
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), Options);
        var transactions = new List<Transaction>();
        // One call at a time, so the balances stay consistent.
        var gate = new SemaphoreSlim(1);
        app.Use(async (context, next) =>
        {
            await gate.WaitAsync();
            try { await next(); } finally { gate.Release(); }
        });

        Contact FindContact(string uuid) => seed.contacts.Find(a => a.uuid == uuid);
        // No route in this stub checks an API key or an Authorization header, unlike the real
        // register API, which refuses calls that carry no valid key.
        var api = app.MapGroup("/api/v3/register");

        api.MapGet("/contact-identifiers/find", (string contact_identifier_value) =>
        {
            var identifier = seed.contact_identifiers.Find(a => a.value == contact_identifier_value);
            return identifier == null ? Refuse(404, "Contact identifier not found") : Data(IdentifierView(identifier, FindContact(identifier.contact)));
        });
        api.MapGet("/contacts/find-one-by", (string email) =>
            ContactOr404(seed.contacts.Find(a => string.Equals(a.email, email, StringComparison.OrdinalIgnoreCase))));
        api.MapGet("/contacts/{uuid}", (string uuid) => ContactOr404(FindContact(uuid)));
        api.MapPost("/contacts", (NewContact body) =>
        {
            if (string.IsNullOrWhiteSpace(body.email) || !body.email.Contains('@'))
            {
                return Refuse(422, "A valid e-mail is required");
            }
            if (seed.contacts.Exists(a => string.Equals(a.email, body.email, StringComparison.OrdinalIgnoreCase)))
            {
                return Refuse(422, "The e-mail is already taken");
            }
            var contact = new Contact { uuid = Guid.NewGuid().ToString(), email = body.email };
            seed.contacts.Add(contact);
            return Data(ContactView(contact));
        });
        api.MapPost("/contact-identifiers", (NewIdentifier body) =>
        {
            var contact = FindContact(body.contact);
            if (contact == null)
            {
                return Refuse(404, "Contact not found");
            }
            if (string.IsNullOrWhiteSpace(body.value) || seed.contact_identifiers.Exists(a => a.value == body.value))
            {
                return Refuse(422, "The identifier is empty or already taken");
            }
            var identifier = new Identifier { name = body.name, value = body.value, contact = contact.uuid };
            seed.contact_identifiers.Add(identifier);
            return Data(IdentifierView(identifier, contact));
        });

        api.MapGet("/rewards", (string contact_uuid) =>
            FindContact(contact_uuid) == null ? Refuse(404, "Contact not found") : Data(seed.rewards));
        api.MapPost("/reward-receptions", (RewardReception body) =>
        {
            var contact = FindContact(body.contact_uuid);
            var reward = seed.rewards.Find(a => (string)a["uuid"] == body.reward_uuid);
            if (contact == null || reward == null)
            {
                return Refuse(404, "Contact or reward not found");
            }
            var cost = (int)reward["required_credits"];
            if (contact.credits < cost)
            {
                return Refuse(422, "Not enough credits");
            }
            contact.credits -= cost;
            return Data(new { uuid = Guid.NewGuid(), type = "reward_reception", credits = -cost, contact = ContactView(contact), reward, created_at = DateTime.UtcNow });
        });
        api.MapPost("/credit-receptions", (CreditReception body) =>
        {
            var contact = FindContact(body.contact_uuid);
            if (contact == null)
            {
                return Refuse(404, "Contact not found");
            }
            var credits = body.credits ?? (int)Math.Floor((body.discount_order_amount ?? 0) * seed.credits_per_unit);
            contact.credits += credits;
            return Data(new { uuid = Guid.NewGuid(), type = "credit_reception", credits, contact = ContactView(contact), created_at = DateTime.UtcNow });
        });

        api.MapGet("/giftcards/find-one-by", (string hash) =>
        {
            var giftcard = seed.giftcards.Find(a => a.hash == hash);
            return giftcard == null ? Refuse(404, "Gift card not found") : Data(giftcard);
        });
        api.MapPost("/giftcard-transactions", (GiftcardTransfer body) =>
        {
            var giftcard = seed.giftcards.Find(a => a.uuid == body.giftcard_uuid);
            if (giftcard == null)
            {
                return Refuse(404, "Gift card not found");
            }
            if (giftcard.amount_in_cents + body.amount_in_cents < 0)
            {
                return Refuse(422, "Not enough balance on the gift card");
            }
            giftcard.amount_in_cents += body.amount_in_cents;
            var transaction = new Transaction { uuid = Guid.NewGuid().ToString(), giftcard_uuid = giftcard.uuid, amount_in_cents = body.amount_in_cents, created_at = DateTime.UtcNow };
            transactions.Add(transaction);
            return Data(transaction);
        });
        api.MapPost("/giftcard-transactions/{uuid}/correct", (string uuid) =>
        {
            var transaction = transactions.Find(a => a.uuid == uuid);
            if (transaction == null || transaction.corrected)
            {
                return Refuse(422, "Transaction not found or already corrected");
            }
            transaction.corrected = true;
            seed.giftcards.Find(a => a.uuid == transaction.giftcard_uuid).amount_in_cents -= transaction.amount_in_cents;
            return Data(new { uuid = Guid.NewGuid(), amount_in_cents = -transaction.amount_in_cents, created_at = DateTime.UtcNow });
        });
        api.MapPost("/prepaid-transactions", (PrepaidTransfer body) =>
        {
            var contact = FindContact(body.contact_uuid);
            if (contact == null)
            {
                return Refuse(404, "Contact not found");
            }
            if (contact.prepaid_in_cents + body.amount_in_cents < 0)
            {
                return Refuse(422, "Not enough prepaid balance");
            }
            contact.prepaid_in_cents += body.amount_in_cents;
            return Data(new { uuid = Guid.NewGuid(), body.amount_in_cents, created_at = DateTime.UtcNow });
        });

        api.MapGet("/vouchers/find", (string code) =>
        {
            var voucher = seed.vouchers.Find(a => a.code == code);
            return voucher == null ? Refuse(404, "Voucher not found") : Data(voucher);
        });
        api.MapPost("/vouchers/redeem", (VoucherRedemption body) =>
        {
            var contact = FindContact(body.contact_uuid);
            var voucher = seed.vouchers.Find(a => a.code == body.code);
            if (contact == null || voucher == null)
            {
                return Refuse(404, "Contact or voucher not found");
            }
            if (voucher.status != "ACTIVE")
            {
                return Refuse(422, $"Voucher is {voucher.status}");
            }
            voucher.status = "REDEEMED";
            return Data(new { voucher.uuid, type = "voucher_redemption", contact = ContactView(contact), created_at = DateTime.UtcNow });
        });
        return app;
    }

    static IResult Data(object data) => Results.Json(new { data }, Options);

    static IResult Refuse(int statusCode, string message) => Results.Json(new { message }, statusCode: statusCode);

    static IResult ContactOr404(Contact contact) => contact == null ? Refuse(404, "Contact not found") : Data(ContactView(contact));

    static object IdentifierView(Identifier identifier, Contact contact) =>
        new { identifier.name, identifier.value, active = true, contact = ContactView(contact) };

    /// <summary>
    /// The contact as the service shows it: balances and the typed and display values, made from its
    /// current state.
    /// </summary>
    static object ContactView(Contact c) => new
    {
        c.uuid,
        c.email,
        credit_balance = new { balance = c.credits },
        prepaid_balance = new { balance_in_cents = c.prepaid_in_cents },
        current_values = new { c.uuid, c.email, c.firstname, c.lastname, c.tier, c.allergies, status = "active", loyalty_balance = c.credits, prepaid_balance = c.prepaid_in_cents / 100m },
        current_display_values = new { c.uuid, c.email, c.firstname, c.lastname, c.tier, c.allergies, status = "Active", loyalty_balance = c.credits.ToString(), prepaid_balance = (c.prepaid_in_cents / 100m).ToString("0.00") }
    };
}
