/*
 * Records that carry a journal lookup key, a lookup outcome, and stored snapshots of an
 * operation's lifecycle or command status. A lookup is keyed by three strings: operation id,
 * idempotency key and envelope hash. The outcome pairs a result kind with a summary that the Found
 * factory requires and the other two factories leave null. The snapshots add a list of required
 * user permissions to a result or a status summary.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A permanent cloud-to-edge operational identity. These values intentionally
/// contain no terminal, credential, lease, queue, or source-transport identity.
/// </summary>
internal sealed record HybridEdgeCommandJournalV2OperationalIdentityLookup(
    string OperationId,
    string IdempotencyKey,
    string OperationalEnvelopeSha256)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print all three key values, with fixed
    /// placeholders.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandJournalV2OperationalIdentityLookup)} " +
        $"{{ Identity = [REDACTED], Fingerprint = [PROTECTED] }}";
}

/// <summary>
/// A bounded lifecycle summary. CloudReceiptId and ServerWatermark are
/// optional apply bindings.
/// </summary>
internal sealed record HybridEdgeCommandJournalV2OperationalIdentitySummary(
    int ContractVersion,
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string TransportState,
    string UpdatedAtUtc,
    string ResultSha256,
    string? CloudReceiptId = null,
    string? ServerWatermark = null);

/// <summary>
/// Only Found carries a summary; NotObserved and IdentityConflict carry none.
/// </summary>
internal sealed record HybridEdgeCommandJournalV2OperationalIdentityResult(
    HybridEdgeCommandJournalV2OperationalIdentityResultKind Kind,
    HybridEdgeCommandJournalV2OperationalIdentitySummary? Summary)
{
    /// <summary>
    /// A null summary throws here, so a Found result built through this factory always has one.
    /// </summary>
    internal static HybridEdgeCommandJournalV2OperationalIdentityResult Found(
        HybridEdgeCommandJournalV2OperationalIdentitySummary summary) =>
        new(
            HybridEdgeCommandJournalV2OperationalIdentityResultKind.Found,
            summary ?? throw new ArgumentNullException(nameof(summary)));

    internal static HybridEdgeCommandJournalV2OperationalIdentityResult NotObserved() =>
        new(HybridEdgeCommandJournalV2OperationalIdentityResultKind.NotObserved, null);

    internal static HybridEdgeCommandJournalV2OperationalIdentityResult IdentityConflict() =>
        new(HybridEdgeCommandJournalV2OperationalIdentityResultKind.IdentityConflict, null);
}

/// <summary>
/// Keeps the result kind and nullable summary alongside the required permissions.
/// </summary>
internal sealed record HybridEdgeCommandJournalV2OperationalIdentityStoredSnapshot(
    HybridEdgeCommandJournalV2OperationalIdentityResultKind Kind,
    HybridEdgeCommandJournalV2OperationalIdentitySummary? Summary,
    ImmutableArray<string> RequiredUserPermissions);

internal sealed record HybridEdgeCommandJournalV2CommandStatusStoredSnapshot(
    HybridEdgeCommandJournalV2CommandStatusSummary Summary,
    ImmutableArray<string> RequiredUserPermissions,
    HybridEdgeCommandStatusRealtimeBinding? RealtimeBinding = null)
{
    /// <summary>
    /// Prints only the transport state; the other summary fields, the permissions and the realtime
    /// binding are left out.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandJournalV2CommandStatusStoredSnapshot)} " +
        $"{{ Status = {Summary.TransportState}, Authority = [REDACTED] }}";
}
