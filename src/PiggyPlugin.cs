using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.PiggyPlugin
{
    /// <summary>
    /// The class the till creates. It registers the payment systems, the order-screen button, the
    /// order notifications and the Sync operation, and undoes them on Dispose.
    /// </summary>
    public sealed class PiggyPlugin : IFrontPlugin
    {
        internal static ListStorage<PiggyData> Storage;

        /// <summary>
        /// The till's payment type bound to the gift-card payment system.
        /// </summary>
        internal static IPaymentType PaymentType;

        /// <summary>
        /// The flexible-sum discount type that percent rewards use.
        /// </summary>
        internal static IDiscountType Discount;

        internal static string PluginName => Properties.Resources.Piggy;

        private readonly List<IDisposable> subscriptions = new List<IDisposable>();

        public PiggyPlugin()
        {
            var os = PluginContext.Operations;
            Storage = new ListStorage<PiggyData>("PiggyData.json");
            var giftCard = new PiggyPaymentProcessor();
            subscriptions.Add(os.RegisterPaymentSystem(giftCard));
            subscriptions.Add(os.RegisterPaymentSystem(new PiggyPrepaidPaymentProcessor()));
            PaymentType = os.GetPaymentTypes().FirstOrDefault(a => a.PaymentSystemKey == giftCard.PaymentSystemKey);
            Discount = os.GetDiscountTypes().FirstOrDefault(a => a.Name == Properties.Settings.Default.reward_discount);
            subscriptions.Add(os.AddButtonToOrderEditScreen(PluginName, OnButton));
            subscriptions.Add(PluginContext.Notifications.SubscribeOnBeforeOrderBill(Helper.SetPaymentTypes));
            subscriptions.Add(PluginContext.Notifications.SubscribeOnOrderChanged(OnOrderChanged));
            subscriptions.Add(os.RegisterExternalOperation<string, string>("Sync", Sync));
        }

        private static void OnButton(IOrder order, IOperationService os, IViewManager vm)
        {
            var data = Storage.GetData(order.Id) ?? Helper.FindClient(order.Id, vm);
            if (data != null)
            {
                Helper.ShowClientWindow(order.Id, vm, os, data);
            }
        }

        /// <summary>
        /// On close a prepaid order tops up the prepaid balance and any other earns credits; then
        /// the rewards and gift vouchers are redeemed. On return the earned credits are taken back.
        /// </summary>
        private static void OnOrderChanged(IOrder order)
        {
            var data = Storage.GetData(order.Id);
            if (data?.contact == null)
            {
                return;
            }
            try
            {
                string error = null;
                if (order.Status == OrderStatus.Closed)
                {
                    if (data.prepaid)
                    {
                        Piggy.PrepaidTransaction(data.contact.uuid, order.ResultSum, out error);
                    }
                    else
                    {
                        data.transaction = Piggy.LoyaltyTransaction(data.contact.uuid, order.ResultSum, null, out error);
                    }
                    ShowError(error);
                    Helper.RewardRedemption(order, data);
                    foreach (var voucher in data.vouchers.Where(a => a.type == Properties.Resources.VoucherAsGift))
                    {
                        Piggy.VoucherRedemption(data.contact.uuid, voucher.code, out error);
                        ShowError(error);
                    }
                    data.state = State.Closed;
                }
                else if (order.Status == OrderStatus.Returned && data.transaction?.data != null)
                {
                    data.return_transaction = Piggy.LoyaltyTransaction(data.contact.uuid, null, -data.transaction.data.credits, out error);
                    ShowError(error);
                    data.state = State.Returned;
                }
                else
                {
                    return;
                }
                Storage.Save(order.Id);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                ShowError(e.Message);
            }
        }

        private static void ShowError(string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                PluginContext.Operations.AddErrorMessage(error, PluginName);
            }
        }

        /// <summary>
        /// Stores an order record that another till sent, without sending it on.
        /// </summary>
        private static string Sync(string item)
        {
            Storage.AddData(JsonConvert.DeserializeObject<PiggyData>(item), false);
            return null;
        }

        public void Dispose()
        {
            subscriptions.ForEach(a => a.Dispose());
        }
    }
}
