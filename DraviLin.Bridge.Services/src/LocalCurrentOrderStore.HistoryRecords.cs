/*
 * Declares the nested types that the local current-order store works with. One is a transactional
 * side effect that hands an accepted write back to the store, running it on the caller's open
 * connection and transaction. The others are immutable records for operation bindings, set-aside
 * history entries, cursor scopes, realtime event bindings and history metadata.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using Microsoft.Data.Sqlite;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore,
    ILocalCurrentOrderHistoryRepairStore
{
    /// <summary>
    /// Captures the store and one accepted write through its primary constructor, so the write can
    /// be applied later inside whatever transaction the caller supplies.
    /// </summary>
    private sealed class LocalAcceptedSideEffectV1(
        LocalCurrentOrderStore store,
        LocalCurrentOrderAcceptedWrite write) :
        IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1
    {
        /// <summary>
        /// Passes the caller's connection, transaction, context and token through unchanged, adding
        /// only the captured write.
        /// </summary>
        public ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeLocalCurrentOrderWriteContextV1 context,
            CancellationToken cancellationToken) =>
            store.ApplyAcceptedLocalCurrentAsync(
                connection,
                transaction,
                context,
                write,
                cancellationToken);
    }

    private sealed record LocalCurrentOrderOperationBinding(
        string OperationId,
        DateTimeOffset CreatedAtUtc,
        bool IsExactDuplicate);

    internal sealed record HistorySetAsideRecordV1(
        string Order,
        long? Revision,
        string Reason,
        string BridgeVersion,
        DateTimeOffset FirstSeenUtc);

    /// <summary>
    /// Record value equality makes two scopes equal only when business, node and local device all
    /// match.
    /// </summary>
    private sealed record HistoryCursorScope(
        int BusinessId,
        string NodeId,
        string LocalDeviceId);

    /// <summary>
    /// Identifies a realtime invalidation event. The raw payload is not
    /// retained; only a SHA-256 hash of it is kept.
    /// </summary>
    private sealed record HistoryRealtimeEventBinding(
        LocalNodeRealtimeEvent Event,
        string PayloadSha256);

    private sealed partial record HistoryCursorMetadata;

    /// <summary>
    /// LogicalCanonicalRevision is nullable, unlike Revision, so metadata can be built without it.
    /// </summary>
    private sealed record HistoryMetadata(
        long Revision,
        bool IsInvalidated,
        string SourceKind,
        string SourceGenerationId,
        string SourceWatermark,
        string SourcePayloadSha256,
        long? LogicalCanonicalRevision);

    private sealed partial record ItemHoldRecord(ItemHoldEntry[] Items);

}
