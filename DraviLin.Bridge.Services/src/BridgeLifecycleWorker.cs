/*
 * Immutable records describe a bridge handover: the target install layout with its user SIDs, a
 * manifest holding identity, session revision, source location, per-file SHA-256 hashes and
 * optional leftovers for review, and a committed handover that pairs a folder with its manifest.
 * Review status is read from disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeServiceHandoverTarget(
    BridgeMachineInstallLayout Layout,
    IReadOnlyCollection<SecurityIdentifier> Users);

internal sealed record BridgeHandoverManifest(
    int FormatVersion,
    string HandoverId,
    int BusinessId,
    string DeviceId,
    string NodeId,
    long DeviceSessionRevision,
    string SourceDataDirectory,
    string SourceUserSid,
    string BridgeVersion,
    string ReceiptPrinter,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyDictionary<string, string> FileSha256,
    BridgeHandoverReviewLeft LeftForReview = null);

internal sealed record BridgeHandoverLeftRow(
    string OperationId,
    string AggregateType,
    string AggregateId);

internal sealed record BridgeHandoverReviewLeft(
    int QuarantinedCount,
    IReadOnlyList<BridgeHandoverLeftRow> Quarantined,
    int ReconciledCount,
    IReadOnlyList<BridgeHandoverLeftRow> Reconciled)
{
    /// <summary>
    /// Adds the stored counts rather than the list lengths; 3 quarantined and 2 reconciled give 5.
    /// </summary>
    internal int Count => QuarantinedCount + ReconciledCount;
}

internal sealed record BridgeCommittedHandover(
    string Folder,
    BridgeHandoverManifest Manifest)
{
    internal const string ReviewSeenFileName = "review-seen.json";

    /// <summary>
    /// Checks the disk on every read with no caching, so it turns true once review-seen.json
    /// appears in Folder.
    /// </summary>
    internal bool ReviewSeen => File.Exists(
        Path.Combine(Folder, ReviewSeenFileName));
}
