/*
 * Immutable records carry what is read for a trusted receipt prefix: command bindings keyed by
 * operation and aggregate, discount bindings linking a receipt's local sequence to an order
 * version change, and one result grouping overlays with those bindings.
 */
using System.Security.Cryptography;
using DraviLin.Bridge.Services;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// BranchId and ExpectedAggregateVersion are nullable, so either may be absent from a binding.
/// </summary>
internal sealed record HybridEdgeTrustedReceiptPrefixCommandBindingV1(
    string OperationId,
    int BusinessId,
    long? BranchId,
    string NodeId,
    string AggregateType,
    string AggregateId,
    string CommandType,
    long? ExpectedAggregateVersion,
    string TransportCommandSha256,
    DateTimeOffset CreatedAtUtc);

internal sealed record HybridEdgeTrustedReceiptPrefixDiscountBindingV1(
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string TransportState,
    HybridEdgePosOrderDiscountOverlayStateV2 OverlayState,
    int BusinessId,
    string NodeId,
    string OrderStableSyncId,
    string CommandType,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string TransportCommandSha256,
    string KernelResultSha256);

/// <summary>
/// The payment and discount maps cannot be altered once this record is built.
/// </summary>
internal sealed record HybridEdgeTrustedReceiptPrefixOverlayReadV1(
    HybridEdgeOfflineReadOverlaySetV1 Overlays,
    HybridEdgeTrustedReceiptPrefixCommandBindingV1 OrderCreatedCommand,
    System.Collections.Immutable.ImmutableDictionary<string, HybridEdgeTrustedReceiptPrefixCommandBindingV1> PaymentCommands,
    System.Collections.Immutable.ImmutableDictionary<string, HybridEdgeTrustedReceiptPrefixDiscountBindingV1> DiscountBindings);
