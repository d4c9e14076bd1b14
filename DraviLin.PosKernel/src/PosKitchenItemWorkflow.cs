/*
 * Immutable records that describe the outcome of one kitchen item workflow step: the order before
 * and after, item and order status changes, and the events to emit.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// Before and after values of an order's status, its optional delivery status and its
/// delivery-bypass flag.
/// </summary>
public sealed record PosKitchenOrderStatusTransition(
    string PreviousStatus,
    string ResultingStatus,
    string? PreviousDeliveryStatus,
    string? ResultingDeliveryStatus,
    bool PreviousDeliveryWorkflowBypassed,
    bool ResultingDeliveryWorkflowBypassed);

/// <summary>
/// One event to emit, tied to its order, items, user and operation by stable sync ids.
/// </summary>
public sealed record PosKitchenEventIntent(
    string Kind,
    string OrderStableSyncId,
    ImmutableArray<string> OrderItemStableSyncIds,
    string UserStableSyncId,
    string OperationStableSyncId,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// Rejections carry an optional code and message, and the result also holds digest strings and a
/// canonical UTF-8 retry body.
/// </summary>
public sealed record PosKitchenItemWorkflowResult(
    PosKitchenItemWorkflowDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    ImmutableArray<byte> CanonicalRetryBodyUtf8,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    ImmutableArray<PosKitchenItemPreparationTransition> ItemTransitions,
    PosKitchenOrderStatusTransition? OrderStatusTransition,
    ImmutableArray<PosKitchenEventIntent> EventIntents,
    PosKitchenOrderSnapshot ResultingOrder);
