/*
 * Keeps a per-connection pool of reusable read commands and two transactional side effects that
 * write accepted order and payment refunds into the current order row. A ReadCommandBatch
 * registers itself in ReadBatches under its connection when built and removes itself when
 * disposed. Rent hands out leases that either return a pooled command or own a one-off command.
 * Each side effect checks its journal binding, returns early on an already applied duplicate, and
 * checks the certified overlay before it reads the current state at the previous version and
 * applies the refund write.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class LocalCurrentOrderStore : ILocalCurrentOrderStore,
    ILocalCurrentOrderHistoryCursorStore, ILocalCurrentOrderHistoryRepairStore
{
    private sealed class ReadCommandEntry(SqliteCommand command)
    {
        internal SqliteCommand Command { get; } = command;
        internal bool InUse { get; set; }
    }

    /// <summary>
    /// When entry is null the lease owns a one-off command and disposes it. Otherwise Dispose only
    /// frees the pooled entry so the same command can be rented again.
    /// </summary>
    private readonly struct ReadCommandLease(SqliteCommand command, ReadCommandEntry? entry) : IDisposable
    {
        internal SqliteCommand Command { get; } = command;

        public void Dispose()
        {
            if (entry is null)
            {
                Command.Dispose();
                return;
            }
            entry.InUse = false;
        }
    }

    private sealed class ReadCommandBatch : IDisposable
    {
        private readonly SqliteConnection _connection;
        /// <summary>
        /// Keyed by flavor and parameter count. At most 32 keys are cached; later keys get uncached
        /// commands.
        /// </summary>
        private readonly Dictionary<(string Flavor, int Parameters), ReadCommandEntry> _commands = [];
        internal ReadCommandBatch(SqliteConnection connection)
        {
            _connection = connection;
            ReadBatches.Add(connection, this);
        }
        /// <summary>
        /// For example, the first Rent of ("x", 2) creates and caches an entry. A second Rent of
        /// the same key before the first lease is disposed gets a fresh uncached command instead,
        /// so two callers never share one command.
        /// </summary>
        internal ReadCommandLease Rent((string Flavor, int Parameters) key)
        {
            if (!_commands.TryGetValue(key, out var entry))
            {
                if (_commands.Count >= 32) return new ReadCommandLease(_connection.CreateCommand(), null);
                entry = new ReadCommandEntry(_connection.CreateCommand());
                _commands.Add(key, entry);
            }
            if (entry.InUse) return new ReadCommandLease(_connection.CreateCommand(), null);
            entry.InUse = true;
            // Clearing parameters stops a reused command from carrying bindings left over from its
            // previous lease.
            entry.Command.Parameters.Clear();
            return new ReadCommandLease(entry.Command, entry);
        }
        /// <summary>
        /// This disposes every pooled command, including any that an undisposed lease still holds.
        /// </summary>
        public void Dispose()
        {
            ReadBatches.Remove(_connection);
            foreach (var command in _commands.Values) command.Command.Dispose();
            _commands.Clear();
        }
    }

    private sealed class OrderRefundMaterializeSideEffect(LocalCurrentOrderStore store,
        LocalCurrentOrderKey key, long previous) : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(SqliteConnection connection, SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context, CancellationToken cancellationToken)
        {
            // checked throws OverflowException when previous is long.MaxValue, so the expected
            // revision cannot wrap.
            RequireContextBinding(context, key, previous, checked(previous + 1));
            var header = await ReadHeaderAsync(connection, transaction, key, cancellationToken).ConfigureAwait(false);
            // This detects a replay that was already materialized. With previous 4, a valid header
            // at revision 5 whose last operation is this one means the write is done, so nothing
            // is written again.
            if (context.IsExactDuplicate && header is not null && !header.IsInvalidated &&
                header.Revision == previous + 1 && header.LastOperationId == context.Command.OperationId) return;
            var overlays = await store._aggregateOverlays.ReadActiveChainAsync(connection, transaction, key.BusinessId,
                key.NodeId, "order", key.OrderStableSyncId, cancellationToken, false, false, null).ConfigureAwait(false);
            // Single throws unless exactly one overlay in the active chain carries this operation
            // id.
            var certified = overlays.Single(value => value.OperationId == context.Command.OperationId);
            var overlay = HybridEdgePosOrderRefundOverlayV2.Parse(certified.GetCanonicalPayloadJsonUtf8());
            // The overlay must match the refund command type, the canonical command hash, the
            // certified result hash and the previous version. If any of these differs, the row is
            // rejected rather than written.
            if (certified.CommandType != "order.refunded" ||
                overlay.CommandSha256 != context.Command.ComputeCanonicalSha256() ||
                overlay.KernelResultSha256 != certified.ResultSha256 || overlay.PreviousVersion != previous)
                throw InvalidCurrentRow("The current refund does not bind to its accepted journal operation.");
            // The state is read at previous and not at the header's revision, so the refund is
            // built on the version it was accepted against.
            var current = await store.ReadCoreAsync(connection, transaction, key, previous, cancellationToken, true)
                .ConfigureAwait(false);
            var aliases = await ReadCanonicalPaymentAliasesAsync(connection, transaction, current, cancellationToken)
                .ConfigureAwait(false);
            var write = CreateOrderRefundWrite(current, overlay, context.Command.IdempotencyKey, aliases);
            await store.ApplyAcceptedAsync(connection, transaction, context, write, cancellationToken).ConfigureAwait(false);
        }
    }

    private sealed class PaymentRefundMaterializeSideEffect(LocalCurrentOrderStore store,
        LocalCurrentOrderKey key, long previous) : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(SqliteConnection connection, SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context, CancellationToken cancellationToken)
        {
            RequireContextBinding(context, key, previous, checked(previous + 1));
            var header = await ReadHeaderAsync(connection, transaction, key, cancellationToken).ConfigureAwait(false);
            if (context.IsExactDuplicate && header is not null && !header.IsInvalidated &&
                header.Revision == previous + 1 && header.LastOperationId == context.Command.OperationId) return;
            // Unlike the order refund path, this passes the command's operation id as the final
            // argument to ReadActiveChainAsync.
            var overlays = await store._aggregateOverlays.ReadActiveChainAsync(connection, transaction, key.BusinessId,
                key.NodeId, "order", key.OrderStableSyncId, cancellationToken,
                false, false, context.Command.OperationId).ConfigureAwait(false);
            var certified = overlays.Single(value => value.OperationId == context.Command.OperationId);
            var overlay = HybridEdgePosPaymentRefundOverlayV1.Parse(certified.GetCanonicalPayloadJsonUtf8());
            // These are the same four binding checks as for order refunds, against the payment
            // refund command type and overlay.
            if (certified.CommandType != "payment.refunded" ||
                overlay.CommandSha256 != context.Command.ComputeCanonicalSha256() ||
                overlay.KernelResultSha256 != certified.ResultSha256 || overlay.PreviousVersion != previous)
                throw InvalidCurrentRow("The payment refund does not bind to its accepted journal operation.");
            var current = await store.ReadCoreAsync(connection, transaction, key, previous, cancellationToken, true)
                .ConfigureAwait(false);
            var aliases = await ReadCanonicalPaymentAliasesAsync(connection, transaction, current, cancellationToken)
                .ConfigureAwait(false);
            // The payment refund write is built from the previous state, the verified overlay, the
            // command's idempotency key and the canonical payment aliases.
            var write = CreatePaymentRefundWrite(current, overlay, context.Command.IdempotencyKey, aliases);
            await store.ApplyAcceptedAsync(connection, transaction, context, write, cancellationToken).ConfigureAwait(false);
        }
    }

    internal sealed record VerifiedRefundMirror(string HistoricalId, string LocalOperationId,
        string LocalResultSha256, decimal Amount, string CurrencyCode);
    private sealed record ItemHoldEntry(
        string OrderItemStableSyncId,
        DateTimeOffset? FiredAtUtc);
    private sealed partial record TaxRateRecord(TaxRateEntry[] Items);
    private sealed record PaymentPagePosition(long Ticks, string Key);
    /// <summary>
    /// A transition records its operation, receipt, local sequence and result hash, along with the
    /// version it moved from and the version it produced.
    /// </summary>
    private sealed record PaymentSourceTransition(string OperationId, string ReceiptId, long LocalSequence,
        long PreviousVersion, long ResultingVersion, string ResultSha256);
}
