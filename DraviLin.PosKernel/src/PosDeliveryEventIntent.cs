/*
 * Describes one delivery event as an immutable positional record tied to an order, its items, a
 * user and an operation, with an occurrence time.
 */
using System;
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// The last four values default to null when callers omit them, so the old and new statuses and the
/// courier fields are optional.
/// </summary>
public sealed record PosDeliveryEventIntent(
    string Kind,
    string OrderStableSyncId,
    ImmutableArray<string> OrderItemStableSyncIds,
    string UserStableSyncId,
    string OperationStableSyncId,
    DateTimeOffset OccurredAtUtc,
    string? OldStatus = null,
    string? NewStatus = null,
    string? CourierStableSyncId = null,
    string? CourierUserStableSyncId = null);
