/*
 * Turns an accepted table operational-state kernel result into an aggregate overlay write that
 * runs inside the command journal's SQLite transaction, and defines the canonical JSON payload
 * stored with that write. The side effect holds the store and result until the journal calls
 * ApplyAsync. CreateWrite then checks the journaled command against the result, builds and
 * canonicalizes the payload, and passes a single write to the store's composite side effect. Parse
 * reverses serialization with strict checks on canonical form, property names and values. The
 * floor evidence record checks a fetched floor snapshot against a command's expected hash, table
 * and version.
 */
using System.Buffers.Binary;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosTableOperationalStateOverlayV2
{
    internal const string PayloadKind = "pos-table-operational-state-v1";

    /// <summary>
    /// The write is not built here, because the command it needs comes from the journal's write
    /// context at apply time.
    /// </summary>
    internal static IHybridEdgeCommandJournalV2TransactionalSideEffect CreateTransactionalSideEffect(
        HybridEdgeAggregateOverlayStoreV2 store,
        PosTableOperationalStateResult result) =>
        new ContextBoundSideEffect(store, result);

    private static HybridEdgeAggregateOverlayWriteV2 CreateWrite(HybridEdgeTypedPosCommandV2 command, PosTableOperationalStateResult result)
    {
        // Only an accepted result with statuses and hashes set may produce a write. The command
        // must be a branchless table command whose aggregate id and expected version equal the
        // result's table id and previous version. Anything else throws rather than writing.
        if (result.Disposition != PosTableOperationalStateDisposition.Accepted ||
            result.TableStableSyncId == null || result.PreviousStatus == null || result.ResultingStatus == null ||
            result.CommandSha256 == null || result.ResultSha256 == null ||
            command.CommandType != "table.operational-state-changed" ||
            command.AggregateType != "table" ||
            command.BranchId != null ||
            command.AggregateId != result.TableStableSyncId ||
            command.ExpectedAggregateVersion != result.PreviousTableVersion)
            throw new InvalidOperationException("An accepted table-state result is required.");

        // The command hash is recomputed from the command itself. result.CommandSha256 is only
        // null-checked above and is not stored.
        var commandSha256 = command.ComputeCanonicalSha256();
        var payload = new HybridEdgePosTableOperationalStateOverlayPayloadV2(
            command.OperationId,
            command.CreatedAtUtc,
            result.TableStableSyncId,
            result.PreviousTableVersion,
            result.ResultingTableVersion,
            result.PreviousStatus,
            result.ResultingStatus,
            result.ResultingIsClosed,
            result.ResultingIsOccupied,
            result.ResultingOccupyingOrderStableSyncId,
            commandSha256,
            result.ResultSha256);

        return new HybridEdgeAggregateOverlayWriteV2(
            command.OperationId,
            command.BusinessId,
            command.NodeId,
            "table",
            result.TableStableSyncId,
            "table.operational-state-changed",
            result.PreviousTableVersion,
            result.ResultingTableVersion,
            commandSha256,
            result.ResultSha256,
            PayloadKind,
            payload.ToCanonicalJsonUtf8());
    }

    /// <summary>
    /// CreateWrite runs on each ApplyAsync call using the context's command. The write is then
    /// applied with the same connection and transaction, so it commits or rolls back together with
    /// the journal entry.
    /// </summary>
    private sealed class ContextBoundSideEffect(
        HybridEdgeAggregateOverlayStoreV2 store,
        PosTableOperationalStateResult result) : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken) =>
            store.CreateCompositeTransactionalSideEffect(
                [CreateWrite(context.Command, result)]).ApplyAsync(connection, transaction, context, cancellationToken);
    }
}

internal sealed record HybridEdgePosTableOperationalStateOverlayPayloadV2(
    string OperationId,
    DateTimeOffset OccurredAtUtc,
    string TableStableSyncId,
    long PreviousTableVersion,
    long ResultingTableVersion,
    string PreviousStatus,
    string ResultingStatus,
    bool ResultingIsClosed,
    bool ResultingIsOccupied,
    string? ResultingOccupyingOrderStableSyncId,
    string CommandSha256,
    string KernelResultSha256)
{
    /// <summary>
    /// Validation runs first, so an invalid record never yields bytes. The camelCase intermediate
    /// buffer is zeroed whether canonicalization succeeds or throws.
    /// </summary>
    internal byte[] ToCanonicalJsonUtf8()
    {
        Validate();
        var json = JsonSerializer.SerializeToUtf8Bytes(this, Options);
        try { return DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(json); }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    internal static HybridEdgePosTableOperationalStateOverlayPayloadV2 Parse(ReadOnlySpan<byte> canonicalPayload)
    {
        // A mutable copy is made so it can be canonicalized, compared and zeroed in the finally
        // block.
        var payload = canonicalPayload.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(payload);
            // Input must already be in canonical form: it must match its own canonicalization byte
            // for byte, or it is rejected.
            if (!CryptographicOperations.FixedTimeEquals(payload, canonical)) throw Invalid();
            using var document = JsonDocument.Parse(payload);
            var propertyNames = document.RootElement.EnumerateObject().Select(property => property.Name).ToArray();
            // The object must carry exactly the twelve expected names, compared ordinally, with no
            // duplicates and no extras, so unknown or missing fields fail before deserialization.
            if (document.RootElement.ValueKind != JsonValueKind.Object || propertyNames.Length != PropertyNames.Length ||
                propertyNames.Distinct(StringComparer.Ordinal).Count() != propertyNames.Length ||
                propertyNames.Any(name => !PropertyNames.Contains(name, StringComparer.Ordinal)))
                throw Invalid();
            var parsed = JsonSerializer.Deserialize<HybridEdgePosTableOperationalStateOverlayPayloadV2>(payload, Options) ?? throw Invalid();
            parsed.Validate();
            return parsed;
        }
        catch (JsonException exception) { throw new InvalidDataException("The table-state overlay payload is invalid.", exception); }
        finally { CryptographicOperations.ZeroMemory(payload); CryptographicOperations.ZeroMemory(canonical); }
    }

    internal void Validate()
    {
        // Both ids must be non-empty hyphenated GUIDs. The version must advance by exactly one, so
        // previous 4 must give resulting 5. "Available" is allowed only as a previous status. The
        // closed flag must equal ResultingStatus == "Closed". The result is never occupied and has
        // no occupying order. The timestamp must be set and have a zero UTC offset.
        if (!Guid.TryParseExact(OperationId, "D", out var operationId) || operationId == Guid.Empty ||
            !Guid.TryParseExact(TableStableSyncId, "D", out var tableId) || tableId == Guid.Empty ||
            PreviousTableVersion <= 0 || ResultingTableVersion != PreviousTableVersion + 1 ||
            PreviousStatus is not ("Free" or "Available" or "Reserved" or "Closed") ||
            ResultingStatus is not ("Free" or "Reserved" or "Closed") ||
            ResultingIsClosed != (ResultingStatus == "Closed") || ResultingIsOccupied || ResultingOccupyingOrderStableSyncId != null ||
            OccurredAtUtc == default || OccurredAtUtc.Offset != TimeSpan.Zero ||
            !IsSha(CommandSha256) || !IsSha(KernelResultSha256))
            throw Invalid();
    }

    /// <summary>
    /// Only 64 lowercase hex characters pass, so an uppercase digest is rejected.
    /// </summary>
    private static bool IsSha(string? value) => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Kept in sorted order, these names must stay in step with the record's parameters under
    /// camelCase naming, or Parse rejects every payload.
    /// </summary>
    private static readonly string[] PropertyNames =
    [
        "commandSha256", "kernelResultSha256", "occurredAtUtc", "operationId", "previousStatus", "previousTableVersion",
        "resultingIsClosed", "resultingIsOccupied", "resultingOccupyingOrderStableSyncId", "resultingStatus",
        "resultingTableVersion", "tableStableSyncId"
    ];
    private static InvalidDataException Invalid() => new("The table-state overlay payload is invalid.");
}

internal sealed record HybridEdgePosTableOperationalStateFloorEvidenceV3(
    PosTableOperationalStateSnapshot Snapshot,
    HybridEdgeBundleAcquisitionSource Source,
    HybridEdgeBundleFreshness Freshness,
    string ETag,
    string GenerationId,
    string SnapshotVersion,
    string PayloadSha256,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    /// <summary>
    /// Both digests must be lowercase hex, and the ETag must be the GenerationId wrapped in double
    /// quotes, so GenerationId abc… needs ETag "abc…". The snapshot hash, table id and occupancy
    /// version must also equal the values the command expects.
    /// </summary>
    internal bool Matches(PosTableOperationalStateCommand command) =>
        IsSha(PayloadSha256) && IsSha(GenerationId) && string.Equals(ETag, "\"" + GenerationId + "\"", StringComparison.Ordinal) &&
        string.Equals(Snapshot.SnapshotHash, command.ExpectedFloorSha256, StringComparison.Ordinal) &&
        string.Equals(Snapshot.Table.TableStableSyncId, command.TableStableSyncId, StringComparison.Ordinal) &&
        Snapshot.Table.OccupancyVersion == command.ExpectedTableVersion;

    /// <summary>
    /// Same 64-character lowercase hex rule as the payload record.
    /// </summary>
    private static bool IsSha(string? value) => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
