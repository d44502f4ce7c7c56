/*
 * Scripted till sessions are passed to Run, and the tests then check the refusal messages in
 * Output and the state left in Payments, Items, Record, Till and the card balances. The cases
 * cover refused payments and vouchers, a close that fails, rewards the service refuses, discount
 * clearing on a second bill, guest registration and lookup, cancelled dialogs, and storage that
 * reloads or resets its file.
 */
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Resto.Front.Api.PiggyPlugin.Tests;

/// <summary>
/// The refusals and error paths that the jobs rest on.
/// </summary>
public class RuleTests : TillTest
{
    [Fact]
    public void Payments_are_refused_for_an_empty_or_unknown_card_and_an_empty_prepaid_balance()
    {
        Run("add 100", "payment Piggy Gift Card", "GC-0", "payment Piggy Gift Card", "NOPE", "payment Piggy Prepaid", "ben@example.com");
        Assert.Contains("error: Not enough amount", Output);
        Assert.Contains("error: Gift card not found", Output);
        Assert.Contains("error: Prepaid balance is 0", Output);
        // Every one of the three payment attempts was refused, so none of them may leave a payment
        // behind.
        Assert.Empty(Payments);
    }

    [Fact]
    public void A_failing_pay_cancels_the_payments_made_and_leaves_the_order_open()
    {
        Run("add 100", "payment Piggy Gift Card", "GC-10", "payment Piggy Gift Card", "GC-10", "close");
        Assert.Contains("error: Not enough balance on the gift card", Output);
        Assert.Equal(OrderStatus.Bill, Till.Order.Status);
        // The same card was used for two payments, so the close fails. Its balance still being
        // 1000 shows that the first accepted payment was cancelled as well.
        Assert.Equal(1000, Card("GC-10"));
    }

    [Fact]
    public void An_unknown_inactive_or_repeated_voucher_or_one_the_service_cannot_look_up_is_refused_with_its_cause()
    {
        Run("add 100", "button", "anna@example.com", "4", "NOPE", "button", "4", "USED", "button", "4", "THREE", "button", "4", "THREE",
            () => StopServer(), "button", "4", "COOKIE");
        Assert.Contains("error: Voucher not found", Output);
        Assert.Contains("error: Voucher state: REDEEMED", Output);
        Assert.Contains("error: Voucher already exists", Output);
        // The leading newline checks that the refusal begins its own line of output.
        Assert.Contains("\nerror: Connection refused", Output);
        // Only the first THREE voucher is stored, because every other attempt is refused,
        // including the second THREE.
        Assert.Single(Record.vouchers);
    }

    [Fact]
    public void A_reward_with_none_of_the_known_attributes_is_passed_over()
    {
        Run("add 100", "button", "anna@example.com", "3", "5");
        Assert.DoesNotContain("error", Output);
    }

    [Fact]
    public void Rewards_the_service_refuses_on_close_show_the_refusal_and_a_gift_is_taken_off()
    {
        Run("add 103", "button", "ben@example.com", "3", "1", "n", "button", "3", "3", "", "close");
        // Splitting on the message and subtracting one counts how often it appears. Here that is
        // once for each refused reward.
        Assert.Equal(2, Output.Split("error: Not enough credits").Length - 1);
        Assert.Equal(["103 2.00"], Items);
        Assert.Equal(State.Closed, Record.state);
    }

    [Fact]
    public void Billing_again_once_the_guest_is_linked_clears_the_discounts_that_are_not_whitelisted()
    {
        Run("add 100", "discount Staff 20%", "discount Silver 5%", "bill", "button", "anna@example.com", "", "bill");
        Assert.Equal(["Staff 20%", "Gold 10%"], Till.Order.Discounts.Select(a => a.Type.Name));
    }

    [Fact]
    public void A_guest_registered_with_a_plus_in_the_email_is_found_by_it()
    {
        Run("button", "new+1@example.com", "y", "", "", "close", "button", "new+1@example.com", "");
        Assert.Equal("new+1@example.com", Record?.contact.email);
    }

    [Fact]
    public void Registering_a_card_that_is_taken_shows_the_refusal()
    {
        Run("add 100", "button", "x@example.com", "y", ";1001");
        Assert.Contains("error: The identifier is empty or already taken", Output);
        Assert.Null(Record);
    }

    [Fact]
    public void A_cancelled_dialog_changes_nothing()
    {
        Run("add 100", "button", "", () => Assert.Null(Record), "button", "anna@example.com", "2", "");
        Assert.False(Record.prepaid);
        Assert.Equal(["100 12.50"], Items);
    }

    [Fact]
    public void Storage_reads_back_its_file_and_starts_fresh_from_a_broken_one()
    {
        Run("button", "anna@example.com", "");
        // A Run with no inputs must rebuild the storage from the file the first Run wrote.
        Run();
        Assert.Equal("c-anna", Assert.Single(PiggyPlugin.Storage.GetAllData()).contact.uuid);
        // The file is overwritten with invalid JSON, so the next load must start with empty data
        // instead of failing.
        File.WriteAllText(Path.Combine(DataDirectory, "PiggyData.json"), "{ broken");
        Run();
        Assert.Empty(PiggyPlugin.Storage.GetAllData());
    }
}
