/*
 * Enums that classify local current-order data: fact state, which history facts are present, the
 * history verdict, read outcomes and refund kinds. Several members are aliases that share a value
 * with another member.
 */
namespace DraviLin.Bridge.Services
{
    internal enum LocalCurrentOrderFactState
    {
        Unknown = 0,
        Known = 1,
        // A read that could not load the whole ledger.
        Unavailable = 2,
        // History that lacks a fact leaves it unknown; history that carries it replaces it.
        Absent = Unknown,
        Replace = Known,
    }

    [Flags]
    internal enum LocalCurrentOrderHistoryFactSet
    {
        None = 0,
        OrderSnapshot = 1,
        PaymentHistory = 2,
        RefundHistory = 4,
        ItemReturns = 8,
        StockMovementReferences = 16,
        OpaqueStockMovements = 32,
        /// <summary>
        /// All is 1+2+4+8+16+32, the sum of the six fact flags, so it sets every bit defined here.
        /// </summary>
        All = 63,
    }

    internal enum LocalCurrentOrderHistoryVerdictV1
    {
        HoldsCloudCopy = 0,
        DeferredForLocalWork = 1,
    }

    internal enum LocalCurrentOrderPolicyReadKind
    {
        Available = 0,
        Missing = 1,
        Stale = 2,
    }

    internal enum LocalCurrentOrderReadKind
    {
        Available = 0,
        /// <summary>
        /// Found aliases Available at 0, so the two compare equal and ToString may print either
        /// name.
        /// </summary>
        Found = Available,
        Missing = 1,
        Stale = 2,
    }

    internal enum LocalCurrentOrderRefundKind
    {
        Unknown = 0,
        Payment = 1,
        Order = 2,
        Reversal = 3,
        Historical = 4,
        Item = 5,
        Stock = 6,
        Cancellation = 7,
        TenderOnlyCorrection = 8,
        /// <summary>
        /// Standard shares Order's value 2 and Ordinary shares Payment's value 1, so counting
        /// distinct values gives nine kinds, not eleven.
        /// </summary>
        Standard = Order,
        Ordinary = Payment,
    }
}
