/*
 * Holds, as one immutable positional record, the outcome of a single stock change: disposition,
 * optional rejection details, hash strings, a UTF-8 retry body, item versions, stock amounts and
 * ledger intent arrays.
 */
using DraviLin.Determinism;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares members by value, but the ImmutableArray members compare by underlying
/// array reference, not contents.
/// </summary>
public sealed record PosInventoryStockMutationResult(
    PosInventoryStockDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string? ResultSha256,
    ImmutableArray<byte> CanonicalRetryBodyUtf8,
    bool IsDuplicate,
    string ItemStableSyncId,
    long PreviousItemVersion,
    long ResultingItemVersion,
    decimal StockBefore,
    decimal StockAfter,
    decimal AppliedDelta,
    PosInventoryItemSnapshot? ResultingItem,
    ImmutableArray<PosInventoryStockLedgerIntent> StockLedgerIntents,
    ImmutableArray<PosInventoryWasteLedgerIntent> WasteLedgerIntents);
