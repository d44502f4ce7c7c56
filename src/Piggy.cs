/*
 * Wraps the loyalty service's register API as static calls for looking up contacts, gift cards,
 * rewards and vouchers and for posting transactions. Every lookup goes through GET and every write
 * through POST. Both build the URL from the configured server, send the configured bearer token,
 * log the traffic and report failure through an out error string. Lookups check that string and
 * return null before parsing, while writes parse whatever POST returned. GET swallows every
 * exception, whereas POST rethrows any failure that came without a response body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Resto.Front.Api.PiggyPlugin
{
    public static class Piggy
    {
        /// <summary>
        /// Takes two requests. The first resolves the identifier to an identifier record, whose
        /// embedded contact uuid then loads the full contact, so error ends up holding the outcome
        /// of the second request.
        /// </summary>
        public static Contact FindContactByIdentifier(string identifier, out string error)
        {
            var res = GET($"/api/v3/register/contact-identifiers/find?contact_identifier_value={identifier}", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            var contactIdentifier = JsonConvert.DeserializeObject<ContactIdentifierResponse>(res);
            return FindContactByUUID(contactIdentifier.data.contact.uuid, out error);
        }


        /// <summary>
        /// Looks the card up by its hash. The payment processor passes the value read from the card
        /// or typed by the cashier, then reads data.amount_in_cents and data.uuid from the result.
        /// </summary>
        public static GiftcardResponse FindGiftcard(string identifier, out string error)
        {
            var res = GET($"/api/v3/register/giftcards/find-one-by?hash={identifier}", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<GiftcardResponse>(res);
        }


        public static Contact FindContactByUUID(string contact_uuid, out string error)
        {
            var res = GET($"/api/v3/register/contacts/{contact_uuid}", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            // The null-conditional keeps a body that deserializes to null from throwing, and the
            // caller then gets null with no error.
            return JsonConvert.DeserializeObject<ContactResponse>(res)?.data;
        }

        public static Contact FindContactByEmail(string email, out string error)
        {
            // The email is escaped because characters such as + would otherwise be read
            // differently inside a query string.
            var res = GET($"/api/v3/register/contacts/find-one-by?email={Uri.EscapeDataString(email)}", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ContactResponse>(res)?.data;
        }

        public static List<Reward> GetRewards(string contact_uuid, out string error)
        {
            var res = GET($"/api/v3/register/rewards?contact_uuid={contact_uuid}", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<RewardsListResponse>(res)?.data;
        }

        /// <summary>
        /// Returns the body on success, and also returns the body when the service answered with an
        /// error status. Error is null only on success, so callers test error rather than the
        /// return value.
        /// </summary>
        static string GET(string path, out string error)
        {
            try
            {
                // Trimming both sides joins server and path with exactly one slash whether or not
                // either carries one, which is why FindVoucher's path without a leading slash
                // reaches the same URL shape.
                var url = $"{Properties.Settings.Default.server.TrimEnd('/')}/{path.TrimStart('/')}";
                var webClient = new WebClient();
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers.Add("Authorization", $"Bearer {Properties.Settings.Default.token}");
                PluginContext.Log.Info(url);
                var contents = webClient.DownloadString(url);
                PluginContext.Log.Info(contents);
                error = null;
                return contents;
            }
            catch (WebException e)
            {
                // An error status still carries a response whose body can be read. Transport
                // failures, such as an unreachable server, have no response and fall through to
                // the code below.
                var dataStream = e.Response?.GetResponseStream();
                if (dataStream != null)
                {
                    var body = new StreamReader(dataStream).ReadToEnd();
                    PluginContext.Log.Info(body);
                    // Prefers the service's own message field, and falls back to the raw body when
                    // the body has none or is not JSON.
                    var errorResponse = JsonConvert.DeserializeObject<Response>(body, new JsonSerializerSettings { Error = (s, a) => a.ErrorContext.Handled = true });
                    if (!string.IsNullOrEmpty(errorResponse?.message))
                    {
                        error = errorResponse.message;
                    }
                    else
                    {
                        error = body;
                    }
                    return body;
                }

                error = e.Message;
                // Within GET, only this no-response path puts a server-error message on screen;
                // the other failures are only logged and left to the caller.
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + e.Message, PiggyPlugin.PluginName);
                PluginContext.Log.Error(e.ToString());
                return null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                error = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Success and error-status replies behave as in GET. Failures without a response body set
        /// error, are logged and are rethrown, so callers get the exception instead of a null
        /// result.
        /// </summary>
        static string POST(object request, string path, out string error)
        {
            try
            {
                // Null members are dropped from the JSON rather than sent as null, and the body is
                // indented before being logged and sent.
                var requestBody = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented });
                var url = $"{Properties.Settings.Default.server.TrimEnd('/')}/{path.TrimStart('/')}";
                var webClient = new WebClient();
                webClient.Headers.Add("Content-Type", "application/json");
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers.Add("Authorization", $"Bearer {Properties.Settings.Default.token}");
                PluginContext.Log.Info(url);
                PluginContext.Log.Info(requestBody);
                var contents = webClient.UploadString(url, "POST", requestBody);
                PluginContext.Log.Info(contents);
                error = null;
                return contents;
            }
            catch (WebException e)
            {
                var dataStream = e.Response?.GetResponseStream();
                if (dataStream != null)
                {
                    var body = new StreamReader(dataStream).ReadToEnd();
                    var errorResponse = JsonConvert.DeserializeObject<Response>(body, new JsonSerializerSettings { Error = (s, a) => a.ErrorContext.Handled = true });
                    if (!string.IsNullOrEmpty(errorResponse?.message))
                    {
                        error = errorResponse.message;
                    }
                    else
                    {
                        error = body;
                    }
                    return body;
                }

                error = e.Message;
                PluginContext.Operations.AddErrorMessage("Ошибка сервера: " + e.Message, PiggyPlugin.PluginName);
                PluginContext.Log.Error(e.ToString());
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                error = e.Message;
                throw;
            }
        }


        internal static Contact CreateContact(string email, out string error)
        {
            var res = POST(new { email = email }, "/api/v3/register/contacts", out error);
            return JsonConvert.DeserializeObject<ContactResponse>(res)?.data;
        }

        internal static Contact CreateContactIdentifier(string uuid, string card, out string error)
        {
            // The identifier's name comes from the contact_identifier_name setting, and the result
            // is the contact embedded in the created identifier record.
            var res = POST(new { contact = uuid, name = Properties.Settings.Default.contact_identifier_name, value = card }, "/api/v3/register/contact-identifiers", out error);
            return JsonConvert.DeserializeObject<ContactIdentifierResponse>(res)?.data?.contact;
        }

        internal static TransactionResponse LoyaltyTransaction(string uuid, decimal? resultSum, int? credits, out string error)
        {
            // Either value may be null, and POST's settings then omit that key. For example, a
            // call with only resultSum sends contact_uuid and discount_order_amount.
            var res = POST(new { contact_uuid = uuid, discount_order_amount = resultSum, credits = credits }, "/api/v3/register/credit-receptions", out error);
            return JsonConvert.DeserializeObject<TransactionResponse>(res);
        }

        internal static GiftcardTransactionResponse GiftcardTransaction(string uuid, decimal amount, out string error)
        {
            // The amount is in currency units and is sent in cents, and the cast truncates toward
            // zero: -12.345 becomes -1234.5, then -1234. The payment processor passes the paid sum
            // negated.
            var res = POST(new { giftcard_uuid = uuid, amount_in_cents = (int)(amount * 100) }, "/api/v3/register/giftcard-transactions", out error);
            return JsonConvert.DeserializeObject<GiftcardTransactionResponse>(res);
        }

        internal static RewardRedemptionResponse RewardRedemption(string contact_uuid, string reward_uuid, out string error)
        {
            // Anonymous members named after the parameters produce the JSON keys contact_uuid and
            // reward_uuid.
            var res = POST(new { contact_uuid, reward_uuid }, "/api/v3/register/reward-receptions", out error);
            return JsonConvert.DeserializeObject<RewardRedemptionResponse>(res);
        }

        internal static RewardRedemptionResponse VoucherRedemption(string contact_uuid, string code, out string error)
        {
            // A voucher redemption is parsed into the same response type as a reward redemption.
            var res = POST(new { contact_uuid, code }, "/api/v3/register/vouchers/redeem", out error);
            return JsonConvert.DeserializeObject<RewardRedemptionResponse>(res);
        }

        internal static void CorrectGiftcardTransaction(string uuid, out string error)
        {
            // Sends an empty JSON object and discards the reply, so only error reports the
            // outcome. ReturnPayment passes the uuid of the transaction that Pay created.
            POST(new { }, $"/api/v3/register/giftcard-transactions/{uuid}/correct", out error);
        }

        internal static GiftcardTransactionResponse PrepaidTransaction(string uuid, decimal amount, out string error)
        {
            // Uses the same cents conversion as GiftcardTransaction, but is keyed by contact uuid.
            var res = POST(new {contact_uuid = uuid, amount_in_cents =(int)(amount*100)}, "/api/v3/register/prepaid-transactions", out error);
            return JsonConvert.DeserializeObject<GiftcardTransactionResponse>(res);
        }

        internal static List<VoucherData> GetVouchers(string contact_uuid, out string error)
        {
            var res = GET($"/api/v3/register/vouchers?contact_uuid={contact_uuid}", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<VoucherListResponse>(res)?.data;
        }

        internal static VoucherResponse FindVoucher(string identifier, out string error)
        {
            var res = GET($"api/v3/register/vouchers/find?code={identifier}", out error);
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<VoucherResponse>(res);
        }
    }
}
