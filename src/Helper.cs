/*
 * Runs the loyalty workflow for a front-office order. FindClient reads an email or card, looks the
 * contact up through Piggy (registering it if the cashier agrees) and stores a PiggyData record
 * for the order in PiggyPlugin.Storage. ShowClientWindow shows a menu whose choice runs Earn,
 * TopUpPrepaidCard, ListRewards, AddVoucher or CheckOut, and each of these changes that stored
 * record. SetPaymentTypes later applies the record to the order: it clears non-whitelisted
 * discounts, adds the tier discount, and turns each reward and voucher into a gift item, a payment
 * or a flexible discount through AddProductItem, SetType and SetDiscount. RewardRedemption reports
 * gift and discount rewards back to Piggy. Every order change is authenticated with the PIN from
 * settings.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.PiggyPlugin.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using static System.String;

namespace Resto.Front.Api.PiggyPlugin
{
    /// <summary>
    /// Holds no state of its own apart from the logger; per-order data lives in PiggyPlugin.Storage
    /// and configuration lives in the application settings.
    /// </summary>
    public static class Helper
    {
        private static readonly ILog _log = PluginContext.Log;
        /// <summary>
        /// Expression-bodied, so the setting is read again on every access; every AuthenticateByPin
        /// call in this class goes through it.
        /// </summary>
        internal static string defaultPin => Properties.Settings.Default.pin;


        /// <summary>
        /// Returns null when the first dialog is cancelled, or when registration is declined or
        /// fails. Otherwise it stores and returns a record, even when neither lookup ran and
        /// contact stays null. A swiped card supplies Track2, typed text containing '@' is treated
        /// as an email, and any other typed text is treated as a card identifier.
        /// </summary>
        public static PiggyData FindClient(Guid orderId, IViewManager vm)
        {
            var email_or_card = vm.ShowExtendedKeyboardDialog("Enter Email or slide card", "",true);
            if (email_or_card == null)
            {
                return null;
            }
            string email = (email_or_card as StringInputDialogResult)?.Result;
            string card =  (email_or_card as CardInputDialogResult)?.Track2;
            if (IsNullOrEmpty(card) && !email.Contains("@"))
            {
                card = email;
                email = null;
            }
            PluginContext.Log.Info($"Dialog result email: {email}, card: {card}");
            Contact contact = null;
            if (!IsNullOrEmpty(email))
            {
                // A non-empty error_email means the lookup failed. The cashier may then register a
                // new contact with this email and an optional card read in a second dialog.
                contact = Piggy.FindContactByEmail(email, out string error_email);
                if (!string.IsNullOrEmpty(error_email))
                {
                    if (vm.ShowYesNoPopup(error_email, "Register client?"))
                    {
                        var card_result = vm.ShowExtendedKeyboardDialog("Enter or slide card", "", true);
                        // The second dialog accepts a swipe or typed text. If it is cancelled,
                        // card is null and Register creates the contact without an identifier.
                        card = (card_result as CardInputDialogResult)?.Track2 ?? (card_result as StringInputDialogResult)?.Result;
                        contact = Register(email, card, out error_email);
                        if (!string.IsNullOrEmpty(error_email))
                        {
                            vm.ShowErrorPopup(error_email);
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            // Runs after the email branch. When registration through email also set a card, the
            // contact is looked up again by that card here, and contact is replaced with the
            // result.
            if (!IsNullOrEmpty(card))
            {
                contact = Piggy.FindContactByIdentifier(card, out string error_card);
                if (!string.IsNullOrEmpty(error_card))
                {
                    if (vm.ShowYesNoPopup(error_card, "Register client?"))
                    {
                        // A cancelled or empty entry aborts without storing anything for the
                        // order.
                        email = vm.ShowKeyboard("Enter email", "",true);
                        if (IsNullOrEmpty(email))
                        {
                            return null;
                        }
                        contact = Register(email, card, out error_card);
                        if (!string.IsNullOrEmpty(error_card))
                        {
                            vm.ShowErrorPopup(error_card);
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            // rewards starts as an empty list so later code can iterate and append without a null
            // check. vouchers is left unset until AddVoucher creates it.
            var pd = new PiggyData() { card = card,email = email, contact = contact, orderId = orderId, rewards = new List<Reward>() };
            // Stored so that SetPaymentTypes can fetch it later with GetData(order.Id).
            PiggyPlugin.Storage.AddData(pd);
            return pd;
        }

        /// <summary>
        /// Keeps at most one payment of the given type on the order, holding sum. An existing
        /// payment is resized, or deleted when sum is 0. A missing payment is added only for a
        /// non-zero sum. Returns the payment id, or null when nothing was added or an exception was
        /// caught and logged. min and max are passed through as the bounds for
        /// ChangePaymentItemSum; callers here pass 0 and sum.
        /// </summary>
        public static Guid? SetType(IPaymentType type, Guid orderId,decimal sum,decimal min,decimal max,IOperationService operations)
        {
            try
            {
                PluginContext.Log.Info($"Set type {type?.Name} {sum}");
                
                // The order is fetched again by id and is not taken from the caller, so the edit
                // session starts from its current state.
                var order = PluginContext.Operations.GetOrderById(orderId);
                var editor = operations.CreateEditSession();
                // Ищем способ плаежа типа        
                var p = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
                
                // Only the first payment of this type is handled. When it is deleted, its id is
                // still returned.
                if(p!=null) // Если нашли
                {
                    if (sum == 0) // Если нам указали 0 - то надо удалить способ плаежа
                    {
                        // Удаляетм
                        PluginContext.Log.Info($"Delete type {p.Type.Name}");
                        editor.DeletePaymentItem(p, order);
                    }
                    else
                    {
                        // Иначе - ставим нужную сумму
                        PluginContext.Log.Info($"Change type {p.Type.Name}");
                        editor.ChangePaymentItemSum(sum, min, max, p, order);
                        
                    }
                    // Nothing in the edit session takes effect until SubmitChanges. p already
                    // carries its id, so the submit result is not needed here.
                    operations.SubmitChanges(editor, operations.AuthenticateByPin(defaultPin));
                    return p.Id;
                }
                
                if(sum != 0) // Если не нашли - и нам указали не ноль - ставим
                {
                    PluginContext.Log.Info($"add type {type.Name}");
                    // r is resolved against the submit result with Get(r) below, which is why the
                    // new payment's id is read only after SubmitChanges.
                    var r= editor.AddPaymentItem(sum, null, type, order);

                    // The sum is set a second time through ChangePaymentItemSum, the call that
                    // takes the min and max bounds.
                    editor.ChangePaymentItemSum(sum, min, max, r, order);
                    return operations.SubmitChanges(editor, operations.AuthenticateByPin(defaultPin)).Get(r).Id;
                }                                                                                                                

            }
            catch(Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            return null;
        }
        /// <summary>
        /// Deletes every applied discount whose type name is not in the whitelist. It does nothing
        /// for an order already at Bill status. An exception ends the loop and is only logged, so
        /// discounts after the failing one stay applied.
        /// </summary>
        public static void ClearDiscount(IOperationService os, IOrder order)
        {
            _log.StartMethod();
            var allowedDiscountTypes = GetAllowedDiscountsWhitelist();
            try
            {
                // SetDiscount cancels the bill and re-reads the order before calling here, so this
                // guard mainly affects the call from SetPaymentTypes.
                if (order.Status == OrderStatus.Bill)
                    return;
                foreach (var ad in order.AppliedDiscounts)
                {
                    var discountTypeName = ad.Discount.DiscountType.Name;
                    if (allowedDiscountTypes.Contains(discountTypeName))
                    {
                        _log.DebugInfo($"Without cancelling this discount", discountTypeName);
                        continue;
                    }
                    // Each deletion authenticates separately with the configured PIN.
                    os.DeleteDiscount(ad.Discount, order, os.AuthenticateByPin(defaultPin));
                }
            }
            catch (Exception ex)
            {
                _log.DebugError(ex.ToString());
            }
            _log.FinishMethod();
        }

        /// <summary>
        /// The whitelist is one pipe-separated setting; for example "A|B" yields the names A and B,
        /// matched exactly and case-sensitively by Contains. Any failure, such as a null setting,
        /// yields an empty array, and then every discount is cleared.
        /// </summary>
        static string[] GetAllowedDiscountsWhitelist()
        {
            try
            {
                return Properties.Settings.Default.AllowedDiscountsWhitelist.Split('|');
            }
            catch (Exception ex)
            {
                _log.DebugError(ex);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Applies the stored loyalty record to the order and returns silently when the order has
        /// none. The steps run in this order: clear discounts, check for a prepaid-only order,
        /// remove prepaid items, apply the tier discount, then rewards, then vouchers. Storage is
        /// saved after each group. Any exception stops the remaining steps and is only logged.
        /// </summary>
        public static void SetPaymentTypes(IOrder order, IOperationService os, IViewManager vm)
        {
            try
            {
                // Only orders that went through FindClient have a record, so other orders are left
                // untouched.
                var data = PiggyPlugin.Storage.GetData(order.Id);
                if (data == null)
                {
                    return;
                }
                ClearDiscount(os, order);
                PluginContext.Log.Info($"Data: {Newtonsoft.Json.JsonConvert.SerializeObject(data)}");

                
                // An order whose only item is the prepaid article is a top-up. Only the prepaid
                // flag is set, and no discount, reward or voucher is applied. Example: that
                // article alone gives prepaid true; the same article plus another dish falls
                // through, and the prepaid item is deleted below.
                if(order.Items.Where(x=>x is IOrderProductItem).Cast<IOrderProductItem>().Where(a=>a.Product.Number== Properties.Settings.Default.prepaid_article).Any() && order.Items.Count == 1)
                {
                    PluginContext.Log.Info($"Order count is 1 and its prepaid article");
                    data.prepaid = true; // We dont need to add IOrderProductItem with prepaid article. We add card
                    return;
                }
                PluginContext.Log.Info($"Its not prepaid");
                data.prepaid = false; // Removing card if it was.Adding IOrderProductItem with prepaid article

                // In a mixed order every prepaid-article item is removed before discounts and
                // rewards are applied.
                foreach (var v  in order.Items.Where(x => x is IOrderProductItem).Cast<IOrderProductItem>().Where(a => a.Product.Number == Properties.Settings.Default.prepaid_article))
                {
                    PluginContext.Log.Info($"Delete {v.Product.Name}");
                    // The order is fetched again by id for each deletion, so every call works on
                    // the state left by the previous one.
                    os.DeleteOrderItem(PluginContext.Operations.GetOrderById(order.Id), v, PluginContext.Operations.AuthenticateByPin(defaultPin));
                }

                // Discount
                string tier = data.contact.current_values.tier;
                // Each discounts setting line has the form tier|DiscountTypeName. Only the first
                // line whose first field equals the tier is used. Example: tier Gold and line
                // "Gold|GoldType" apply the discount type named GoldType. If no type has that
                // name, the search stops without applying anything.
                if (!IsNullOrEmpty(tier))
                {

                    PluginContext.Log.Info($"Find discount for tier {tier}");
                    // When no line matches, no tier discount is added, and the earlier
                    // ClearDiscount call still stands.
                    foreach (var line in Properties.Settings.Default.discounts)
                    {
                        if (line.Split('|')[0] == tier)
                        {
                            PluginContext.Log.Info($"Line is {line}");
                            var Discount = PluginContext.Operations.GetDiscountTypes().FirstOrDefault(a => a.Name == line.Split('|')[1]);
                            if (Discount == null)
                            {
                                break;
                            }
                            PluginContext.Log.Info($"Discount type {Discount?.Name}");
                            // Uses the default clear, so non-whitelisted discounts are removed
                            // again before the tier discount is added.
                            SetDiscount(Discount, order, os);
                            break;
                        }
                    }
                }

                
                // Вознаграждения
                if (data.rewards?.Count > 0)
                {
                    foreach (var reward in data.rewards)
                    {
                        string reward_type = reward.type;
                        // A reward without a stored type gets one from the attribute keys that
                        // hold non-empty values. With more than one such key the cashier chooses.
                        // The choice is kept only in the local reward_type, so the prompt appears
                        // again on every call for that reward.
                        if (IsNullOrEmpty(reward_type))
                        {
                            var variants = new List<string>();
                            if (reward.attributes.ContainsKey(Properties.Settings.Default.rewards_sku_key))
                            {
                                if (!IsNullOrEmpty(reward.attributes[Properties.Settings.Default.rewards_sku_key]?.ToString()))
                                {
                                    variants.Add(Properties.Resources.RewardAsGift);
                                }
                            }
                            if (reward.attributes.ContainsKey(Properties.Settings.Default.rewards_amount_key))
                            {
                                if (!IsNullOrEmpty(reward.attributes[Properties.Settings.Default.rewards_amount_key]?.ToString()))
                                {
                                    variants.Add(Properties.Resources.RewardAsAmount);
                                }
                            }
                            if (reward.attributes.ContainsKey(Properties.Settings.Default.reward_percent_key))
                            {
                                if (!IsNullOrEmpty(reward.attributes[Properties.Settings.Default.reward_percent_key]?.ToString()))
                                {
                                    variants.Add(Properties.Resources.RewardAsDiscount);
                                }
                            }

                            

                            // In the else branch at most one key qualifies, so the checks below
                            // set that key's type. When no key qualifies, reward_type stays empty
                            // and none of the branches below apply.
                            if (variants.Count > 1)
                            {
                                reward_type = vm.ShowChooserPopup("Reward:", variants, a => a);
                            }
                                
                            else
                            {
                                if (reward.attributes.ContainsKey(Properties.Settings.Default.rewards_sku_key))
                                {
                                    if (!IsNullOrEmpty(reward.attributes[Properties.Settings.Default.rewards_sku_key]?.ToString()))
                                    {
                                        reward_type = Properties.Resources.RewardAsGift;
                                    }
                                }
                                if (reward.attributes.ContainsKey(Properties.Settings.Default.rewards_amount_key))
                                {
                                    if (!IsNullOrEmpty(reward.attributes[Properties.Settings.Default.rewards_amount_key]?.ToString()))
                                    {
                                        reward_type = Properties.Resources.RewardAsAmount;
                                    }
                                }
                                if (reward.attributes.ContainsKey(Properties.Settings.Default.reward_percent_key))
                                {
                                    if (!IsNullOrEmpty(reward.attributes[Properties.Settings.Default.reward_percent_key]?.ToString()))
                                    {
                                        reward_type = Properties.Resources.RewardAsDiscount;
                                    }
                                }
                            }

                            
                        }

                        // processed and orderItemId stop repeated calls from adding the gift
                        // again. The item is added only if it was never added or its order item no
                        // longer exists.
                        if (reward_type == Properties.Resources.RewardAsGift)
                        {
                            if (reward.processed)
                            {
                                // Чек удалили ?
                                if (!order.Items.Any(a => a.Id == reward.orderItemId))
                                {
                                    reward.processed = false;
                                }
                            }
                            // AddProductItem throws when the product is missing. The outer catch
                            // then ends all remaining processing.
                            if (!reward.processed)
                            {
                                reward.orderItemId = AddProductItem(os, order,  reward.attributes[Properties.Settings.Default.rewards_sku_key].ToString());
                                PluginContext.Operations.AddNotificationMessage($"Piggy: Reward applyed: {reward.description}", Properties.Resources.Piggy);
                                if (reward.orderItemId != null)
                                {
                                    reward.processed = true;
                                }
                            }
                        }
                        if (reward_type == Properties.Resources.RewardAsAmount)
                        {
                            // The payment is capped at the order total. Example: amount 15 on an
                            // order of 10 gives a payment of 10. decimal.Parse throws on a
                            // non-numeric value, which ends the method through the outer catch.
                            var sum = Math.Min(order.ResultSum, decimal.Parse(reward.attributes[Properties.Settings.Default.rewards_amount_key].ToString()));
                            reward.payment_type = SetType(PiggyPlugin.PaymentType, order.Id, sum, 0, sum,os);
                        }
                        if (reward_type == Properties.Resources.RewardAsDiscount)
                        {
                            // The percentage applies to the current ResultSum. Example: 10 on an
                            // order of 50 gives a flexible discount of 5. clear is false so the
                            // tier discount applied above is kept.
                            var sum = order.ResultSum * decimal.Parse(reward.attributes[Properties.Settings.Default.reward_percent_key].ToString()) / 100;
                            PluginContext.Log.Info(Properties.Resources.RewardAsDiscount);
                            SetDiscount(PiggyPlugin.Discount, order, os,sum, false);
                        }

                    }
                    // Persists the updated processed, orderItemId and payment_type values for this
                    // order.
                    PiggyPlugin.Storage.Save(order.Id);
                }
                // Vouchers
                if (data.vouchers?.Count > 0)
                {
                    foreach (var voucher in data.vouchers)
                    {
                        var voucher_type = voucher.type;
                        if (IsNullOrEmpty(voucher_type))
                        {
                            // Voucher attributes are plain strings, so no ToString is needed. With
                            // both sku and amount filled in, the cashier chooses. As with rewards,
                            // the choice is kept only in the local voucher_type.
                            if (voucher.attributes.ContainsKey(Properties.Settings.Default.voucher_sku_key) && !IsNullOrEmpty(voucher.attributes[Properties.Settings.Default.voucher_sku_key]) && voucher.attributes.ContainsKey(Properties.Settings.Default.voucher_amount_key) && !IsNullOrEmpty(voucher.attributes[Properties.Settings.Default.voucher_amount_key]))
                            {
                                voucher_type = vm.ShowChooserPopup("Choose how to use voucher", new List<string> { Properties.Resources.VoucherAsGift, Properties.Resources.VoucherAsAmount }, a => a);
                            }
                            else
                            {
                                if (voucher.attributes.ContainsKey(Properties.Settings.Default.voucher_sku_key) && !IsNullOrEmpty(voucher.attributes[Properties.Settings.Default.voucher_sku_key]))
                                {
                                    voucher_type = Properties.Resources.VoucherAsGift;
                                }
                                if (voucher.attributes.ContainsKey(Properties.Settings.Default.voucher_amount_key) && !IsNullOrEmpty(voucher.attributes[Properties.Settings.Default.voucher_amount_key]))
                                {
                                    voucher_type = Properties.Resources.VoucherAsAmount;
                                }
                            }
                        }




                        // Uses the same re-add rule as gift rewards: a processed voucher is added
                        // again only if its order item has been removed.
                        if (voucher_type == Properties.Resources.VoucherAsGift)
                        {
                            if (voucher.processed)
                            {
                                // Чек удалили ?
                                if (!order.Items.Any(a => a.Id == voucher.orderItemId))
                                {
                                    voucher.processed = false;
                                }
                            }
                            if (!voucher.processed)
                            {

                                voucher.orderItemId = AddProductItem(os,order, voucher.attributes[Properties.Settings.Default.voucher_sku_key]);
                                if (voucher.orderItemId != null)
                                {
                                    voucher.processed = true;
                                }
                            }
                        }
                        if (voucher_type == Properties.Resources.VoucherAsAmount)
                        {
                            // Capped at the order total in the same way as amount rewards, and
                            // written through SetType with bounds 0 and sum.
                            var sum = Math.Min(order.ResultSum, decimal.Parse(voucher.attributes[Properties.Settings.Default.voucher_amount_key]));
                            voucher.payment_type = SetType(PiggyPlugin.PaymentType, order.Id, sum, 0, sum,os);
                        }




                    }


                    PiggyPlugin.Storage.Save(order.Id);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Adds one unit of the product whose Number equals article. It goes to the order's first
        /// guest with automatic course, priced at price (0 by default; the top-up passes the
        /// entered amount). Throws KeyNotFoundException when no product matches, and returns the
        /// new item's id.
        /// </summary>
        private static Guid? AddProductItem(IOperationService os,IOrder order, string article, decimal price = 0)
        {
            var p = PluginContext.Operations.GetAllProducts().FirstOrDefault(a => a.Number == article);
            if (p == null)
            {
                throw new KeyNotFoundException("Cannot fund product by article " + article);
            }
            PluginContext.Log.Info($"$Find prodct {p.Name}");
            var oi = os.AddOrderProductItem(1, p, order,order.Guests.FirstOrDefault(),null,os.AuthenticateByPin(defaultPin),OrderItemCourse.Auto,price);
            return oi.Id;
        }

        /// <summary>
        /// Applies Discount as a flexible sum when sum is given, and otherwise as the type's own
        /// discount. Only the first applied discount is compared; if it already has this type, the
        /// method returns, so repeated calls do not stack. A billed order is cancelled back to
        /// editing first. clear removes non-whitelisted discounts beforehand; the reward percentage
        /// path passes false. Failures while adding are only logged.
        /// </summary>
        public static void SetDiscount(IDiscountType Discount, IOrder order, IOperationService os,decimal? sum = null,bool clear = true)
        {
            

            PluginContext.Log.Info($"Settings discount: {Discount?.Name}");

            var appliedDiscount = order.AppliedDiscounts.FirstOrDefault();
            if(appliedDiscount != null && appliedDiscount.Discount.DiscountType.Id == Discount.Id)
            { 
                PluginContext.Log.Info($"Скидка уже присутствует");
                return;
            }

            if (order.Status == OrderStatus.Bill)
            {
                PluginContext.Log.Info($"Cancel bill");
                os.CancelBill(order, PluginContext.Operations.AuthenticateByPin(defaultPin));
                // Fetched again so later steps see the order after CancelBill. With the stale
                // Bill-status instance, ClearDiscount would return without clearing anything.
                order = PluginContext.Operations.GetOrderById(order.Id);
            }
                

            if (clear)
            {
                ClearDiscount(os, order);
            }


            PluginContext.Log.Info("DiscountType: " + Discount?.Name);




            try
            {
                if (Discount != null)
                {
                    if (sum != null)
                    {
                        os.AddFlexibleSumDiscount((decimal)sum, Discount, order, os.AuthenticateByPin(defaultPin));
                    }
                    else
                    {
                        os.AddDiscount(Discount, order, os.AuthenticateByPin(defaultPin));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Creates the contact, attaches card as an identifier when one is given, then fetches the
        /// contact again by uuid for the caller. The first failing step returns null with error
        /// set. A contact created before a failing identifier call stays created.
        /// </summary>
        private static Contact Register(string email,string card,out string error)
        {
            PluginContext.Log.Info($"Reigster email: {email}, card: {card}");
            Contact contact = Piggy.CreateContact(email, out error);
            PluginContext.Log.Info($"Contact created, error: {error}");
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            if (!IsNullOrEmpty(card))
            {
                Piggy.CreateContactIdentifier(contact.uuid, card, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    return null;
                }
            }
            return Piggy.FindContactByUUID(contact.uuid, out error);
        }

        /// <summary>
        /// Only resets withdraw and bonus on the record and saves storage; the order itself is not
        /// changed.
        /// </summary>
        internal static void Earn(IOrder order,IViewManager vm,IOperationService os,PiggyData data)
        {
            data.withdraw = false;
            data.bonus = 0;
            PiggyPlugin.Storage.Save();
        }

        /// <summary>
        /// Turns the order into a prepaid top-up. After an amount is entered, every existing item
        /// is deleted and a single prepaid_article item priced at that amount is added. Cancelling
        /// sets prepaid back to false and leaves the order unchanged. SetPaymentTypes later
        /// recognises the single prepaid item and skips discounts.
        /// </summary>
        internal static void TopUpPrepaidCard(IOrder order, IViewManager vm, IOperationService os, PiggyData data)
        {
            data.prepaid = true;
            var amount = vm.ShowInputDialog("Input amount", InputDialogTypes.InputDecimal) as NumberInputDialogResult;
            if(amount == null)
            {
                data.prepaid = false;
                return;
            }
            foreach (var v in order.Items)
            {
                // Each deletion fetches the order again by id so it sees the items removed so far.
                os.DeleteOrderItem(PluginContext.Operations.GetOrderById(order.Id), v, PluginContext.Operations.AuthenticateByPin(defaultPin));
            }
            AddProductItem(os, PluginContext.Operations.GetOrderById(order.Id), Properties.Settings.Default.prepaid_article, (decimal)amount.Number);
            PiggyPlugin.Storage.Save();

        }

        /// <summary>
        /// Fetches the contact's rewards and lets the cashier pick one, and how to use it, once per
        /// order item; an order with three items allows up to three picks. Cancelling a pick ends
        /// the method. A gift adds its product at once, and a discount applies a flexible
        /// percentage. An amount reward is only recorded, and SetPaymentTypes sets its payment
        /// later. Storing reward.type means SetPaymentTypes does not prompt for it again.
        /// </summary>
        internal static void ListRewards(IOrder order, IViewManager vm, IOperationService os, PiggyData data)
        {
            var rewards = Piggy.GetRewards(data.contact.uuid, out string error);
            if (!string.IsNullOrEmpty(error))
            {
                vm.ShowErrorPopup(error);
                return;
            }
            if(rewards.Count == 0)
            {
                return;
            }

            // Maps each attribute key to the label shown to the cashier; only the label in Item1
            // is read.
            var reward_types = new Dictionary<string, (string, Newtonsoft.Json.Linq.JToken)>
            {
                { Properties.Settings.Default.rewards_sku_key, (Properties.Resources.RewardAsGift, string.Empty) },
                { Properties.Settings.Default.rewards_amount_key, (Properties.Resources.RewardAsAmount, string.Empty) },
                { Properties.Settings.Default.reward_percent_key, (Properties.Resources.RewardAsDiscount, string.Empty) }
            };

            foreach (var v in order.Items)
            {
                var reward = vm.ShowChooserPopup(Properties.Resources.ChooseReward, rewards, a => a.title, null);
                if(reward == null)
                {
                    return;
                }
                if (reward.attributes != null && reward.attributes.Count > 0)
                {
                    // Types are offered by key presence alone. SetPaymentTypes also requires a
                    // non-empty value.
                    var reward_types_list = reward_types.Where(x => reward.attributes.ContainsKey(x.Key)).Select(x => x.Value.Item1).ToList();


                    if (reward_types_list.Count > 1)
                    {
                        reward.type = vm.ShowChooserPopup("Reward:", reward_types_list, a => a);
                    }
                    else
                    {
                        // No matching key leaves type null, and the reward is still recorded
                        // below.
                        reward.type = reward_types_list.FirstOrDefault();
                    }

                    try
                    {
                        if (reward.type == Properties.Resources.RewardAsGift)
                        {
                            PluginContext.Log.Info($"{Properties.Resources.RewardAsGift}");
                            reward.orderItemId = AddProductItem(os, order, reward.attributes[Properties.Settings.Default.rewards_sku_key].ToString());
                            reward.processed = reward.orderItemId != null;
                            // Both answers record the reward. Yes adds and saves here and moves to
                            // the next pick; otherwise it is added at the common step after the
                            // branches and saved below.
                            if (reward.processed && vm.ShowYesNoPopup(Properties.Resources.RewardRedeemedSuccesfully,Properties.Resources.ChooseAnotherReward))
                            {
                                data.rewards.Add(reward);
                                PiggyPlugin.Storage.Save();
                                continue;
                            }

                        }
                        else if (reward.type == Properties.Resources.RewardAsAmount)
                        {
                            PluginContext.Log.Info($"{Properties.Resources.RewardAsAmount}");
                            PluginContext.Operations.AddNotificationMessage($"{Properties.Resources.RewardApplyed} {reward.description}",Properties.Resources.Piggy);
                        }
                        else if (reward.type == Properties.Resources.RewardAsDiscount)
                        {
                            PluginContext.Log.Info($"{Properties.Resources.RewardAsDiscount}");

                            PluginContext.Operations.AddNotificationMessage($"{Properties.Resources.RewardApplyed} {reward.description}", Properties.Resources.Piggy);

                            // Example: percent 20 on a ResultSum of 40 gives a flexible discount
                            // of 8, added without clearing other discounts.
                            var sum = order.ResultSum * decimal.Parse(reward.attributes[Properties.Settings.Default.reward_percent_key].ToString()) / 100;
                            PluginContext.Log.Info($"{Properties.Resources.RewardAsDiscount}");
                            SetDiscount(PiggyPlugin.Discount, order, os, sum, false);
                        }
                        data.rewards.Add(reward);
                    }
                    catch (Exception ex)
                    {
                        // A failed pick is shown to the cashier and not recorded, and the loop
                        // moves on to the next pick.
                        vm.ShowErrorPopup(ex.Message);
                        PluginContext.Log.Error(ex.ToString());
                        continue;
                    }
                    PiggyPlugin.Storage.Save();

                }
            }
        }

        /// <summary>
        /// Reads a voucher code and rejects one already on this record, one Piggy cannot find, or
        /// one whose status is not ACTIVE. It then decides gift or amount use from the non-empty
        /// attributes. A gift voucher adds its product item and is marked processed. An amount
        /// voucher is only recorded, and SetPaymentTypes sets its payment later. Every rejection
        /// throws, so the catch shows it to the cashier.
        /// </summary>
        internal static void AddVoucher(IOrder order, IViewManager vm, IOperationService os, PiggyData data)
        {
            var voucherDetails = new Dictionary<string, string>
            {
                { Properties.Settings.Default.voucher_sku_key, Properties.Resources.VoucherAsGift },
                { Properties.Settings.Default.voucher_amount_key, Properties.Resources.VoucherAsAmount }
            };

            var voucherInput = vm.ShowExtendedKeyboardDialog(Properties.Resources.EnterOrScanVoucher, "", true);
            if (voucherInput == null)
                return;
            try
            {
                var voucher_string = (voucherInput as StringInputDialogResult)?.Result ?? (voucherInput as CardInputDialogResult)?.Track2;
                PluginContext.Log.Info($"{Properties.Resources.Voucher}: {voucher_string}");
                // Prevents the same code from being added twice to one order's record.
                if (data.vouchers != null && data.vouchers.Any(x => x.code == voucher_string))
                {
                    throw new KeyNotFoundException(Properties.Resources.VoucherExists);
                }
                var res = Piggy.FindVoucher(voucher_string, out string error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new KeyNotFoundException(error);
                }
                var voucher = res.data;
                if (voucher.status != "ACTIVE")
                {
                    throw new SecurityException($"Voucher state: {voucher.status}");
                }

                var availableVoucherAttributes = voucher.attributes.Where(x => voucherDetails.ContainsKey(x.Key) && !string.IsNullOrEmpty(x.Value)) .ToList();
                // Two usable attributes: the cashier chooses from both labels. One: that key's
                // label. None: empty, which is rejected below. Example: only the sku attribute is
                // filled in, giving VoucherAsGift.
                voucher.type =  availableVoucherAttributes.Count > 1
                    ? vm.ShowChooserPopup($"{Properties.Resources.Voucher}:", voucherDetails.Select(x => x.Value).ToList(), a => a)
                        : availableVoucherAttributes.Count == 1
                            ? voucherDetails[availableVoucherAttributes[0].Key]
                            : string.Empty;

                if (string.IsNullOrEmpty(voucher.type))
                {
                    throw new NullReferenceException("Cant find voucher attribute");
                }

                // Created on first use, because FindClient leaves vouchers unset.
                if (data.vouchers == null)
                    data.vouchers = new List<VoucherData>();
                if (voucher.type == Properties.Resources.VoucherAsGift)
                {
                    if (!voucher.attributes.ContainsKey(Properties.Settings.Default.voucher_sku_key))
                    {
                        vm.ShowErrorPopup($"Cant find key {Properties.Settings.Default.voucher_sku_key}");
                        return;
                    }

                    var p = PluginContext.Operations.GetAllProducts().FirstOrDefault(a => a.Number == voucher.attributes[Properties.Settings.Default.voucher_sku_key]);
                    if (p == null)
                    {
                        error = $"Cannot found product by article {voucher.attributes[Properties.Settings.Default.voucher_sku_key]}";
                        vm.ShowErrorPopup(error);
                    }
                    var order_item_id = AddProductItem(os, order, voucher.attributes[Properties.Settings.Default.voucher_sku_key]);


                    if (!string.IsNullOrEmpty(error))
                    {
                        vm.ShowErrorPopup(error);
                    }

                    data.vouchers.Add(voucher);
                    PluginContext.Log.Info(Properties.Resources.RewardAsGift + ": " + error);
                    if (!IsNullOrEmpty(error))
                    {
                        var orderItem = order.Items.FirstOrDefault(a=>a.Id == order_item_id);
                        os.DeleteOrderItem(order, orderItem, os.AuthenticateByPin(defaultPin));
                        vm.ShowErrorPopup(error);
                    }
                    else
                    {
                        PluginContext.Operations.AddNotificationMessage($"{Properties.Resources.Piggy}: {Properties.Resources.VoucherApplyed} {voucher.description}", Properties.Resources.Piggy);
                        PluginContext.Log.Info(Properties.Resources.AddReward);
                        // orderItemId and processed let SetPaymentTypes skip re-adding the gift
                        // unless its item is later removed from the order.
                        voucher.orderItemId = order_item_id;
                        if (voucher.orderItemId != null)
                        {
                            voucher.processed = true;
                            vm.ShowOkPopup(Properties.Resources.Success, Properties.Resources.RewardRedeemedSuccesfully);
                            return;
                        }
                    }
                }

                // Recording the voucher is enough here. SetPaymentTypes turns it into a payment
                // capped at the order total.
                if (voucher.type == Properties.Resources.VoucherAsAmount)
                {
                    PluginContext.Operations.AddNotificationMessage($"{Properties.Resources.Piggy}: {Properties.Resources.VoucherApplyed} {voucher.description}", Properties.Resources.Piggy);
                    data.vouchers.Add(voucher);
                }

            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.Message);
                vm.ShowErrorPopup(ex.Message);
            }

        }

        /// <summary>
        /// Removes the order's record and saves, so SetPaymentTypes returns early for this order
        /// from then on.
        /// </summary>
        internal static void CheckOut(IOrder order, IViewManager vm, IOperationService os, PiggyData data)
        {
            PiggyPlugin.Storage.RemoveData(order.Id);
            PiggyPlugin.Storage.Save();
        }
        /// <summary>
        /// Common signature that lets the menu handlers be stored in one array.
        /// </summary>
        internal delegate void CommandHandlerDelegate(IOrder order, IViewManager vm, IOperationService os, PiggyData data);

        /// <summary>
        /// commands and handlers are parallel arrays: the index returned by the chooser selects the
        /// handler at the same position, so both arrays must change together. An index outside the
        /// array, such as a cancel, does nothing. The order is fetched fresh by id before the
        /// handler runs.
        /// </summary>
        internal static void ShowClientWindow(Guid orderId, IViewManager vm, IOperationService os, PiggyData data)
        {
            var commands = new string[]
            {
                Properties.Resources.Earn,
                Properties.Resources.TopUpPrepaidCard,
                Properties.Resources.ListRewards,
                Properties.Resources.AddVoucher,
                Properties.Resources.CheckOut
            };

            
            var handlers = new CommandHandlerDelegate[]
            {
                Earn,
                TopUpPrepaidCard,
                ListRewards,
                AddVoucher,
                CheckOut
            };



            int commandId = vm.ShowChooserPopup(GetTitle(data), commands);
            if (commandId < 0 || commandId >= commands.Length)
                return;
            var order = PluginContext.Operations.GetOrderById(orderId);
            handlers[commandId](order, vm, os, data);
        }

        

        

        /// <summary>
        /// Reports each gift or discount reward to Piggy; amount rewards are not sent. When a call
        /// returns an error or throws, the reward's order item is deleted if still present, the
        /// message is shown, and the loop continues with the next reward. The record is neither
        /// changed nor saved here.
        /// </summary>
        internal static void RewardRedemption(IOrder order,PiggyData data)
        {
            var vm = PluginContext.Services.GetService<IViewManager>();
            foreach (var r in data.rewards)
            {
                try
                {
                    if (r.type == Properties.Resources.RewardAsGift || r.type == Properties.Resources.RewardAsDiscount)
                    {
                        Piggy.RewardRedemption(data.contact.uuid, r.uuid, out string error);
                        if (!IsNullOrEmpty(error))
                        {
                            throw new InvalidOperationException(error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    var orderItem = order.Items.FirstOrDefault(a => a.Id == r.orderItemId);
                    if (orderItem != null)
                        PluginContext.Operations.DeleteOrderItem(order, orderItem, PluginContext.Operations.AuthenticateByPin(defaultPin));
                    vm.ShowErrorPopup(ex.Message);
                }
            }

            
        }

        /// <summary>
        /// Builds the chooser title from the contact's display values, one field per line, with a
        /// blank line after the name.
        /// </summary>
        static string GetTitle(PiggyData data)
        {
            var cdv = data.contact.current_display_values;
            return cdv.firstname + " " + cdv.lastname +
                "\r\n\r\nStatus: " + cdv.status +
                "\r\nTier: " + cdv.tier +
                "\r\nBalance: " + cdv.loyalty_balance +
                "\r\nPrepaid balance: " + cdv.prepaid_balance +
                "\r\nAllergries: " + cdv.allergies +
                "\r\nEmail: " + cdv.email + "\r\n";
        }

    }
}
