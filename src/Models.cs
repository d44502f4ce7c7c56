/*
 * Plain data classes that Newtonsoft.Json fills from the remote API's JSON. Property names are
 * written in the JSON's own snake_case, so they bind without any attributes. Wrapper types such as
 * ContactResponse, GiftcardResponse or VoucherListResponse expose the payload under data. That
 * payload nests further classes: a Contact carries attributes, a tier, subscriptions and balances,
 * and a Reward or VoucherData carries media or a promotion. Reward and VoucherData also live
 * inside the PiggyData records that Storage writes back to JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.PiggyPlugin
{

    /// <summary>
    /// Same payload type as RewardRedemptionResponse: both wrap a Data under data, so a transaction
    /// reply and a redemption reply are read through identical fields.
    /// </summary>
    public class TransactionResponse
    {
        public Data data { get; set; }
    }

    /// <summary>
    /// Typed sibling of Data: here contact_identifier is a ContactIdentifier and expires_at a
    /// DateTime, whereas Data keeps both as object. A JSON null in expires_at cannot go into this
    /// non-nullable DateTime, and Newtonsoft throws.
    /// </summary>
    public class RewardRedemption
    {
        public string type { get; set; }
        public int credits { get; set; }
        public string uuid { get; set; }
        public Contact contact { get; set; }
        public Shop shop { get; set; }
        public ContactIdentifier contact_identifier { get; set; }
        public DateTime created_at { get; set; }
        public string title { get; set; }
        public Reward reward { get; set; }
        public DateTime expires_at { get; set; }
        public bool has_been_collected { get; set; }
    }

    /// <summary>
    /// Both spellings of house number and postal code exist as separate properties. Each JSON key
    /// fills only its own property, so one may be empty while the other is set.
    /// </summary>
    public class Address
    {
        public int id { get; set; }
        public int shop_id { get; set; }
        /// <summary>
        /// Declared as object, so a JSON null, a string or a number all deserialize without a
        /// conversion error.
        /// </summary>
        public object street { get; set; }
        public object housenumber { get; set; }
        public string postalcode { get; set; }
        public string city { get; set; }
        public object state { get; set; }
        public string country { get; set; }
        /// <summary>
        /// Nullable, so an address without coordinates deserializes with null instead of failing.
        /// </summary>
        public double? latitude { get; set; }
        public double? longitude { get; set; }
        public object house_number { get; set; }
        public string postal_code { get; set; }
    }

    public class Data
    {
        public string title { get; set; }
        public string type { get; set; }
        public string uuid { get; set; }
        public int credits { get; set; }
        public Contact contact { get; set; }
        public Shop shop { get; set; }
        /// <summary>
        /// These object-typed members accept whatever JSON token arrives, including null, so
        /// callers must check the runtime type before using them.
        /// </summary>
        public object contact_identifier { get; set; }
        public DateTime created_at { get; set; }
        public Reward reward { get; set; }
        public object expires_at { get; set; }
        public bool has_been_collected { get; set; }
    }

    public class Media
    {
        public string type { get; set; }
        public string value { get; set; }
    }

    public class RewardRedemptionResponse
    {
        public Data data { get; set; }
    }

    public class Shop
    {
        public int id { get; set; }
        public string uuid { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public Address address { get; set; }
    }

    /// <summary>
    /// Inside this namespace the simple name Attribute binds to this class ahead of
    /// System.Attribute, so code here that means the framework type must qualify it.
    /// </summary>
    public class Attribute
    {
        /// <summary>
        /// Held as object so any JSON token type is accepted; the matching AttributeDefinition sits
        /// beside it in attribute.
        /// </summary>
        public object value { get; set; }

        public AttributeDefinition attribute { get; set; }
    }
    public class AttributeDefinition
    {
        public int id { get; set; }
        public string type { get; set; }
        public string field_type { get; set; }
        public string name { get; set; }
        public string label { get; set; }

        /// <summary>
        /// Stays null when the JSON has no options key, because nothing initialises the list.
        /// </summary>
        public List<Option> options { get; set; }
        public bool is_piggy_defined { get; set; }
        public bool is_soft_read_only { get; set; }
        public bool is_hard_read_only { get; set; }
    }

    public class CreditBalance
    {
        public int id { get; set; }
        public int balance { get; set; }
    }

    /// <summary>
    /// Same keys as CurrentValues, but every member is a string, so values arrive as text and never
    /// hit a numeric, date or boolean conversion.
    /// </summary>
    public class CurrentDisplayValues
    {
        public string age { get; set; }
        public string tier { get; set; }
        public string uuid { get; set; }
        public string email { get; set; }
        public string avatar { get; set; }
        public string locale { get; set; }
        public string status { get; set; }
        public string address { get; set; }
        public string channel { get; set; }
        public string lastname { get; set; }
        public string allergies { get; set; }
        public string birthdate { get; set; }
        public string firstname { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string phonenumber { get; set; }
        public string is_anonymous { get; set; }
        public string add_to_wallet { get; set; }
        public string loyalty_balance { get; set; }
        public string prepaid_balance { get; set; }
        public string dietarypreferences { get; set; }
        public string custom_app_login_url { get; set; }
        public string custom_app_login_code { get; set; }
        public string loyalty_associated_shops { get; set; }
        public string previous_loyalty_balance { get; set; }
        public string subscription_status_21306 { get; set; }
        public string subscription_status_21307 { get; set; }
        public string default_contact_identifier { get; set; }
        public string subscription_preferences_url { get; set; }
        public string loyalty_last_transaction_date { get; set; }
        public string loyalty_first_transaction_date { get; set; }
        public string loyalty_number_of_transactions { get; set; }
        public string loyalty_total_credits_received { get; set; }
    }

    /// <summary>
    /// Typed view of the same keys. The non-nullable DateTime, bool, decimal and int members make
    /// deserialization throw if the JSON holds null for them, while the object members take any
    /// token.
    /// </summary>
    public class CurrentValues
    {
        public object age { get; set; }
        public string tier { get; set; }
        public string uuid { get; set; }
        public string email { get; set; }
        public string avatar { get; set; }
        public object locale { get; set; }
        public string status { get; set; }
        public string address { get; set; }
        public string channel { get; set; }
        public string lastname { get; set; }
        public string allergies { get; set; }
        public object birthdate { get; set; }
        public string firstname { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        public string phonenumber { get; set; }
        public bool is_anonymous { get; set; }
        public string add_to_wallet { get; set; }
        /// <summary>
        /// Decimal here; the cent count that the prepaid processor pays against comes from
        /// Contact.prepaid_balance instead.
        /// </summary>
        public decimal loyalty_balance { get; set; }
        public decimal prepaid_balance { get; set; }
        public string dietarypreferences { get; set; }
        public string custom_app_login_url { get; set; }
        public int custom_app_login_code { get; set; }
        public string loyalty_associated_shops { get; set; }
        public int previous_loyalty_balance { get; set; }
        public string subscription_status_21306 { get; set; }
        public string subscription_status_21307 { get; set; }
        public string default_contact_identifier { get; set; }
        public string subscription_preferences_url { get; set; }
        public object loyalty_last_transaction_date { get; set; }
        public object loyalty_first_transaction_date { get; set; }
        public int loyalty_number_of_transactions { get; set; }
        public int loyalty_total_credits_received { get; set; }
    }

    /// <summary>
    /// Shared by ContactResponse, ContactIdentifier and Data, and stored in PiggyData.contact. The
    /// prepaid processor reads prepaid_balance.balance_in_cents from it, so that path needs
    /// prepaid_balance to be present.
    /// </summary>
    public class Contact
    {
        public int id { get; set; }
        public string uuid { get; set; }
        public string email { get; set; }
        public List<Attribute> attributes { get; set; }
        public Tier tier { get; set; }
        public List<Subscription> subscriptions { get; set; }
        public CreditBalance credit_balance { get; set; }
        public PrepaidBalance prepaid_balance { get; set; }
        public CurrentValues current_values { get; set; }
        public CurrentDisplayValues current_display_values { get; set; }
    }

    public class Tier
    {
        public string name { get; set; }
        public string uuid { get; set; }
    }

    /// <summary>
    /// List reply: data is a JSON array of Reward, unlike the single-object replies.
    /// </summary>
    public class RewardsListResponse
    {
        public List<Reward> data { get; set; }
    }

    public class Option
    {
        public string value { get; set; }
        public string label { get; set; }
        public object description { get; set; }
        public Media media { get; set; }
    }

    /// <summary>
    /// Whole cents; the prepaid processor divides by 100m, so 1250 becomes 12.50 in currency units.
    /// </summary>
    public class PrepaidBalance
    {
        public int balance_in_cents { get; set; }
    }

    public class Response
    {
        public int code { get; set; }
        public int status_code { get; set; }
        public string message { get; set; }
    }

    public class Reward
    {
        public int id { get; set; }
        public string uuid { get; set; }
        public string title { get; set; }
        public object description { get; set; }
        public string reward_type { get; set; }
        public Media media { get; set; }
        public bool pre_redeemable { get; set; }
        public bool is_active { get; set; }
        public object cost_price { get; set; }
        public object stock { get; set; }
        public bool processed { get; set; }
        /// <summary>
        /// Nullable, so a reward with no order item deserializes with null.
        /// </summary>
        public Guid? orderItemId { get; set; }
        /// <summary>
        /// With JsonExtensionData, Newtonsoft puts every JSON property that matches no member into
        /// this dictionary on read. On serialize it writes them back out as top-level properties,
        /// so extra reward fields survive a storage round trip.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JToken> attributes { get; set; }
        /// <summary>
        /// The setter is internal, so with default settings Newtonsoft does not assign it from
        /// JSON; only code in this assembly sets it.
        /// </summary>
        public Guid? payment_type { get; internal set; }
        public string type { get; set; }
    }

    public class ContactResponse
    {
        public Contact data { get; set; }
    }
    public class ContactIdentifierResponse
    {
        public ContactIdentifier data { get; set; }
        public List<object> meta { get; set; }
    }
    /// <summary>
    /// Carries its owning Contact, so an identifier lookup reply also yields the contact.
    /// </summary>
    public class ContactIdentifier
    {
        public string name { get; set; }
        public string value { get; set; }
        public bool active { get; set; }
        public Contact contact { get; set; }
    }

    public class Subscription
    {
        public bool is_subscribed { get; set; }
        public string status { get; set; }
        public SubscriptionType subscription_type { get; set; }
    }

    public class SubscriptionType
    {
        public string name { get; set; }
        public string description { get; set; }
        public bool active { get; set; }
        public string strategy { get; set; }
        public string uuid { get; set; }
        public int id { get; set; }
    }

    /// <summary>
    /// amount_in_cents is an integer count of cents, as in PrepaidBalance; expiration_date is
    /// object, so null or a date string both bind.
    /// </summary>
    public class GiftcardData
    {
        public string uuid { get; set; }
        public string type { get; set; }
        public string hash { get; set; }
        public object expiration_date { get; set; }
        public bool active { get; set; }
        public bool upgradeable { get; set; }
        public int amount_in_cents { get; set; }
        public GiftcardProgram giftcard_program { get; set; }
    }

    public class GiftcardProgram
    {
        public string uuid { get; set; }
        public string name { get; set; }
    }

    public class GiftcardResponse
    {
        public GiftcardData data { get; set; }
    }

    /// <summary>
    /// Describes one transaction: its own uuid, amount in cents and creation time, not the card.
    /// </summary>
    public class GiftCardTransactionData
    {
        public string uuid { get; set; }
        public int amount_in_cents { get; set; }
        public DateTime created_at { get; set; }
    }

    public class GiftcardTransactionResponse
    {
        public GiftCardTransactionData data { get; set; }
    }

    /// <summary>
    /// Same whole-cent convention as PrepaidBalance; PrepaidResponse wraps it under data.
    /// </summary>
    public class PrepaidData
    {
        public int balance_in_cents { get; set; }
    }

    public class PrepaidResponse
    {
        public PrepaidData data { get; set; }
        public List<object> meta { get; set; }
    }

    public class VoucherListResponse
    {
        public List<VoucherData> data { get; set; }
    }

    /// <summary>
    /// Marked Serializable for .NET runtime serialization, besides the JSON that Storage uses for
    /// PiggyData.vouchers. Unlike Reward's extension data, attributes here is a plain string map
    /// that binds only a JSON object named attributes.
    /// </summary>
    [Serializable]
    public class VoucherData
    {
        public string uuid { get; set; }
        public string code { get; set; }
        public string status { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public object expiration_date { get; set; }
        public object redeemed_at { get; set; }
        public bool is_redeemed { get; set; }
        public Dictionary<string,string> attributes { get; set; }
        public object contact { get; set; }
        public Promotion promotion { get; set; }
        /// <summary>
        /// Nullable like Reward.orderItemId, so a voucher with no order item keeps null.
        /// </summary>
        public Guid? orderItemId { get; set; }

        public bool processed { get; set; }
        public Guid? payment_type { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Serializable along with VoucherData, which embeds it; voucher_limit and expiration_duration
    /// are object, so null or numbers both bind.
    /// </summary>
    [Serializable]
    public class Promotion
    {
        public string uuid { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public object voucher_limit { get; set; }
        public int limit_per_contact { get; set; }
        public object expiration_duration { get; set; }
        public string voucher { get; set; }
    }

    public class VoucherResponse
    {
        public VoucherData data { get; set; }
        public List<object> meta { get; set; }
    }

    /// <summary>
    /// Implements the host API's IPaymentItemAdditionalData so it can be passed as a payment item's
    /// additional data; it carries only the voucher code.
    /// </summary>
    [Serializable]
    public class VoucherPaymentData : IPaymentItemAdditionalData
    {
        public string code { get; set; }
    }

}
