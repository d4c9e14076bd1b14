/*
 * Carries the outcome of fetching the discount ledger. On success it holds the parsed ledger along
 * with its source, freshness, ETag, snapshot, generation and payload hash; on failure it holds one
 * of four reason codes and leaves every other field null.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using static System.Runtime.InteropServices.ImmutableCollectionsMarshal;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosDiscountLedgerArtifactResultV2(
    bool IsAvailable,
    string Reason,
    PosDiscountLedgerPayloadV1? Ledger,
    HybridEdgeBundleAcquisitionSource? Source,
    HybridEdgeBundleFreshness? Freshness,
    string? ETag,
    string? SnapshotVersion,
    string? GenerationId,
    string? PayloadSha256,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    internal const string AvailableReason = "edge_pos_discount_ledger_available";
    internal const string AcquisitionUnavailableReason =
        "edge_pos_discount_ledger_acquisition_unavailable";
    internal const string IntegrityInvalidReason =
        "edge_pos_discount_ledger_integrity_invalid";
    internal const string PrincipalInvalidReason =
        "edge_pos_discount_ledger_principal_invalid";
    internal const string PayloadInvalidReason =
        "edge_pos_discount_ledger_payload_invalid";

    /// <summary>
    /// Rejects AvailableReason and unknown strings with ArgumentOutOfRangeException, so a failure
    /// can never carry a ledger or any metadata.
    /// </summary>
    internal static HybridEdgePosDiscountLedgerArtifactResultV2 Unavailable(string reason)
    {
        if (reason is not (
            AcquisitionUnavailableReason
            or IntegrityInvalidReason
            or PrincipalInvalidReason
            or PayloadInvalidReason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        return new HybridEdgePosDiscountLedgerArtifactResultV2(
            false,
            reason,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Shows the flag, reason, source and freshness but masks the identifiers, hash, ledger and
    /// rotation, so the result can be logged without them.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosDiscountLedgerArtifactResultV2)} {{ "
           + $"IsAvailable = {IsAvailable}, Reason = {Reason}, "
           + $"Source = {Source}, Freshness = {Freshness}, "
           + "ETag = [PROTECTED], SnapshotVersion = [PROTECTED], GenerationId = [PROTECTED], "
           + "PayloadSha256 = [PROTECTED], Ledger = [PROTECTED], PrincipalLeaseRotation = [REDACTED] }";
}
