/*
 * Lets the terminal take payment from the loyalty service's gift cards, and also settles payment
 * items that a voucher or reward stored against the order stands for. CollectData reads a card,
 * checks its balance and stores the gift card response as the payment context's rollback data.
 * OnPaymentAdded caps the item at the card balance. Pay charges the card or redeems the voucher or
 * reward, replacing the rollback data with the transaction response. ReturnPayment, also reached
 * through EmergencyCancelPayment, corrects that transaction, and failures surface as
 * PaymentActionFailedException.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.PiggyPlugin
{
    public class PiggyPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey => "PiggyGiftCard";

        public string PaymentSystemName => "Piggy Gift Card";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Reports that silent payment is impossible, for any sum and any order.
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var result = viewManager.ShowExtendedKeyboardDialog("Read giftcard", "", true, int.MaxValue, false, false, true);

                // A null dialog result is treated as the cashier cancelling.
                if (result == null)
                {
                    throw new PaymentActionFailedException("Cancelled");
                }

                // Prefers Track2 from a card read and falls back to the typed string. Any other
                // result type leaves identifier null.
                var identifier = (result as CardInputDialogResult)?.Track2 ?? (result as StringInputDialogResult)?.Result;

                PluginContext.Log.Info("Giftcard read");

                var giftcard = Piggy.FindGiftcard(identifier, out var error);

                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error);
                }

                // Only an exact zero balance is rejected here; the amount actually used is capped
                // later in OnPaymentAdded.
                if (giftcard.data.amount_in_cents == 0)
                {
                    throw new PaymentActionFailedException("Not enough amount");
                }

                // OnPaymentAdded reads the balance from this stored response, and Pay reads the
                // card uuid from it.
                context.SetRollbackData(giftcard);
            }
            catch (PaymentActionFailedException e)
            {
                // Known failures are logged by message and rethrown unchanged. Anything else is
                // logged with its stack trace and wrapped, so callers only ever see
                // PaymentActionFailedException.
                PluginContext.Log.Error(e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Emergency cancellation reuses the normal return path, so it corrects the transaction
            // that Pay recorded.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Empty, so no request reaches the service.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var giftcardData = context.GetRollbackData<GiftcardResponse>();
            // Without rollback data the item sum is left unchanged.
            if (giftcardData != null)
            {
                // Takes the smaller of the order total and the card balance in currency units.
                // With 5000 cents on the card, an order of 32.40 gives 32.40, and an order of
                // 80.00 gives 50.00.
                var amount = Math.Min(order.ResultSum, giftcardData.data.amount_in_cents/100m);
                // The change is authorized with the pin from Helper.defaultPin rather than with
                // the cashier passed in.
                operationService.ChangePaymentItemSum(amount, 0, amount, paymentItem, order, operationService.AuthenticateByPin(Helper.defaultPin));
            }
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("Pay " + sum);

                // Storage links vouchers and rewards to payment items by comparing payment_type
                // with this item's Id. The first match wins, and a voucher is tried before a
                // reward.
                var voucher = PiggyPlugin.Storage.GetData(order.Id)?.vouchers?.FirstOrDefault(a => a.payment_type == paymentItem.Id);

                var reward = PiggyPlugin.Storage.GetData(order.Id)?.rewards?.FirstOrDefault(a => a.payment_type == paymentItem.Id);

                if (voucher != null)
                {
                    PluginContext.Log.Info("Voucher found " + voucher.code);
                    Piggy.VoucherRedemption(PiggyPlugin.Storage.GetData(order.Id).contact.uuid, voucher.code, out var error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        // A failed redemption removes the voucher from the order's stored list so
                        // it is not matched again, then fails the payment.
                        PiggyPlugin.Storage.GetData(order.Id)?.vouchers.Remove(voucher);
                        throw new PaymentActionFailedException(error);
                    }
                }
                else if (reward != null)
                {
                    PluginContext.Log.Info("Reward found " + reward.title);
                    Piggy.RewardRedemption(PiggyPlugin.Storage.GetData(order.Id).contact.uuid, reward.uuid, out var error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        // Same as for vouchers: the failed reward is dropped from storage before
                        // the payment fails.
                        PiggyPlugin.Storage.GetData(order.Id)?.rewards.Remove(reward);
                        throw new PaymentActionFailedException(error);
                    }
                }
                else
                {
                    // Charges the card by posting the negated sum against the card uuid that
                    // CollectData stored.
                    var res = Piggy.GiftcardTransaction(context.GetRollbackData<GiftcardResponse>().data.uuid, -sum, out var error);
                    // The transaction response replaces the gift card data before the error check,
                    // and ReturnPayment reads its data.uuid.
                    context.SetRollbackData(res);
                    if (!string.IsNullOrEmpty(error))
                    {
                        throw new PaymentActionFailedException(error);
                    }
                }
            }
            catch (PaymentActionFailedException e)
            {
                PluginContext.Log.Error(e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Reverses the charge made in Pay, using the transaction uuid stored there as rollback
            // data. An item that a voucher or reward paid has no charge to reverse.
            var transaction = context.GetRollbackData<GiftcardTransactionResponse>();
            if (transaction == null)
            {
                return;
            }
            // The sum is not sent; the correction names only the transaction.
            Piggy.CorrectGiftcardTransaction(transaction.data.uuid, out var error);
            if (!string.IsNullOrEmpty(error))
            {
                throw new PaymentActionFailedException(error);
            }
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotImplementedException();
        }
    }
}
