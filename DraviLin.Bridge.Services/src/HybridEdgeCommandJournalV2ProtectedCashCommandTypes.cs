/*
 * Names four payment command type strings and checks whether a given command type is one of them.
 */
using System;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Cash-only payment families admitted by the hosted SignalR bridge.
/// </summary>
internal static class HybridEdgeCommandJournalV2ProtectedCashCommandTypes
{
    internal const string PaymentCashCreated = "payment.cash-created";
    internal const string PaymentCashReversed = "payment.cash-reversed";
    internal const string PaymentRefunded = "payment.refunded";
    internal const string PaymentReversed = "payment.reversed";

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Payment.Refunded" is rejected. A null
    /// commandType matches none of the four and returns false.
    /// </summary>
    internal static bool IsSupported(string commandType) =>
        string.Equals(commandType, PaymentCashCreated, StringComparison.Ordinal)
        || string.Equals(commandType, PaymentCashReversed, StringComparison.Ordinal)
        || string.Equals(commandType, PaymentRefunded, StringComparison.Ordinal)
        || string.Equals(commandType, PaymentReversed, StringComparison.Ordinal);
}
