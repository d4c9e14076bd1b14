/*
 * Declares private nested data shapes for the overlay store reader: immutable records that pair
 * order state, merge entries, floor profiles and payment-return bindings with their sequence,
 * version and digest fields, plus one mutable progress holder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    private sealed partial record VerifiedCurrentProtectedFloorBase(
        HybridEdgeCurrentOrderStateV1 State,
        long LocalSequence,
        string OperationId,
        string NormalizedOrderSha256);

    private sealed record CurrentTableMergePrimaryEntry(
        HybridEdgeAggregateOverlayEntryV2 SourceEntry,
        HybridEdgePosOrderTableMergeOverlayPayloadV2 RequestedOverlay,
        bool RequestedIsSource);

    /// <summary>
    /// The only mutable holder here; its Skipped list starts empty and keeps each aggregate id
    /// paired with its exception in the order added, with duplicates allowed.
    /// </summary>
    private sealed class CurrentLocalOrderReadProgress
    {
        public string? AggregateId { get; set; }
        public List<(string AggregateId, Exception Exception)> Skipped { get; } = [];
    }

    private sealed record CurrentProtectedFloorProfile(
        string FloorBundleType,
        bool AllowsEarlierSignedFloor);

    /// <summary>
    /// As a record, two sources with identical command, command type, versions, sequence and
    /// operation id compare equal.
    /// </summary>
    private sealed record CurrentProtectedFloorSource(
        HybridEdgeTypedPosCommandV2 Command,
        string CommandType,
        long PreviousOrderVersion,
        long ResultingOrderVersion,
        long LocalSequence,
        string OperationId);

    private sealed record CurrentPaymentReturnSourceBinding(
        string PaymentSourceOperationId,
        string OriginalPaymentReceiptId,
        string OriginalPaymentResultSha256,
        string PaymentTypeStableSyncId,
        long ExpectedPaymentRevision);
}
