/*
 * Produces the local current-order side effect for order commands that carry no branch id, and
 * null for every other command. An "order.created" command is evaluated again by the order-create
 * kernel evaluator. Its hashes must match the journal's verified evidence before it becomes a
 * genesis write. Other order commands go to the store with the caller's connection and
 * transaction. Hashes are compared only as 64-character lowercase hex, in fixed time.
 */
namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentOrderVerifiedSideEffectFactoryV1
{
    private readonly ILocalCurrentOrderStore _store;
    private readonly HybridEdgePosOrderCreateKernelEvidenceEvaluatorV2 _orderCreateEvaluator;
    private readonly HybridEdgeCurrentTableAvailability? _currentTables;

    public HybridEdgeLocalCurrentOrderVerifiedSideEffectFactoryV1(
        ILocalCurrentOrderStore store,
        HybridEdgePosOrderCreateKernelEvidenceEvaluatorV2 orderCreateEvaluator,
        HybridEdgeCurrentTableAvailability? currentTables = null)
    {
        _currentTables = currentTables;
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _orderCreateEvaluator = orderCreateEvaluator
            ?? throw new ArgumentNullException(nameof(orderCreateEvaluator));
    }

    internal async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?>
        CreateAsync(
            Microsoft.Data.Sqlite.SqliteConnection? connection,
            Microsoft.Data.Sqlite.SqliteTransaction? transaction,
            HybridEdgeCommandJournalV2VerifiedSideEffectContext? context,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // Same pairing rule as the decorator, checked again because this factory can be called
        // directly.
        if ((connection is null) != (transaction is null)
            || (connection is not null && !ReferenceEquals(transaction!.Connection, connection)))
            throw new InvalidDataException(
                "The local current-order side-effect transaction is invalid.");
        var command = context.Command;
        // Matching is ordinal, so "Order" does not qualify. Any non-null branch id also yields
        // null.
        if (!string.Equals(command.AggregateType, "order", StringComparison.Ordinal)
            || command.BranchId != null)
            return null;
        // The genesis path does not use the supplied connection or transaction while it evaluates.
        if (string.Equals(command.CommandType, "order.created", StringComparison.Ordinal))
            return await CreateGenesisAsync(context, cancellationToken)
                .ConfigureAwait(false);
        // Every non-creation order command is delegated whole to the store.
        return await _store.CreateAsync(connection, transaction, context,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Order creation is re-evaluated from the verified command and generations; the result must
    /// carry the same kernel evidence the journal verified before it becomes the order's first
    /// local revision.
    /// </summary>
    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateGenesisAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        var command = context.Command;
        var evaluation = await _orderCreateEvaluator.EvaluateExactAsync(
            command, context.ExactGenerations, context.OfflineLeaseBinding, cancellationToken)
            .ConfigureAwait(false);
        // Runs before the write is built, so a mismatch throws and no genesis side effect is
        // produced.
        RequireSameEvidence(context.KernelEvidence, evaluation.KernelEvidence);
        // The key combines business, node and aggregate ids, and the write records the verified
        // deterministic result hash.
        var write = LocalCurrentOrderStore.CreateGenesisWrite(
            new LocalCurrentOrderKey(command.BusinessId, command.NodeId, command.AggregateId),
            evaluation.KernelResult,
            evaluation.KernelEvidence.DeterministicResultHash);
        return _store.CreateApplyAcceptedTransactionalSideEffect(write);
    }

    private static void RequireSameEvidence(
        DraviLin.Edge.Contracts.Transport.HybridEdgeCommandKernelEvidenceV2 expected,
        DraviLin.Edge.Contracts.Transport.HybridEdgeCommandKernelEvidenceV2 actual)
    {
        // Both the canonical input hash and the result hash must match; a mismatch in either
        // throws.
        if (!FixedSha(expected.KernelCanonicalInputHash, actual.KernelCanonicalInputHash) ||
            !FixedSha(expected.DeterministicResultHash, actual.DeterministicResultHash))
            throw new InvalidDataException(
                "The local current-order result does not match verified kernel evidence.");
    }

    private static bool FixedSha(string left, string right)
    {
        // A malformed hash counts as a mismatch even when both sides are identical. For example,
        // two equal uppercase hex strings fail here.
        if (!IsSha(left) || !IsSha(right)) return false;
        // After the shape check, both arrays are 64 ASCII bytes, which FixedTimeEquals compares
        // without stopping early.
        byte[] l = System.Text.Encoding.ASCII.GetBytes(left), r =
            System.Text.Encoding.ASCII.GetBytes(right);
        try
        {
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(l, r);
        }
        finally
        {
            // The temporary byte copies are zeroed whether the comparison returns or throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(l);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(r);
        }
    }

    /// <summary>
    /// Null, any length other than 64, and uppercase or non-hex characters all fail.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 }
        && value.All(character => character is
            >= '0' and <= '9' or >= 'a' and <= 'f');
}
