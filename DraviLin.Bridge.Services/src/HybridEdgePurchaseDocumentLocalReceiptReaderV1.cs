/*
 * Reads the active local overlay chain for one purchase document from the aggregate overlay store
 * and turns it into validated receipts. It can run on its own or inside a caller's SQLite
 * connection and optional transaction. Decode checks each entry's metadata and parsed overlay
 * against the requested business and document. It also requires unique posting IDs, strictly
 * rising local sequences and contiguous revisions, and throws InvalidDataException at the first
 * violation. Each entry's payload bytes are zeroed once that entry is processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// ToString prints a fixed placeholder, so formatted output never shows the receipt or overlay
/// members.
/// </summary>
internal sealed record HybridEdgePurchaseDocumentLocalReceiptV1(
    string ReceiptId, long LocalSequence, string TransportState,
    HybridEdgePurchaseDocumentPostingOverlayV1 Overlay)
{
    public override string ToString() =>
        $"{nameof(HybridEdgePurchaseDocumentLocalReceiptV1)} {{ Receipt = [PROTECTED] }}";
}

internal sealed class HybridEdgePurchaseDocumentLocalReceiptReaderV1
{
    private readonly HybridEdgeAggregateOverlayStoreV2 store;
    public HybridEdgePurchaseDocumentLocalReceiptReaderV1(HybridEdgeAggregateOverlayStoreV2 store) =>
        this.store = store;
    internal async Task<IReadOnlyList<HybridEdgePurchaseDocumentLocalReceiptV1>> ReadActiveAsync(
        int businessId, string nodeId, Guid documentId, CancellationToken cancellationToken)
    {
        // An empty document ID throws ArgumentException before the store is queried.
        RequireDocumentId(documentId);
        return Decode(await store.ReadActiveChainAsync(
            businessId, nodeId, "purchase-document", documentId.ToString("D"), cancellationToken),
            businessId, documentId);
    }
    /// <summary>
    /// This overload reads through the caller's connection and transaction, so the chain can be
    /// read consistently with the caller's other work.
    /// </summary>
    internal async Task<IReadOnlyList<HybridEdgePurchaseDocumentLocalReceiptV1>> ReadActiveAsync(
        SqliteConnection connection, SqliteTransaction? transaction, int businessId,
        string nodeId, Guid documentId, CancellationToken cancellationToken)
    {
        RequireDocumentId(documentId);
        return Decode(await store.ReadActiveChainAsync(
            connection, transaction, businessId, nodeId, "purchase-document",
            documentId.ToString("D"), cancellationToken),
            businessId, documentId);
    }
    private static IReadOnlyList<HybridEdgePurchaseDocumentLocalReceiptV1> Decode(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries, int businessId, Guid documentId)
    {
        List<HybridEdgePurchaseDocumentLocalReceiptV1> output = new(entries.Count);
        // seen catches repeated posting IDs. expected holds the previous entry's resulting version
        // and stays null for the first entry, so the chain may start at any revision. lastSequence
        // starts at 0, so local sequences must be positive.
        HashSet<Guid> seen = []; long? expected = null; long lastSequence = 0;
        foreach (HybridEdgeAggregateOverlayEntryV2 entry in entries)
        {
            // Entry metadata must name this payload kind, command, aggregate type, business and
            // document before the payload is parsed.
            if (entry.PayloadKind != "purchase-document-posting-v1" ||
                entry.CommandType != "purchase-document.post" ||
                entry.AggregateType != "purchase-document" ||
                entry.BusinessId != businessId ||
                entry.AggregateId != documentId.ToString("D"))
                throw Invalid();
            byte[] payload = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                HybridEdgePurchaseDocumentPostingOverlayV1 overlay =
                    HybridEdgePurchaseDocumentPostingOverlayV1.Parse(payload);
                // Chain rule example: an entry with previous version 4 must result in 5, and the
                // next entry must have previous revision 5 and a larger local sequence. The
                // command hash and the canonical result hash must also match the stored entry.
                if (overlay.BusinessId != businessId || overlay.DocumentId != documentId ||
                    overlay.Calculation.PostingId.ToString("D") != entry.OperationId ||
                    overlay.CommandSha256 != entry.CommandSha256 ||
                    overlay.GetCanonicalResult().Sha256 != entry.ResultSha256 ||
                    overlay.PreviousRevision != entry.PreviousAggregateVersion ||
                    overlay.PreviousRevision + 1 != entry.ResultingAggregateVersion ||
                    !seen.Add(overlay.Calculation.PostingId) ||
                    entry.LocalSequence <= lastSequence || (expected is { } previous &&
                        previous != overlay.PreviousRevision))
                    throw Invalid();
                output.Add(new(entry.ReceiptId, entry.LocalSequence,
                    entry.TransportState, overlay));
                // These values are updated only after every check passes, so the next entry is
                // compared against the last valid one.
                expected = entry.ResultingAggregateVersion;
                lastSequence = entry.LocalSequence;
            }
            finally { CryptographicOperations.ZeroMemory(payload); }
        }
        // An empty store chain yields an empty list, not an error.
        return output;
    }
    private static void RequireDocumentId(Guid documentId)
    {
        if (documentId == Guid.Empty)
            throw new ArgumentException("A purchase document ID is required.",
                nameof(documentId));
    }
    /// <summary>
    /// A new exception with a fixed message is created for each failure.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The local purchase document receipt chain is invalid.");
}
