/*
 * Rebuilds a journaled "payment.refunded" command into one transactional side effect, after
 * re-running the refund kernel evaluation and checking it against the journal's evidence. Both
 * public CreateAsync overloads feed CreateCoreAsync: one passes no database handles, the other
 * passes a caller's SQLite connection and transaction from a verified context. The core assembles
 * an order overlay write, a cash-shift movement overlay when the kernel asks for one, a customer
 * balance write when the payload carries one, and optional value-ledger and local cash authority
 * effects. When a cash movement exists, the overlay and ledger effects are wrapped so that the
 * current cash shift state is rechecked in the applying transaction before they run.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

/// <summary>Binds payment refund kernel state and overlay state without storing kernel-private data.</summary>
internal sealed class HybridEdgePosPaymentRefundVerifiedSideEffectFactory : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory
    , IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    private readonly HybridEdgePosPaymentRefundKernelEvidenceEvaluator _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly HybridEdgeCurrentCashShiftStateResolver _currentCashShiftResolver;
    private readonly HybridEdgePosPaymentValueLedgerStoreV1 _valueLedgerStore;
    private readonly HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 _customerEvaluator;
    private readonly HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1 _localCurrentCashMovementFactory;

    public HybridEdgePosPaymentRefundVerifiedSideEffectFactory(
        HybridEdgePosPaymentRefundKernelEvidenceEvaluator evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgeCurrentCashShiftStateResolver currentCashShiftResolver,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 customerEvaluator,
        HybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1 localCurrentCashMovementFactory,
        HybridEdgePosPaymentValueLedgerStoreV1 valueLedgerStore)
    {
        _evaluator = evaluator;
        _overlayStore = overlayStore;
        _valueLedgerStore = valueLedgerStore;
        _currentCashShiftResolver = currentCashShiftResolver
            ?? throw new ArgumentNullException(nameof(currentCashShiftResolver));
        _customerEvaluator = customerEvaluator
            ?? throw new ArgumentNullException(nameof(customerEvaluator));
        _localCurrentCashMovementFactory = localCurrentCashMovementFactory
            ?? throw new ArgumentNullException(nameof(localCurrentCashMovementFactory));
    }

    /// <summary>
    /// Entry without database handles: connection and transaction are null, so CreateCoreAsync
    /// takes the evaluator and customer-validation overloads that accept no handles, and existing
    /// is fixed to false.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
        => CreateCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            kernelEvidence,
            connection: null,
            transaction: null,
            existing: false,
            cancellationToken);

    /// <summary>
    /// Transactional entry: the context supplies the command, generations, lease binding, journal
    /// evidence and IsExisting, which selects the evaluator's existing-command path inside the
    /// caller's transaction.
    /// </summary>
    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        return CreateCoreAsync(
            context.Command,
            context.ExactGenerations,
            context.OfflineLeaseBinding,
            context.KernelEvidence,
            connection,
            transaction,
            context.IsExisting,
            cancellationToken);
    }

    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        bool existing,
        CancellationToken cancellationToken)
    {
        // Connection and transaction must be supplied together or both be null; for example a
        // connection with a null transaction throws here, before the command type is even looked
        // at.
        if ((connection is null) != (transaction is null))
        {
            throw new InvalidDataException("The payment-refund side-effect transaction is invalid.");
        }

        // Any other command type yields null, so this factory contributes no side effect for it.
        if (command.CommandType != "payment.refunded")
        {
            return null;
        }

        HybridEdgePosPaymentRefundExactEvaluation evaluation;
        if (connection is not null && transaction is not null)
        {
            // Both evaluator calls run inside the supplied transaction; existing only picks which
            // evaluation is used.
            evaluation = existing
                ? await _evaluator.EvaluateExistingExactAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _evaluator.EvaluateExactAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
        }
        else
        {
            evaluation = existing
                ? await _evaluator.EvaluateExistingExactAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _evaluator.EvaluateExactAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        cancellationToken)
                    .ConfigureAwait(false);
        }
        PosPaymentRefundResult result = evaluation.KernelResult;
        // The fresh evaluation must match the journal: the kernel accepted, the command carries an
        // expected version, the order advanced by exactly one (expected 7 requires resulting 8,
        // and checked arithmetic throws on overflow), and both hashes pass the 64-character
        // fixed-time comparison.
        if (!result.IsAccepted
            || !command.ExpectedAggregateVersion.HasValue
            || result.ResultingOrderVersion != checked(command.ExpectedAggregateVersion.Value + 1)
            || !FixedSha(kernelEvidence.KernelCanonicalInputHash, evaluation.Evidence.KernelCanonicalInputHash)
            || !FixedSha(kernelEvidence.DeterministicResultHash, evaluation.Evidence.DeterministicResultHash))
        {
            throw new InvalidDataException("The payment-refund overlay evidence does not match the journal.");
        }

        HybridEdgePosPaymentRefundOverlayV1 overlay =
            HybridEdgePosPaymentRefundOverlayV1.Create(command, evaluation);
        byte[] payload = overlay.GetCanonicalJsonUtf8();
        // Starts empty so the finally block can zero it even when no cash movement is produced.
        byte[] cashPayload = Array.Empty<byte>();
        try
        {
            // Capacity 3 matches the most writes this method adds: the refund overlay, a cash
            // movement overlay and a customer balance write.
            List<HybridEdgeAggregateOverlayWriteV2> writes = new(3)
            {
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
                    "pos-payment-refund-v1",
                    payload)
            };

            PosCashShiftLifecycleSnapshotPayloadV1? cashShiftSnapshot = null;
            // A cash movement intent requires a scope-checked cash-shift snapshot and adds a
            // second overlay write on the "cash-shift" aggregate, keyed by the shift's stable sync
            // id and versioned by the intent's previous and resulting versions.
            if (result.CashMovementIntent is PosCashMovementIntent cash)
            {
                cashShiftSnapshot = ParseCashShiftSnapshot(
                    command,
                    exactGenerations,
                    offlineLeaseBinding);
                HybridEdgePosCashMovementOverlayV1 cashOverlay =
                    HybridEdgePosCashMovementOverlayV1.CreateFromRefund(command, evaluation);
                cashPayload = cashOverlay.GetCanonicalJsonUtf8();
                writes.Add(new HybridEdgeAggregateOverlayWriteV2(
                    command.OperationId, command.BusinessId, command.NodeId,
                    "cash-shift", cash.CashShiftStableSyncId, command.CommandType,
                    cash.PreviousVersion, cash.ResultingVersion, cashOverlay.CommandSha256,
                    cashOverlay.KernelResultSha256, "pos-cash-movement-v1",
                    cashPayload));
            }
            else if (evaluation.SourceTarget.AffectsCashDrawer)
            {
                // A refund whose source target affects the cash drawer must carry a cash movement
                // intent; without one it is rejected instead of writing only the order overlay.
                throw new InvalidDataException("The cash refund omitted its cash movement.");
            }

            HybridEdgeCustomerFinancialMutationV1? customerMutation = evaluation.Payload.CustomerFinancialMutation;
            // The customer mutation is validated, inside the supplied transaction when there is
            // one, before its balance write is added; a validation failure aborts the whole side
            // effect.
            if (customerMutation is not null)
            {
                if (connection is not null && transaction is not null)
                {
                    await _customerEvaluator.ValidateFinancialCustomerMutationAsync(
                            connection,
                            transaction,
                            command,
                            exactGenerations,
                            customerMutation,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    await _customerEvaluator.ValidateFinancialCustomerMutationAsync(
                            command,
                            exactGenerations,
                            customerMutation,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // The balance write is bound to the command's canonical hash and to the journal's
                // deterministic result hash, which the check above already proved equal to the
                // evaluation's.
                writes.Add(HybridEdgeCustomerOperationalOverlayV1.CreateFinancialCustomerBalanceWrite(
                    command.BusinessId,
                    command.NodeId,
                    command.OperationId,
                    command.CommandType,
                    customerMutation,
                    command.CreatedAtUtc,
                    command.ComputeCanonicalSha256(),
                    kernelEvidence.DeterministicResultHash));
            }

            // All overlay writes go into one composite effect; the value-ledger effect, when
            // present, is chained after it, so overlays apply before ledger entries.
            IHybridEdgeCommandJournalV2TransactionalSideEffect sideEffect =
                _overlayStore.CreateCompositeTransactionalSideEffect(writes);
            IHybridEdgeCommandJournalV2TransactionalSideEffect? valueLedgerEffect =
                _valueLedgerStore.CreatePaymentRefundSideEffect(
                    evaluation.Payload,
                    evaluation.SourceTarget.RequiresGiftCardLedger);
            if (valueLedgerEffect is not null)
            {
                sideEffect = new CompositeSideEffect(sideEffect, valueLedgerEffect);
            }
            // The cash-state guard wraps everything built so far, so the shift recheck runs before
            // any overlay or ledger write; snapshot is non-null only when an intent existed above.
            if (cashShiftSnapshot is not null && result.CashMovementIntent is PosCashMovementIntent boundCash)
            {
                sideEffect = new CashStateBoundSideEffect(
                    _currentCashShiftResolver,
                    cashShiftSnapshot,
                    boundCash,
                    sideEffect);
            }
            // On the path without a transaction, null handles are passed through to the local cash
            // movement factory.
            IHybridEdgeCommandJournalV2TransactionalSideEffect? authorityEffect =
                await _localCurrentCashMovementFactory.CreateRefundAsync(
                        connection,
                        transaction,
                        command,
                        evaluation,
                        existing,
                        cancellationToken)
                    .ConfigureAwait(false);
            // The authority effect runs last and only if the guarded chain before it completes
            // without throwing.
            return authorityEffect is null
                ? sideEffect
                : new CompositeSideEffect(sideEffect, authorityEffect);
        }
        finally
        {
            // Both payload buffers are zeroed when this method leaves, whether it returns a side
            // effect or throws.
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(cashPayload);
        }
    }

    /// <summary>
    /// Requires the cash-shift lifecycle snapshot generation, parses it against the command's
    /// business, user scope and role version, then demands that its register fence scope match the
    /// command and lease binding field by field with ordinal comparison. The branch must be null,
    /// and the lease GUIDs are compared in "D" form, the hyphenated 36-character text.
    /// </summary>
    private static PosCashShiftLifecycleSnapshotPayloadV1 ParseCashShiftSnapshot(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding)
    {
        var snapshot = PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
            exactGenerations.Require("pos-cash-shift-lifecycle-snapshot-v1").CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        PosCashRegisterFenceScopeV2 scope = snapshot.Scope;
        if (scope.BusinessId != command.BusinessId
            || scope.BranchId is not null
            || !string.Equals(scope.NodeId, command.NodeId, StringComparison.Ordinal)
            || !string.Equals(scope.LocalDeviceId, command.DeviceId, StringComparison.Ordinal)
            || !string.Equals(
                scope.CloudBridgeDeviceId,
                offlineLeaseBinding.CloudBridgeDeviceId
                    .ToString("D"),
                StringComparison.Ordinal)
            || !string.Equals(
                scope.BridgeTokenId,
                offlineLeaseBinding.BridgeTokenId
                    .ToString("D"),
                StringComparison.Ordinal)
            || !string.Equals(scope.UserId, command.UserId, StringComparison.Ordinal)
            || !string.Equals(scope.UserScopeSha256, command.UserScopeSha256, StringComparison.Ordinal)
            || scope.RoleVersion != command.RoleVersion)
        {
            throw new InvalidDataException("The payment-refund cash-shift scope is invalid.");
        }
        return snapshot;
    }

    /// <summary>
    /// Accepts only two non-null strings of exactly 64 characters, the length of a hex SHA-256;
    /// equal lengths let FixedTimeEquals compare every byte instead of returning early, and the
    /// temporary byte copies are zeroed afterwards.
    /// </summary>
    private static bool FixedSha(string? left, string? right)
    {
        if (left is null || left.Length != 64
            || right is null || right.Length != 64)
        {
            return false;
        }
        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Applies first, then second, on the same connection and transaction; if first throws, second
    /// never runs.
    /// </summary>
    private sealed class CompositeSideEffect(
        IHybridEdgeCommandJournalV2TransactionalSideEffect first,
        IHybridEdgeCommandJournalV2TransactionalSideEffect second)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            await first.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
            await second.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Re-reads the current cash shift inside the applying transaction and refuses to run the inner
    /// effect if the shift moved since evaluation.
    /// </summary>
    private sealed class CashStateBoundSideEffect(
        HybridEdgeCurrentCashShiftStateResolver resolver,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot,
        PosCashMovementIntent cashMovement,
        IHybridEdgeCommandJournalV2TransactionalSideEffect inner)
        : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            HybridEdgeCurrentCashShiftState state = await resolver
                .ResolveAsync(
                    connection,
                    transaction,
                    context.Command.BusinessId,
                    context.Command.NodeId,
                    snapshot,
                    cancellationToken)
                .ConfigureAwait(false);
            // An exact duplicate has already applied this movement, so the shift should sit at the
            // resulting values; otherwise it should still sit at the previous ones. Example: a
            // movement from version 4 to 5 and closing amount 100 to 80 expects 4 and 100 on first
            // apply, 5 and 80 on a duplicate.
            long expectedVersion = context.IsExactDuplicate
                ? cashMovement.ResultingVersion
                : cashMovement.PreviousVersion;
            decimal expectedClosing = context.IsExactDuplicate
                ? cashMovement.ResultingExpectedClosingAmount
                : cashMovement.PreviousExpectedClosingAmount;
            // The shift must be open and be the same shift and register; the register epoch may be
            // higher than the intent's but not lower, while version and expected closing amount
            // must match exactly.
            if (!state.IsOpen
                || !string.Equals(
                    state.CashShiftStableSyncId,
                    cashMovement.CashShiftStableSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    state.RegisterStableSyncId,
                    cashMovement.RegisterStableSyncId,
                    StringComparison.Ordinal)
                || state.RegisterEpoch < cashMovement.RegisterEpoch
                || state.Version != expectedVersion
                || state.ExpectedClosingAmount != expectedClosing)
            {
                throw new InvalidDataException(
                    "The payment-refund cash state changed before commit.");
            }
            await inner.ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
