/*
 * Two records: a complimentary action requested on one order item against an expected order
 * version, and an intent recording that item's quantity, list total, user and time.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public sealed record PosOrderItemComplimentaryCommand(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string OrderItemStableSyncId,
    string Action,
    string Reason);

public sealed record PosOrderItemComplimentaryIntent(
    string Action,
    string OrderItemStableSyncId,
    decimal Quantity,
    decimal ListTotalPrice,
    string Reason,
    string UserId,
    DateTimeOffset OccurredAtUtc);
