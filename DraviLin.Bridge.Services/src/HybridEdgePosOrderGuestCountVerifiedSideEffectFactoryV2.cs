/*
 * Builds the transactional side effect for an "order.guest-count-set" command, but only after
 * re-deriving and checking its kernel evidence. Both CreateAsync overloads funnel into
 * CreateCoreAsync, and any other command type yields null. The evaluator reruns the exact
 * evaluation, inside the caller's SQLite transaction when one is given. Both evidence hashes must
 * then match in fixed time, and the result must carry an order, a result hash and a stable sync
 * id. The returned side effect composes the aggregate overlay write with a GuestCountSideEffect,
 * which writes the guest count to the local store within the journal's transaction and skips exact
 * duplicates.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderGuestCountVerifiedSideEffectFactoryV2 :
    IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
    IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private readonly HybridEdgePosOrderGuestCountKernelEvidenceEvaluatorV2 _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _aggregateStore;

    public HybridEdgePosOrderGuestCountVerifiedSideEffectFactoryV2(
        HybridEdgePosOrderGuestCountKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 aggregateStore)
    {
        _evaluator = evaluator;
        _aggregateStore = aggregateStore;
    }

    /// <summary>
    /// Non-transactional entry point: passes null connection and transaction, so CreateCoreAsync
    /// picks the evaluator overload that needs neither.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken) =>
        CreateCoreAsync(
            null,
            null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            kernelEvidence,
            cancellationToken);

    /// <summary>
    /// Entry point for callers that already hold an open SQLite transaction; the context's fields
    /// are unpacked so both overloads share one path.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken) =>
        CreateCoreAsync(
            connection,
            transaction,
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            cancellationToken);

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        // Exact, case-sensitive match; every other command type gets null and no side effect is
        // built.
        if (command.CommandType != "order.guest-count-set")
        {
            return null;
        }

        // Only the connection decides the branch; in the transactional branch the evaluation reads
        // inside the same transaction that the side effect later writes through.
        var exact = connection is null
            ? await _evaluator.EvaluateExactAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)
            : await _evaluator.EvaluateExactAsync(
                connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken)
                .ConfigureAwait(false);
        // A hash mismatch or a missing order, result hash or sync id throws instead of returning
        // null. A guest-count command with bad evidence therefore fails rather than silently
        // producing no side effect.
        if (!FixedHex(kernelEvidence.KernelCanonicalInputHash, exact.Evidence.KernelCanonicalInputHash) ||
            !FixedHex(kernelEvidence.DeterministicResultHash, exact.Evidence.DeterministicResultHash) ||
            exact.Result.ResultingOrder is not { } order ||
            exact.Result.ResultSha256 is not { } resultSha256 ||
            exact.Result.OrderStableSyncId is not { } stableSyncId)
        {
            throw new InvalidDataException("The verified guest count side effect evidence is invalid.");
        }

        // The overlay write is tied to the command, the order as evaluated here, and that result's
        // hash.
        var overlayContext = HybridEdgePosOrderSnapshotOverlayV1.CreateWrite(
            command,
            order,
            resultSha256);
        // The stored guest count is stamped with the resulting order's version from this same
        // evaluation, so the overlay and the guest-count row describe one order state.
        return HybridEdgePosOrderSnapshotOverlayV1.Compose(
            _aggregateStore.CreateTransactionalSideEffect(overlayContext),
            new GuestCountSideEffect(
                command.BusinessId,
                command.NodeId,
                stableSyncId,
                order.Version,
                exact.Result.ResultingGuestCount));
    }

    /// <summary>
    /// Returns false unless both strings are exactly 64 characters, the length of a hex SHA-256;
    /// null on either side fails the length test. The comparison is byte-wise and case-sensitive,
    /// so the same hash in upper and lower case does not match.
    /// </summary>
    private static bool FixedHex(string? left, string? right)
    {
        if (left?.Length != 64 || right?.Length != 64)
        {
            return false;
        }
        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            // FixedTimeEquals takes the same time for any two equal-length inputs, so timing does
            // not reveal how many leading characters matched.
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            // Both byte copies are wiped even when the comparison throws.
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Holds values captured at creation and writes them only when the journal applies the side
    /// effect inside its transaction.
    /// </summary>
    private sealed class GuestCountSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly int _businessId;
        private readonly string _nodeId;
        private readonly string _orderStableSyncId;
        private readonly long _resultingOrderVersion;
        /// <summary>
        /// Nullable and passed through unchanged from the evaluated result's ResultingGuestCount.
        /// </summary>
        private readonly int? _guestCount;

        public GuestCountSideEffect(
            int businessId,
            string nodeId,
            string orderStableSyncId,
            long resultingOrderVersion,
            int? guestCount)
        {
            _businessId = businessId;
            _nodeId = nodeId;
            _orderStableSyncId = orderStableSyncId;
            _resultingOrderVersion = resultingOrderVersion;
            _guestCount = guestCount;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(context);
            // When the journal reports an exact duplicate, nothing is written, so replaying the
            // same command does not rewrite the row or its timestamp.
            if (context.IsExactDuplicate)
            {
                return;
            }
            // The timestamp is taken at apply time, not when the side effect was created.
            await HybridEdgeOrderGuestCountLocalStoreV1.WriteAsync(
                    connection,
                    transaction,
                    _businessId,
                    _nodeId,
                    _orderStableSyncId,
                    _resultingOrderVersion,
                    _guestCount,
                    DateTimeOffset.UtcNow,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
