/*
 * Turns a verified inventory stock-mutation journal entry into a transactional overlay write. Both
 * public CreateAsync overloads feed CreateCoreAsync. That method skips other command types,
 * re-evaluates the command, and requires the evaluation's input and result hashes to match the
 * journal's kernel evidence. It then builds the overlay, its canonical JSON and a store write.
 * Duplicate or version-neutral results yield no side effect, and PhysicalCount actions wrap the
 * write in a LocalInventoryCountStockGuard.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosInventoryStockMutationVerifiedSideEffectFactoryV2
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
      IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private readonly HybridEdgePosInventoryStockMutationKernelEvidenceEvaluatorV2 _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;

    public HybridEdgePosInventoryStockMutationVerifiedSideEffectFactoryV2(
        HybridEdgePosInventoryStockMutationKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore) {
        _evaluator = evaluator;
        _overlayStore = overlayStore;
    }

    /// <summary>
    /// Path without a database context: connection and transaction are passed as null, so the
    /// evaluation comes from EvaluateExactAsync.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken) {
        return CreateCoreAsync(
            command, exactGenerations, offlineLeaseBinding, kernelEvidence, cancellationToken, null, null);
    }

    /// <summary>
    /// Transactional path: unpacks the context and forwards the caller's open connection and
    /// transaction.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken) {
        return CreateCoreAsync(
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            cancellationToken,
            connection,
            transaction);
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken,
        SqliteConnection? connection,
        SqliteTransaction? transaction) {
        // A null result means this factory adds no side effect for the command.
        if (command.CommandType != "inventory.stock-mutation") {
            return null;
        }
        HybridEdgePosInventoryStockMutationExactEvaluationV2 evaluation;
        // When both a connection and a transaction are present, the evaluation is taken from the
        // transaction's validated results; otherwise EvaluateExactAsync computes it.
        if (connection is not null && transaction is not null) {
            evaluation = await _evaluator.TakeValidatedSideEffectEvaluationAsync(
                connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken)
                .ConfigureAwait(false);
        } else {
            evaluation = await _evaluator.EvaluateExactAsync(
                command, exactGenerations, offlineLeaseBinding, cancellationToken, connection, transaction)
                .ConfigureAwait(false);
        }
        PosInventoryStockMutationResult result = evaluation.KernelResult;
        // Re-evaluation must reproduce the journal's kernel input hash and deterministic result
        // hash with an accepted disposition; any difference throws instead of writing an overlay
        // from mismatched evidence.
        if (!FixedSha(kernelEvidence.KernelCanonicalInputHash, evaluation.Evidence.KernelCanonicalInputHash)
            || !FixedSha(kernelEvidence.DeterministicResultHash, evaluation.Evidence.DeterministicResultHash)
            || result.Disposition != PosInventoryStockDisposition.Accepted) {
            throw new InvalidDataException("The inventory overlay evidence does not match the journal.");
        }
        // An accepted duplicate, or an accepted mutation that left the item version unchanged, has
        // nothing to project, so no write is created; Create rejects any other version gap later.
        if (result.IsDuplicate || result.ResultingItemVersion == result.PreviousItemVersion) {
            return null;
        }
        HybridEdgePosInventoryStockMutationOverlayV2 overlay =
            HybridEdgePosInventoryStockMutationOverlayV2.Create(command, evaluation);
        byte[] overlayJson = overlay.GetCanonicalJsonUtf8();
        try {
            // The write carries the command's routing fields plus the overlay's version pair and
            // hashes, so the store record and the body describe the same transition.
            IHybridEdgeCommandJournalV2TransactionalSideEffect write = _overlayStore.CreateTransactionalSideEffect(
                new HybridEdgeAggregateOverlayWriteV2(
                    command.OperationId,
                    command.BusinessId,
                    command.NodeId,
                    command.AggregateType,
                    command.AggregateId,
                    command.CommandType,
                    overlay.PreviousVersion,
                    overlay.ResultingVersion,
                    overlay.CommandSha256,
                    overlay.KernelResultSha256,
                    HybridEdgePosInventoryStockMutationOverlayV2.ProjectionKind,
                    overlayJson));
            byte[] payload = command.GetCanonicalPayloadJsonUtf8();
            try {
                // The payload is parsed again only to read Action; only PhysicalCount wraps the
                // write in the guard, which also receives the business, node and overlay.
                if (HybridEdgePosInventoryStockMutationPayloadV1.Parse(payload).Action != "PhysicalCount") {
                    return write;
                }
                return new LocalInventoryCountStockGuard(command.BusinessId, command.NodeId, overlay, write);
            } finally {
                CryptographicOperations.ZeroMemory(payload);
            }
        } finally {
            CryptographicOperations.ZeroMemory(overlayJson);
        }
    }

    /// <summary>
    /// Compares two hash strings in constant time after checking that both are non-null and 64
    /// characters long; any other input returns false instead of throwing.
    /// </summary>
    private static bool FixedSha(string? left, string? right) {
        if (left is null || left.Length != 64 || right is null || right.Length != 64) {
            return false;
        }
        // ASCII encoding gives one byte per character, so both arrays are 64 bytes long when
        // compared.
        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        } finally {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
}
