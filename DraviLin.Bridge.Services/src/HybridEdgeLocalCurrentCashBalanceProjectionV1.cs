/*
 * Declares an immutable positional record for one node's snapshot of a cash shift on a register:
 * its expected closing amount, currency, open flag, and optional identifiers of the last
 * operation.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Record equality is value-based across all sixteen members, so a changed UpdatedAtUtc string
/// alone makes two snapshots unequal.
/// </summary>
internal sealed record HybridEdgeLocalCurrentCashBalanceProjectionV1(
    int BusinessId,
    string NodeId,
    string CashShiftStableSyncId,
    string RegisterStableSyncId,
    long RegisterEpoch,
    long CashShiftVersion,
    decimal ExpectedClosingAmount,
    string CurrencyCode,
    bool IsOpen,
    string? LastOperationId,
    string? LastPaymentStableSyncId,
    string? LastOrderStableSyncId,
    string? LastReceiptId,
    long? LastLocalSequence,
    string? LastResultSha256,
    string UpdatedAtUtc);
