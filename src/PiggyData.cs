/*
 * Per-order record kept in ListStorage and keyed through IStorageItem.orderId. It holds the found
 * contact, card or email, the chosen rewards and vouchers, bonus, the prepaid flag, and the sale
 * and return transaction replies.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.PiggyPlugin
{
    /// <summary>
    /// The last step the plugin took for an order.
    /// </summary>
    public enum State
    {
        None,
        Closed,
        Returned
    }

    public class PiggyData : IStorageItem
    {
        public Guid orderId { get; set; }

        public bool withdraw { get; set; }

        /// <summary>
        /// Initialised so a freshly constructed record starts with empty, non-null lists.
        /// </summary>
        public List<Reward> rewards { get; set; } = new List<Reward>();

        public List<VoucherData> vouchers { get; set; } = new List<VoucherData>();

        public string card { get; set; }

        public string email { get; set; }

        public decimal bonus { get; set; }

        public Contact contact { get; set; }
        public State state { get; set; }
        public bool prepaid { get; set; }
        public TransactionResponse transaction { get; set; }

        public TransactionResponse return_transaction { get; set; }

    }
}
