/*
 * Handles the prepaid payment type by tying each order to a contact record in PiggyPlugin.Storage
 * and moving money through Piggy.PrepaidTransaction. CollectData makes sure the order has a
 * record, prompting through Helper.FindClient when needed, and rejects a zero balance.
 * OnPaymentAdded caps the item's sum at the lesser of the order total and that balance. Pay sends
 * the sum as a negative amount, and ReturnPayment, which EmergencyCancelPayment reuses, sends it
 * as positive; both pass the reply to the context as rollback data. Both read the stored record
 * directly, so one must already exist.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;

namespace Resto.Front.Api.PiggyPlugin
{
    public class PiggyPrepaidPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey => "PiggyPrepaid";

        public string PaymentSystemName => "Piggy Prepaid";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always false, so the PaySilently path, which throws, is not offered from here.
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            try
            {
                var data = PiggyPlugin.Storage.GetData(orderId);
                if (data == null)
                {
                    // A null result means the cashier cancelled the search, which aborts the
                    // payment.
                    data = Helper.FindClient(orderId, viewManager);

                    if (data == null)
                        throw new PaymentActionFailedException("Cancelled");
                    // The record is read back from storage instead of using FindClient's return
                    // value. If it is still missing, the next line's null dereference lands in the
                    // generic catch and becomes a PaymentActionFailedException.
                    data = PiggyPlugin.Storage.GetData(orderId);

                }
                // Only exactly zero is rejected; a missing contact or prepaid_balance also ends in
                // the generic catch.
                if (data.contact.prepaid_balance.balance_in_cents == 0)
                {
                    throw new PaymentActionFailedException("Prepaid balance is 0");
                }

            }
            catch (PaymentActionFailedException ex)
            {
                // Expected failures log only their message and are rethrown unchanged, keeping
                // their stack.
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is logged in full and converted, so the host still sees a
                // payment failure carrying the original message.
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {

        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var d = PiggyPlugin.Storage.GetData(order.Id);
            if (d != null)
            {
                // 100m keeps decimal division: with ResultSum 30.00 and balance_in_cents 1250 the
                // sum becomes min(30.00, 12.50) = 12.50. Integer division would drop cents, since
                // 1250/100 is 12. With no stored record the item is left unchanged.
                var payment = Math.Min(order.ResultSum, d.contact.prepaid_balance.balance_in_cents / 100m);
                operationService.ChangePaymentItemSum(payment, 0, payment, paymentItem, order, operationService.AuthenticateByPin(Helper.defaultPin));
            }
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            string error = null;
            // Negating debits the balance, e.g. sum 12.50 sends -12.50; the error comes back
            // through the out string rather than as an exception.
            var response = Piggy.PrepaidTransaction(PiggyPlugin.Storage.GetData(order.Id).contact.uuid, -sum, out error);
            // Rollback data is set before the error check, so the reply is recorded even when the
            // call reports an error.
            context.SetRollbackData(response);
            if (!string.IsNullOrEmpty(error))
            {
                throw new PaymentActionFailedException(error);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            string error = null;
            // orderId.Value throws InvalidOperationException when no order id is given; the
            // positive sum credits the balance back.
            var response = Piggy.PrepaidTransaction(PiggyPlugin.Storage.GetData(orderId.Value).contact.uuid, sum, out error);
            context.SetRollbackData(response);
            if (!string.IsNullOrEmpty(error))
            {
                throw new PaymentActionFailedException(error);
            }
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }
    }
}
