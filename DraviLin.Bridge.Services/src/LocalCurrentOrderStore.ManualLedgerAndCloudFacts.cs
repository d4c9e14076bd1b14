/*
 * Decides, inside an open SQLite transaction, whether an order's current state is fully explained
 * by one manual-discount receipt projection followed by an unbroken chain of single-step item
 * mutations. The ledger check reads the latest projection and the item-mutation overlays through
 * two optional overlay readers, merges those steps with transitions supplied by the caller, and
 * replays them from the projection's version. While replaying, it carries the manual discount
 * amount across repricing steps, and any mismatch yields false rather than an exception. The two
 * cloud readers run the same query against local_node_metadata and differ only in the key and in
 * how the stored JSON becomes a value.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore, ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Returns true only when the replay lands exactly on the current revision, discount amount,
    /// last accepted operation id and result hash held in facts.
    /// </summary>
    private async Task<bool> BelongsToCompleteQuantityManualLedgerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        LocalCurrentOrderReadResult facts,
        IReadOnlyList<PaymentSourceTransition> localTransitions,
        CancellationToken cancellationToken)
    {
        // Without either overlay reader or a current order there is nothing to replay, so the
        // ledger is treated as not matching.
        if (_discountOverlays == null || _aggregateOverlays == null || facts.Current is not { } current)
        {
            return false;
        }

        // Several projection entries may exist at this revision; ordering by ResultingOrderVersion
        // and taking the last picks the newest as the chain's start, and a null read leaves latest
        // null.
        var latest = (await _discountOverlays.ReadExactReceiptPrintProjectionEntriesInTransactionAsync(
            connection,
            transaction,
            key.BusinessId,
            key.NodeId,
            key.OrderStableSyncId,
            current.Revision,
            cancellationToken).ConfigureAwait(false))?
            .OrderBy(static entry => entry.Payload.ResultingOrderVersion)
            .LastOrDefault();
        // The projection must belong to this order and carry a pure manual discount: no campaign
        // amount, a positive manual amount, and a total equal to that manual amount.
        if (latest == null
            || latest.BusinessId != key.BusinessId
            || latest.NodeId != key.NodeId
            || latest.Payload.OrderStableSyncId != key.OrderStableSyncId
            || latest.Payload.CampaignDiscountAmount != 0m
            || latest.Payload.ManualDiscountAmount <= 0m
            || latest.Payload.TotalDiscountAmount != latest.Payload.ManualDiscountAmount)
        {
            return false;
        }

        // Taking two apply entries is enough to tell exactly one from several without scanning the
        // whole ledger.
        var applyEntries = latest.Payload.Ledger.Where(static entry => entry.Action == "apply").Take(2).ToArray();
        if (applyEntries.Length != 1 || applyEntries[0].Amount != latest.Payload.ManualDiscountAmount)
        {
            return false;
        }

        // This is the reference each repricing step's previous ledger must equal; its Amount is
        // replaced as repricing steps are replayed.
        var currentManualDiscount = new PosOrderQuantityManualDiscount(
            applyEntries[0].DiscountSourceOperationId,
            applyEntries[0].Amount,
            applyEntries[0].DiscountType,
            applyEntries[0].PercentValue);
        if (!currentManualDiscount.IsValid)
        {
            return false;
        }

        // Keeps only entries whose recorded version equals the resulting version and that advance
        // by exactly one, so 4 to 5 stays while 4 to 6 is dropped; a null read becomes an empty
        // array.
        var entries = (await _aggregateOverlays.ReadExactCurrentItemMutationLocalOrderPrefixInTransactionAsync(
            connection,
            transaction,
            key.BusinessId,
            key.NodeId,
            key.OrderStableSyncId,
            current.Revision,
            null,
            cancellationToken).ConfigureAwait(false))?
            .Where(entry => entry.AggregateVersion == entry.ResultingAggregateVersion && 1L == entry.ResultingAggregateVersion - entry.PreviousAggregateVersion)
            .ToArray() ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
        // A single entry tied to another business, node or order rejects the whole ledger.
        if (entries.Any(entry => entry.BusinessId != key.BusinessId || entry.NodeId != key.NodeId || entry.OrderStableSyncId != key.OrderStableSyncId))
        {
            return false;
        }

        // Repricing entries are indexed by operation id so the replay can find a step's evidence
        // in one lookup.
        var repricingById = entries.Where(entry => HybridEdgePosOrderItemQuantityCampaignEvidenceV2.IsRepricingCommandType(entry.CommandType))
            .ToDictionary(entry => entry.OperationId, StringComparer.Ordinal);
        // Caller transitions at or before the projection's local sequence are left out, so only
        // steps that could follow the projection are replayed.
        var sourceTransitions = entries.Select(entry => new PaymentSourceTransition(
                entry.OperationId,
                entry.ReceiptId,
                entry.LocalSequence,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.ResultSha256))
            .Concat(localTransitions.Where(step => step.LocalSequence > latest.LocalSequence));
        // Steps are merged by operation id, and an operation reported by both sources must be an
        // equal transition.
        var openingTransitions = new Dictionary<string, PaymentSourceTransition>(StringComparer.Ordinal);
        foreach (var step in sourceTransitions)
        {
            // A step reusing the projection's own operation or receipt id cannot follow it in the
            // chain.
            if (step.OperationId == latest.Payload.OperationId || step.ReceiptId == latest.ReceiptId)
            {
                return false;
            }

            if (openingTransitions.TryGetValue(step.OperationId, out var existing) && existing != step)
            {
                return false;
            }

            openingTransitions.TryAdd(step.OperationId, step);
        }

        var transitions = openingTransitions.Values.OrderBy(static step => step.LocalSequence).ToArray();
        // After merging, a receipt id shared by two different operations rejects the ledger.
        if (transitions.Select(step => step.ReceiptId).Distinct(StringComparer.Ordinal).Count() != transitions.Length)
        {
            return false;
        }

        // Replay starts at the projection: for example, version 5 at sequence 10 accepts 5 to 6 at
        // sequence 11, then 6 to 7 at sequence 12, ending with expectedVersion 7.
        var expectedVersion = latest.Payload.ResultingOrderVersion;
        var expectedSequence = latest.LocalSequence;
        var expectedOperationId = latest.Payload.OperationId;
        var expectedResultSha256 = latest.Payload.ResultSha256;
        foreach (var step in transitions)
        {
            // Each step must extend the version by exactly one, have a strictly larger local
            // sequence and use a supported receipt id; any gap or reordering returns false.
            if (step.PreviousVersion != expectedVersion || step.ResultingVersion != expectedVersion + 1L
                || step.LocalSequence <= expectedSequence || !HybridEdgeOperationalReceiptIdV1.IsSupported(step.ReceiptId))
            {
                return false;
            }

            // A repricing step must show the manual discount unchanged in its previous ledger,
            // every campaign reversed, no new entries and a positive new manual amount, which
            // later steps and the final check then use.
            if (repricingById.TryGetValue(step.OperationId, out var newEvidenceOverlay))
            {
                var evidence = HybridEdgePosOrderItemQuantityCampaignEvidenceV2.ReadResult(newEvidenceOverlay);
                if (evidence == null
                    || evidence.PreviousLedger.ManualDiscount != currentManualDiscount
                    || evidence.PreviousLedger.ManualDiscountAmount != currentManualDiscount.Amount
                    || evidence.PreviousLedger.Campaigns.Any(campaign => !campaign.IsReversed)
                    || !evidence.Entries.IsEmpty
                    || evidence.ManualDiscountAmount is not > 0m)
                {
                    return false;
                }

                currentManualDiscount = currentManualDiscount with { Amount = evidence.ManualDiscountAmount!.Value };
            }

            // The last replayed step's values are what the final check compares; with no steps
            // they remain the projection's.
            expectedVersion = step.ResultingVersion;
            expectedSequence = step.LocalSequence;
            expectedOperationId = step.OperationId;
            expectedResultSha256 = step.ResultSha256;
        }

        return currentManualDiscount.Amount == current.DiscountAmount
            && expectedVersion == current.Revision
            && string.Equals(expectedOperationId, facts.LastAcceptedOperationId, StringComparison.Ordinal)
            && string.Equals(expectedResultSha256, facts.LastAcceptedResultSha256, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when the metadata row is absent or empty, when the JSON cannot be parsed, or
    /// when the parsed facts fail IsValid.
    /// </summary>
    private static async Task<LocalCurrentOrderCloudDeliveryFactsV1?> ReadCloudDeliveryFactsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        using var lease = RentReadCommand(connection, "ReadCloudDeliveryFactsAsync", 136);
        var command = lease.Command;
        // Microsoft.Data.Sqlite requires a command on a connection with a pending transaction to
        // be enlisted in it, which also lets this read see the transaction's uncommitted writes.
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", CloudDeliveryFactsKey(key));
        // ExecuteScalarAsync yields null when no row matches, and the as string cast also maps a
        // non-text value to null.
        var json = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        // Only the listed parse and conversion exceptions become null; any other exception reaches
        // the caller.
        try
        {
            var deliveryFacts = JsonSerializer.Deserialize<LocalCurrentOrderCloudDeliveryFactsV1>(json, HistoryCursorJsonOptions);
            return deliveryFacts?.IsValid() == true ? deliveryFacts : null;
        }
        catch (Exception exception) when (exception is JsonException
            or ArgumentException
            or InvalidOperationException
            or NotSupportedException
            or FormatException
            or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the delivery facts reader, this returns a non-nullable ledger and leaves a missing or
    /// malformed value to ParseCloudDiscountLedger, which also receives the order key.
    /// </summary>
    private static async Task<LocalCurrentOrderCloudDiscountLedgerV1> ReadCloudDiscountLedgerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LocalCurrentOrderKey key,
        CancellationToken cancellationToken)
    {
        using var lease = RentReadCommand(connection, "ReadCloudDiscountLedgerAsync", 123);
        var command = lease.Command;
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM local_node_metadata WHERE key = $key;";
        command.Parameters.AddWithValue("$key", CloudDiscountLedgerKey(key));
        var json = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        return ParseCloudDiscountLedger(json, key);
    }
}
