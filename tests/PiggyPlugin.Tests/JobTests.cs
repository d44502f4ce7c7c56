using FrontHost;
using Xunit;

namespace Resto.Front.Api.PiggyPlugin.Tests;

/// <summary>
/// One test a job, as a cashier runs it from the till.
/// </summary>
public class JobTests : TillTest
{
    [Fact]
    public void Start_registers_the_button_and_both_payment_systems()
    {
        // Each empty string answers the prompt just opened with nothing. The button and the
        // Prepaid payment both ask for an email or card, and the Gift Card payment asks to read a
        // card.
        Run("button", "", "payment Piggy Gift Card", "", "payment Piggy Prepaid", "");
        Assert.Equal("Piggy Gift Card", PiggyPlugin.PaymentType.Name);
        Assert.Equal("Piggy reward", PiggyPlugin.Discount.Name);
        // Splitting on the prompt gives one part more than it has matches, so 2 means it was asked
        // exactly twice.
        Assert.Equal(2, Output.Split("? Enter Email or slide card").Length - 1);
        Assert.Contains("? Read giftcard", Output);
    }

    [Theory]
    [InlineData("anna@example.com")]
    [InlineData(";1001")]
    public void The_button_finds_the_guest_by_email_or_swiped_card(string emailOrCard)
    {
        Run("add 100", "button", emailOrCard, "");
        Assert.Equal("c-anna", Record.contact.uuid);
        Assert.Contains("? Anna Berg", Output);
    }

    [Theory]
    [InlineData("new@example.com", ";2002")]
    [InlineData(";2002", "new@example.com")]
    public void A_guest_not_found_is_registered_with_email_and_card(string first, string second)
    {
        // The "y" accepts registering the unknown guest, and the second answer supplies whichever
        // of email and card was not given first.
        Run("button", first, "y", second, "");
        Assert.Equal("new@example.com", Record.contact.email);
        Assert.Equal(Record.contact.uuid, Piggy.FindContactByIdentifier("2002", out _).uuid);
    }

    [Fact]
    public void Earn_sends_a_credit_reception_for_the_order_sum_on_close()
    {
        Run("add 100", "button", "anna@example.com", "1", "close");
        // Anna starts with 500 credits, as the check-out test shows, so earning 11 leaves 511.
        Assert.Equal(11, Record.transaction.data.credits);
        Assert.Equal(511, Contact("c-anna").credit_balance.balance);
    }

    [Fact]
    public void Top_up_turns_the_order_into_the_prepaid_article_and_tops_up_on_close()
    {
        // Menu option 2 with 25 replaces the order's items with article 900 at 25.00. The prepaid
        // balance ends 2500 cents above the 2000 that the prepaid test restores, and the credits
        // stay at 500.
        Run("add 100", "button", "anna@example.com", "2", "25", () => Assert.Equal(["900 25.00"], Items), "close");
        Assert.Equal(4500, Contact("c-anna").prepaid_balance.balance_in_cents);
        Assert.Equal(500, Contact("c-anna").credit_balance.balance);
    }

    [Fact]
    public void Rewards_apply_as_gift_amount_and_discount_and_are_redeemed()
    {
        Run("add 100", "add 101", "add 102", "button", "anna@example.com", "3", "1", "y", "2", "3", "bill", () =>
        {
            Assert.Single(Items, "101 0.00");
            Assert.Contains("Piggy Gift Card 5.00", Payments);
            Assert.Contains(Till.Order.Discounts, a => a.Type.Name == "Piggy reward" && a.Sum == 2m);
        }, "close");
        // The three rewards chosen cost 50, 80 and 100 credits in all, and closing still earns 16.
        Assert.Equal(500 - 50 - 80 - 100 + 16, Contact("c-anna").credit_balance.balance);
    }

    [Fact]
    public void Vouchers_apply_as_gift_and_amount_and_are_redeemed()
    {
        // The second button press goes straight to the menu because the guest stays linked. COOKIE
        // turns up as product 103 at 0.00 and THREE as a 3.00 gift card payment.
        Run("add 100", "button", "anna@example.com", "4", "COOKIE", "button", "4", "THREE", "close");
        Assert.Contains("103 0.00", Items);
        Assert.Contains("Piggy Gift Card 3.00", Payments);
        Assert.Equal("REDEEMED", VoucherStatus("COOKIE"));
        Assert.Equal("REDEEMED", VoucherStatus("THREE"));
    }

    [Fact]
    public void Check_out_unlinks_the_guest()
    {
        Run("add 100", "button", "anna@example.com", "5", "close");
        // Option 5 removes the record, so closing earns nothing and the balance stays at 500.
        Assert.Null(Record);
        Assert.Equal(500, Contact("c-anna").credit_balance.balance);
    }

    [Fact]
    public void Bill_sets_the_tier_discount_keeps_whitelisted_ones_and_drops_prepaid_from_a_mixed_order()
    {
        // At bill, the tier discount Gold 10% replaces Silver 5% while Staff 20% stays. The top-up
        // article from option 2 is dropped once the second product 100 makes the order mixed.
        Run("add 100", "discount Staff 20%", "discount Silver 5%", "button", "anna@example.com", "2", "10", "add 100", "bill");
        Assert.Equal(["Staff 20%", "Gold 10%"], Till.Order.Discounts.Select(a => a.Type.Name));
        Assert.Equal(["100 12.50"], Items);
    }

    [Fact]
    public void Gift_card_payment_is_capped_at_the_balance_debited_on_close_and_restored_on_return()
    {
        // The card holds 1000 cents, so the payment takes 10.00 of the 12.50 due, and Till.Close
        // pays the remaining 2.50 in cash.
        Run("add 100", "payment Piggy Gift Card", "GC-10", "close", () => Assert.Equal(0, Card("GC-10")), "return");
        Assert.Equal(["Piggy Gift Card 10.00", "Cash 2.50"], Payments);
        Assert.Equal(1000, Card("GC-10"));
    }

    [Fact]
    public void Prepaid_payment_finds_the_guest_is_capped_debited_on_close_and_credited_on_return()
    {
        // The Prepaid payment is capped at Anna's 2000 cents, and Till.Close pays whatever is left
        // due in cash.
        Run("add 100 2", "payment Piggy Prepaid", "anna@example.com", "close", () => Assert.Equal(0, Contact("c-anna").prepaid_balance.balance_in_cents), "return");
        Assert.Equal(["Piggy Prepaid 20.00", "Cash 2.50"], Payments);
        Assert.Equal(2000, Contact("c-anna").prepaid_balance.balance_in_cents);
    }

    [Fact]
    public void Return_takes_the_earned_credits_back()
    {
        Run("add 100", "button", "anna@example.com", "1", "close", "return");
        Assert.Equal(-11, Record.return_transaction.data.credits);
        Assert.Equal(State.Returned, Record.state);
        Assert.Equal(500, Contact("c-anna").credit_balance.balance);
    }

    [Fact]
    public void Return_goes_on_when_a_voucher_paid_part_of_the_order()
    {
        // The credits earned are taken back while the voucher stays redeemed.
        Run("add 100", "button", "anna@example.com", "4", "THREE", "close", "return");
        Assert.Equal(State.Returned, Record.state);
        Assert.Equal(500, Contact("c-anna").credit_balance.balance);
        Assert.Equal("REDEEMED", VoucherStatus("THREE"));
    }

    [Fact]
    public void A_saved_record_is_stored_by_the_other_till_without_being_sent_again()
    {
        Seed.OtherTerminals.Add(new Terminal("Till 2"));
        var records = new List<PiggyData>();
        Run("button", "anna@example.com", "", () =>
        {
            // SpinUntil waits up to 5 s for both records. The extra 300 ms gives a repeated Sync
            // time to reach the output before the single-call check.
            SpinWait.SpinUntil(() => (records = PiggyPlugin.Storage.GetAllData()).Count == 2, 5000);
            Thread.Sleep(300);
        });
        Assert.Equal(2, records.Count);
        Assert.Equal(2, Newtonsoft.Json.JsonConvert.DeserializeObject<List<PiggyData>>(File.ReadAllText(Path.Combine(DataDirectory, "PiggyData.json"))).Count);
        // The plugin id is the name of the plugin's assembly, which is how Till keys external
        // operations.
        Assert.Single(Output.Split('\n'), a => a.StartsWith("external operation Sync of Resto.Front.Api.PiggyPlugin on Till 2"));
    }
}
