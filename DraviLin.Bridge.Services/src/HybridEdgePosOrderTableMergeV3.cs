/*
 * Holds the floor evidence that must back a table merge, a floor source that never supplies any,
 * and the request shape for running a merge. Matches ties one piece of evidence to one merge
 * command by comparing hashes, ids and versions field by field. The unavailable source returns
 * null evidence on every call, so no acquisition proof comes from it.
 */
using System.Security.Cryptography;
using DraviLin.PosKernel;
using DraviLin.Shared.Models;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>Immutable non-PII evidence returned by the exact, principal-bound floor source.</summary>
internal sealed record HybridEdgePosOrderTableMergeFloorEvidenceV3(
    PosOrderMergeSnapshot Snapshot,
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string? ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256,
    HybridEdgePrincipalLeaseRotation PrincipalLeaseRotation,
    bool UsesLocalCurrentState = false,
    bool QrAccessBound = false)
{
    /// <summary>
    /// Every condition must hold. The ETag must be exactly GenerationId in double quotes, and the
    /// floor hash and both orders' snapshot hashes must equal the command's expected floor hash.
    /// Each order and table id and version must also equal what the command expects, with strings
    /// compared ordinally.
    /// </summary>
    internal bool Matches(PosOrderMergeCommand command)
    {
        return command is not null
            && IsSha(PayloadSha256)
            && IsSha(GenerationId)
            && string.Equals(ETag, '"' + GenerationId + '"', StringComparison.Ordinal)
            && HasAcceptedSnapshotVersion(SnapshotVersion)
            && string.Equals(Snapshot.FloorSnapshotSha256, command.ExpectedFloorSha256, StringComparison.Ordinal)
            && string.Equals(Snapshot.SourceOrder.Order.SnapshotHash, command.ExpectedFloorSha256, StringComparison.Ordinal)
            && string.Equals(Snapshot.TargetOrder.Order.SnapshotHash, command.ExpectedFloorSha256, StringComparison.Ordinal)
            && string.Equals(Snapshot.SourceOrder.Order.OrderStableSyncId, command.SourceOrderStableSyncId, StringComparison.Ordinal)
            && Snapshot.SourceOrder.Order.Version == command.ExpectedSourceOrderVersion
            && string.Equals(Snapshot.TargetOrder.Order.OrderStableSyncId, command.TargetOrderStableSyncId, StringComparison.Ordinal)
            && Snapshot.TargetOrder.Order.Version == command.ExpectedTargetOrderVersion
            && string.Equals(Snapshot.SourceTable.TableStableSyncId, command.SourceTableStableSyncId, StringComparison.Ordinal)
            && Snapshot.SourceTable.OccupancyVersion == command.ExpectedSourceTableOccupancyVersion
            && string.Equals(Snapshot.TargetTable.TableStableSyncId, command.TargetTableStableSyncId, StringComparison.Ordinal)
            && Snapshot.TargetTable.OccupancyVersion == command.ExpectedTargetTableOccupancyVersion;
    }

    private static bool HasAcceptedSnapshotVersion(string? value)
    {
        if (value is null)
        {
            return false;
        }

        // Any value with the colon-form prefix is accepted, whatever follows it.
        if (value.StartsWith("pos-floor-v3:", StringComparison.Ordinal))
        {
            return true;
        }

        // Otherwise the dash form needs exactly 32 characters after the 13-character prefix, 45 in
        // total, and the loop below allows only lowercase hex among them.
        if (value.Length != "pos-floor-v3-".Length + 32 || !value.StartsWith("pos-floor-v3-", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var character in value.AsSpan("pos-floor-v3-".Length))
        {
            if (character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Applies the same 64-character lowercase hex check to the generation id and to the payload
    /// hash.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}

/// <summary>Plan-safe unavailable source. Local current state alone is never accepted as merge acquisition proof.</summary>
internal sealed class HybridEdgePosOrderTableMergeUnavailableFloorSourceV3 : IHybridEdgePosOrderTableMergeFloorSourceV3
{
    public Task<HybridEdgePosOrderTableMergeFloorEvidenceV3?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        PosOrderMergeCommand command,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(command);
        // Cancellation is checked before returning, so a cancelled token raises an exception
        // instead of yielding null.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<HybridEdgePosOrderTableMergeFloorEvidenceV3?>(null);
    }
}

/// <summary>
/// Bundles the acquisition request, the node, user, operation and idempotency identifiers, and the
/// creation time with the merge command to run.
/// </summary>
internal sealed record HybridEdgePosOrderTableMergeRuntimeRequestV2(
    HybridEdgeBundleAcquisitionRequest BundleRequest,
    string NodeId,
    string UserId,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosOrderMergeCommand Command);
