/*
 * Turns an accepted order-note change into an aggregate overlay write and wraps it as a side
 * effect for the command journal's transaction. CreateWrite checks that the command and the kernel
 * result describe the same single version step of one order, then serializes a canonical JSON
 * snapshot of the resulting notes into the overlay store's write record. The two side-effect
 * factories differ in when the command is taken: one is given it up front, the other reads it from
 * the journal's write context at apply time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderNoteSnapshotOverlayV1
{
    /// <summary>
    /// Used both as the write's payload kind and as projectionKind inside the payload, so the two
    /// always match.
    /// </summary>
    internal const string CurrentPayloadKind = "pos-order-note-snapshot-v1";

    /// <summary>
    /// Defers CreateWrite until ApplyAsync, so the command validated is the one in the journal's
    /// write context for that transaction, and a mismatch throws during apply rather than here.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect
        CreateTransactionalSideEffect(
            HybridEdgeAggregateOverlayStoreV2 overlayStore,
            PosOrderNoteResult result)
    {
        ArgumentNullException.ThrowIfNull(overlayStore);
        ArgumentNullException.ThrowIfNull(result);
        return new ContextBoundSideEffect(overlayStore, result);
    }

    /// <summary>
    /// Validates and builds the write at once, so a mismatch throws before any transaction starts;
    /// only overlayStore is checked here because CreateWrite checks the other two arguments.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect
        CreateTransactionalSideEffect(
            HybridEdgeAggregateOverlayStoreV2 overlayStore,
            HybridEdgeTypedPosCommandV2 command,
            PosOrderNoteResult result)
    {
        ArgumentNullException.ThrowIfNull(overlayStore);
        return overlayStore.CreateTransactionalSideEffect(CreateWrite(command, result));
    }

    internal static HybridEdgeAggregateOverlayWriteV2 CreateWrite(
        HybridEdgeTypedPosCommandV2 command,
        PosOrderNoteResult result)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(result);
        // Every condition must hold or no overlay is written. The version step is exact: with an
        // expected version of 4 the result must go from 4 to 5, and long.MaxValue is excluded so
        // adding one cannot overflow. The aggregate id must be a non-empty GUID already in
        // lowercase hyphenated form, because parsing and reformatting with "D" must give back the
        // same text, so an uppercase id fails.
        if (result.Disposition != PosOrderNoteDisposition.Accepted
            || !string.Equals(command.AggregateType, "order", StringComparison.Ordinal)
            || !string.Equals(command.CommandType, "order.note-updated", StringComparison.Ordinal)
            || command.BranchId is not null
            || command.ExpectedAggregateVersion is not { } expectedVersion
            || expectedVersion is < 0 or long.MaxValue
            || result.PreviousOrderVersion != expectedVersion
            || result.ResultingOrderVersion != expectedVersion + 1L
            || !string.Equals(result.OrderStableSyncId, command.AggregateId, StringComparison.Ordinal)
            || !Guid.TryParseExact(command.AggregateId, "D", out var gid)
            || gid == Guid.Empty
            || !string.Equals(command.AggregateId, gid.ToString("D"), StringComparison.Ordinal)
            || !IsSha256(result.CommandSha256)
            || !IsSha256(result.PreStateSha256)
            || !IsSha256(result.ResultSha256))
        {
            throw new InvalidDataException("The exact order-note snapshot overlay is unavailable.");
        }
        // The command hash stored in the write and payload is recomputed from the command;
        // result.CommandSha256 is only checked for format above.
        var commandSha256 = command.ComputeCanonicalSha256();
        var canonical = CreateCanonicalPayload(command, result, commandSha256);
        try
        {
            return new HybridEdgeAggregateOverlayWriteV2(
                command.OperationId,
                command.BusinessId,
                command.NodeId,
                "order",
                command.AggregateId,
                command.CommandType,
                expectedVersion,
                result.ResultingOrderVersion,
                commandSha256,
                result.ResultSha256,
                CurrentPayloadKind,
                canonical);
        }
        finally
        {
            // Clears the canonical buffer on exit, whether the write was built or the constructor
            // threw.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static byte[] CreateCanonicalPayload(
        HybridEdgeTypedPosCommandV2 command,
        PosOrderNoteResult result,
        string commandSha256)
    {
        // The snapshot holds the notes with the order id and resulting version, beside envelope
        // fields naming the operation and the version step; only the canonicalized bytes are
        // returned, and the raw serializer output is cleared either way.
        var rawPayload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            aggregateId = command.AggregateId,
            aggregateType = "order",
            businessId = command.BusinessId,
            commandSha256,
            nodeId = command.NodeId,
            operationId = command.OperationId,
            previousAggregateVersion = result.PreviousOrderVersion,
            projectionKind = CurrentPayloadKind,
            resultSha256 = result.ResultSha256,
            resultingAggregateVersion = result.ResultingOrderVersion,
            snapshot = new
            {
                notes = result.Notes,
                orderStableSyncId = result.OrderStableSyncId,
                version = result.ResultingOrderVersion,
            },
        });
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(rawPayload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rawPayload);
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f; null and uppercase hex both fail.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private sealed class ContextBoundSideEffect(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        PosOrderNoteResult result)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public ValueTask ApplyAsync(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken) =>
            overlayStore.CreateTransactionalSideEffect(
                    HybridEdgePosOrderNoteSnapshotOverlayV1.CreateWrite(context.Command, result))
                .ApplyAsync(connection, transaction, context, cancellationToken);
    }
}
