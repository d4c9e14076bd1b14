/*
 * Immutable record of one order version's payment JSON array, with refund payments optional and
 * null when omitted.
 */
namespace DraviLin.Bridge.Services;

using System.Text.Json.Nodes;

internal sealed record LocalCurrentExactPaymentHistory(
    int BusinessId,
    string NodeId,
    string OrderStableSyncId,
    long OrderVersion,
    JsonArray Payments,
    JsonArray? RefundPayments = null);
