/*
 * Turns a verified cash-shift lifecycle command into one transactional side effect for the command
 * journal. Every entry point funnels into CreateCoreAsync, which ignores other command types and
 * re-evaluates the command through the kernel evidence evaluator. It then requires the journal's
 * input and result hashes to match that fresh evaluation, and builds the overlay record. Effects
 * are chained with CompositeSideEffect: an open guard when the shift opens, the overlay write, a
 * register-open activation for contract-version-2 opens, and an initial cash balance when that
 * factory is present. The chain later runs on the connection and transaction handed to ApplyAsync,
 * in the order built here.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosCashShiftLifecycleVerifiedSideEffectFactoryV2 :
    IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
    IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private readonly HybridEdgePosCashShiftLifecycleKernelEvidenceEvaluatorV2 _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    /// <summary>
    /// Optional. Without this store, a contract-version-2 open command throws instead of producing
    /// an effect.
    /// </summary>
    private readonly HybridEdgeFullOfflineRegisterOpenActivationStoreV1?
        _registerOpenActivationStore;
    /// <summary>
    /// Optional. Without this factory, no initial cash balance effect is added.
    /// </summary>
    private readonly HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1?
        _localCurrentCashFactory;

    public HybridEdgePosCashShiftLifecycleVerifiedSideEffectFactoryV2(
        HybridEdgePosCashShiftLifecycleKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgeFullOfflineRegisterOpenActivationStoreV1? registerOpenActivationStore = null,
        HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1?
            localCurrentCashFactory = null)
    {
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _registerOpenActivationStore = registerOpenActivationStore;
        _localCurrentCashFactory = localCurrentCashFactory;
    }

    /// <summary>
    /// Passes no register-open authority, so a contract-version-2 open reaching this overload
    /// always throws. Evaluation runs with no supplied connection and with isExisting set to false.
    /// </summary>
    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
    {
        return await CreateCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            kernelEvidence,
            registerOpenAuthority: null,
            cancellationToken,
            connection: null,
            transaction: null,
            isExisting: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Carries the context's register-open authority and existing flag, but still evaluates without
    /// a supplied connection.
    /// </summary>
    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        return await CreateCoreAsync(
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            context.RegisterOpenAuthority,
            cancellationToken,
            connection: null,
            transaction: null,
            context.IsExisting).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands the caller's connection and transaction to the evaluator, the same pair the journal
    /// write uses.
    /// </summary>
    internal ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateExactAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken,
        SqliteConnection connection,
        SqliteTransaction transaction)
    {
        return CreateCoreAsync(
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            context.RegisterOpenAuthority,
            cancellationToken,
            connection,
            transaction,
            context.IsExisting);
    }

    /// <summary>
    /// Transactional-interface form; only the argument order differs from CreateExactAsync.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
        => CreateExactAsync(
            context,
            cancellationToken,
            connection,
            transaction);

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        HybridEdgeTypedPosCommandV2 command, HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1? registerOpenAuthority,
        CancellationToken cancellationToken,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        bool isExisting)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(kernelEvidence);
        cancellationToken.ThrowIfCancellationRequested();
        // Other command types yield null rather than an error.
        if (!string.Equals(
            command.CommandType,
            "cash-shift.lifecycle",
            StringComparison.Ordinal))
        {
            return null;
        }
        // The command is evaluated again instead of relying on the journal's evidence, and the
        // journal's hashes must then equal the fresh ones.
        var evaluation = await _evaluator.EvaluateExactAsync(
            command, exactGenerations, offlineLeaseBinding, cancellationToken,
            connection, transaction, isExisting).ConfigureAwait(false);
        // Both hashes must be 64 characters long and equal; a null or wrong-length value counts as
        // a mismatch.
        if (!FixedSha(kernelEvidence.KernelCanonicalInputHash,
                evaluation.Evidence.KernelCanonicalInputHash)
            || !FixedSha(kernelEvidence.DeterministicResultHash,
                evaluation.Evidence.DeterministicResultHash))
        {
            throw new InvalidDataException(
                "The cash-shift overlay evidence does not match the journal.");
        }
        var overlay = HybridEdgePosCashShiftLifecycleOverlayV2.Create(command, evaluation);
        // The canonical payload is zeroed in finally once every effect is built, including when a
        // later step throws.
        var payload = overlay.GetCanonicalJsonUtf8();
        try
        {
            var sideEffect = _overlayStore.CreateTransactionalSideEffect(new HybridEdgeAggregateOverlayWriteV2(
                command.OperationId, command.BusinessId, command.NodeId, command.AggregateType,
                command.AggregateId, command.CommandType, overlay.PreviousVersion,
                overlay.ResultingVersion, overlay.CommandSha256, overlay.KernelResultSha256,
                HybridEdgePosCashShiftLifecycleOverlayV2.ProjectionKind, payload));
            // Only opening intents get the open-guard effect, built from the evaluator's
            // VerifiedBusinessWideAbsentAtUtc value. It is chained ahead of the overlay write, so
            // it applies first.
            var openGuard = overlay.Intent.IsOpen
                ? _overlayStore.CreateCashShiftOpenGuardSideEffect(
                    command.BusinessId,
                    command.NodeId,
                    command.OperationId,
                    command.AggregateId,
                    evaluation.VerifiedBusinessWideAbsentAtUtc)
                : null;
            // Closing intents, and opens under any contract version other than 2, skip
            // register-open activation. They go straight to the initial-balance step, which adds
            // nothing for a close.
            if (command.CommandContractVersion != 2 || !overlay.Intent.IsOpen)
            {
                return await AddInitialCashBalanceSideEffectAsync(
                    command,
                    overlay,
                    openGuard is null
                        ? sideEffect
                        : new CompositeSideEffect(openGuard, sideEffect),
                    cancellationToken).ConfigureAwait(false);
            }
            // A version-2 open needs both the activation store and the authority; if either is
            // missing the call throws rather than skipping activation.
            if (_registerOpenActivationStore is null || registerOpenAuthority is null)
            {
                throw new InvalidDataException(
                    "The register-open authority is unavailable.");
            }
            // The observed time is the later of command creation and authority issue. A command
            // created 3 seconds before the authority was issued is observed at the issue time, so
            // observation never precedes the authority.
            var observedAt =
                command.CreatedAtUtc >= registerOpenAuthority.IssuedAtUtc
                    ? command.CreatedAtUtc
                    : registerOpenAuthority.IssuedAtUtc;
            var activation =
                _registerOpenActivationStore.CreateOpenSideEffect(
                    registerOpenAuthority,
                    evaluation.Evidence.DeterministicResultHash,
                    observedAt);
            // The final order is open guard, overlay write, activation, then the initial balance
            // if one is added. openGuard is non-null here because only opening intents reach this
            // branch.
            return await AddInitialCashBalanceSideEffectAsync(
                command,
                overlay,
                new CompositeSideEffect(
                    new CompositeSideEffect(openGuard!, sideEffect),
                    activation),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Appends an initial-balance effect for opening shifts when the local current-cash factory
    /// exists; otherwise it returns the given chain unchanged.
    /// </summary>
    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?>
        AddInitialCashBalanceSideEffectAsync(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgePosCashShiftLifecycleOverlayV2 overlay,
            IHybridEdgeCommandJournalV2TransactionalSideEffect? existing,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(overlay);
        ArgumentNullException.ThrowIfNull(existing);
        cancellationToken.ThrowIfCancellationRequested();
        if (_localCurrentCashFactory is null || !overlay.Intent.IsOpen) return existing;
        var payload = Array.Empty<byte>();
        try
        {
            payload = command.GetCanonicalPayloadJsonUtf8();
            // The register epoch is read from the command's own canonical payload, not from the
            // overlay.
            var typedPayload = HybridEdgePosCashShiftLifecyclePayloadV1.Parse(payload);
            // The epoch must be between 1 and long.MaxValue - 1. A value of 0, a negative value,
            // or long.MaxValue itself is refused.
            if (typedPayload.RegisterEpoch <= 0
                || typedPayload.RegisterEpoch == long.MaxValue)
                throw new InvalidDataException(
                    "The accepted cash-shift register epoch is invalid.");
            var initialBalance = _localCurrentCashFactory
                .CreateInitialBalanceSideEffect(
                    command.BusinessId,
                    command.NodeId,
                    overlay.Intent,
                    typedPayload.RegisterEpoch);
            // The balance effect is placed last, after every effect already in the chain.
            return new CompositeSideEffect(existing!, initialBalance);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Compares two 64-character hash strings in constant time through their ASCII bytes and zeroes
    /// both byte copies afterwards. Case matters here, so uppercase and lowercase hex do not match.
    /// </summary>
    private static bool FixedSha(string? left, string? right)
    {
        if (left is not { Length: 64 } || right is not { Length: 64 }) return false;
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        try { return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes); }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Applies two effects in sequence with the same connection, transaction and context, and
    /// nesting builds chains of any length. If the first effect throws, the second never runs.
    /// </summary>
    private sealed class CompositeSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect _first;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect _second;

        public CompositeSideEffect(
            IHybridEdgeCommandJournalV2TransactionalSideEffect first,
            IHybridEdgeCommandJournalV2TransactionalSideEffect second)
        {
            _first = first;
            _second = second;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            await _first.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
            await _second.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
