/*
 * Builds the transactional side effect that the command journal applies for a payment command
 * (manual, cash or reversal). It first evaluates the payment transition and checks it against the
 * command and the kernel evidence. It then collects overlay writes: the payment aggregate, a
 * cash-shift movement when cash moves, and a customer balance when the transition carries a
 * customer financial mutation. Those writes are wrapped, in order, by a live cash-shift state
 * check, a local current-order update for new payments inside a transaction, and receipt print
 * intents. At apply time every wrapped part receives the same SQLite connection and transaction,
 * and any command type that is not a payment yields null.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.Printing;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Implements both journal factory interfaces. Every public overload ends in CreateCoreAsync, and
/// only the overload that receives a connection and transaction reads state inside that
/// transaction.
/// </summary>
internal sealed class HybridEdgePosPaymentAggregateTransitionVerifiedSideEffectFactoryV2 :
    IHybridEdgeCommandJournalV2VerifiedSideEffectFactory,
    IHybridEdgeCommandJournalV2TransactionalVerifiedSideEffectFactory
{
    /// <summary>
    /// Produces the payment transition and the print intent result, either inside the caller's
    /// transaction or without one.
    /// </summary>
    private readonly IHybridEdgePosPaymentAggregateTransitionEvaluatorV2 _evaluator;
    /// <summary>
    /// Turns the collected overlay writes into one composite transactional side effect.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    /// <summary>
    /// Reads the live cash-shift state at apply time so a cash movement is bound to the shift it
    /// was evaluated against.
    /// </summary>
    private readonly HybridEdgeCurrentCashShiftStateResolver _currentCashShiftResolver;
    /// <summary>
    /// Validates a customer financial mutation before its balance write is added.
    /// </summary>
    private readonly HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 _customerEvaluator;
    /// <summary>
    /// Reads the current order and creates its apply side effect; it is used only for new payments
    /// built inside a transaction.
    /// </summary>
    private readonly ILocalCurrentOrderStore _localCurrentOrders;
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgePosPaymentAggregateTransitionVerifiedSideEffectFactoryV2>? _logger;

    public HybridEdgePosPaymentAggregateTransitionVerifiedSideEffectFactoryV2(
        IHybridEdgePosPaymentAggregateTransitionEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgeCurrentCashShiftStateResolver currentCashShiftResolver,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 customerEvaluator,
        ILocalCurrentOrderStore localCurrentOrders,
        Microsoft.Extensions.Logging.ILogger<HybridEdgePosPaymentAggregateTransitionVerifiedSideEffectFactoryV2>? logger = null)
    {
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _currentCashShiftResolver = currentCashShiftResolver ?? throw new ArgumentNullException(nameof(currentCashShiftResolver));
        _customerEvaluator = customerEvaluator ?? throw new ArgumentNullException(nameof(customerEvaluator));
        _localCurrentOrders = localCurrentOrders;
        _logger = logger;
    }

    /// <summary>
    /// Wraps the four inputs in a context whose remaining fields are fixed (nulls and a true flag),
    /// then takes the path without a transaction.
    /// </summary>
    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken)
        => await CreateAsync(new HybridEdgeCommandJournalV2VerifiedSideEffectContext(
            command,
            exactGenerations,
            offlineLeaseBinding,
            kernelEvidence,
            null,
            null,
            null,
            true,
            null), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Path without a transaction: the evaluators do their own reads, and no local current-order
    /// update is ever attached because that step needs a connection and transaction.
    /// </summary>
    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
        => await CreateCoreAsync(context, connection: null, transaction: null, cancellationToken).ConfigureAwait(false);

    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        // A transaction that belongs to a different connection is rejected with the same
        // InvalidDataException used for every failed transition.
        if (!ReferenceEquals(transaction.Connection, connection)) throw InvalidTransition();
        return await CreateCoreAsync(context, connection, transaction, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates inputs, evaluates and binds the transition, collects overlay writes, then layers
    /// the wrapping side effects. The order of the layers decides the order in which they apply
    /// later.
    /// </summary>
    private async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateCoreAsync(
        HybridEdgeCommandJournalV2VerifiedSideEffectContext context,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var command = context.Command;
        var exactGenerations = context.ExactGenerations;
        var offlineLeaseBinding = context.OfflineLeaseBinding;
        var kernelEvidence = context.KernelEvidence;
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(kernelEvidence);
        cancellationToken.ThrowIfCancellationRequested();
        // Null means this factory has no side effect for the command; it is not a failure.
        if (!IsPaymentTransitionCommand(command.CommandType)) return null;
        var transition = connection is not null && transaction is not null
            ? await _evaluator.EvaluateAsync(connection, transaction, command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false)
            : await _evaluator.EvaluateAsync(command, exactGenerations, offlineLeaseBinding, cancellationToken).ConfigureAwait(false);
        // A payment command whose transition cannot be evaluated is an error, not a skipped side
        // effect.
        if (transition is null) throw InvalidTransition();
        // The transition must match the command's identity, expected version and kernel hashes
        // before any of its data is trusted.
        RequireExactBinding(command, kernelEvidence, transition);
        // This buffer and the cash payload are zeroed in the finally block once the side effect
        // has been built.
        var canonicalPayload = transition.GetCanonicalJsonUtf8();
        var cashPayload = Array.Empty<byte>();
        try
        {
            // The payment aggregate write always comes first. Capacity 3 covers the payment,
            // cash-shift and customer writes.
            var writes = new System.Collections.Generic.List<HybridEdgeAggregateOverlayWriteV2>(3)
            {
                new(
                    command.OperationId,
                    command.BusinessId,
                    command.NodeId,
                    command.AggregateType,
                    command.AggregateId,
                    command.CommandType,
                    transition.PreviousAggregateVersion,
                    transition.ResultingAggregateVersion,
                    command.ComputeCanonicalSha256(),
                    kernelEvidence.DeterministicResultHash,
                    transition.ProjectionKind,
                    canonicalPayload),
            };
            PosCashShiftLifecycleSnapshotPayloadV1? cashShiftSnapshot = null;
            var cashMovement = transition.CashMovement;
            if (cashMovement is not null)
            {
                // Only cash creation and reversal may move cash, so a manual payment whose
                // transition reports a cash movement is rejected.
                if (command.CommandType is not ("payment.cash-created" or "payment.reversed")) throw InvalidTransition();
                // The shift snapshot from the exact generations must match the command and the
                // lease scope. It is kept so the apply-time check can resolve the live shift.
                cashShiftSnapshot = ParseCashShiftSnapshot(
                    command,
                    exactGenerations,
                    offlineLeaseBinding);
                var cashMovementOverlay = HybridEdgePosCashMovementOverlayV1.CreateFromPayment(
                    command,
                    transition);
                cashPayload = cashMovementOverlay.GetCanonicalJsonUtf8();
                // The cash-shift overlay is versioned by the movement's own previous and resulting
                // versions, not by the payment aggregate versions.
                writes.Add(new HybridEdgeAggregateOverlayWriteV2(
                    command.OperationId,
                    command.BusinessId,
                    command.NodeId,
                    "cash-shift",
                    cashMovement.CashShiftStableSyncId,
                    command.CommandType,
                    cashMovement.PreviousVersion,
                    cashMovement.ResultingVersion,
                    command.ComputeCanonicalSha256(),
                    kernelEvidence.DeterministicResultHash,
                    "pos-cash-movement-v1",
                    cashPayload));
            }
            else if (command.CommandType == "payment.cash-created")
            {
                // A cash creation must carry a cash movement. A reversal without one passes
                // through with no cash-shift write.
                throw InvalidTransition();
            }
            // The customer balance is written as part of the payment transition
            // after its financial mutation has been validated.
            var customerMutation = transition.CustomerFinancialMutation;
            if (customerMutation is not null)
            {
                // Validation reads through the caller's transaction when one is given, so it sees
                // the same state the writes will land on.
                if (connection is not null && transaction is not null)
                    await _customerEvaluator.ValidateFinancialCustomerMutationAsync(
                        connection, transaction, command, exactGenerations, customerMutation, cancellationToken)
                        .ConfigureAwait(false);
                else
                    await _customerEvaluator.ValidateFinancialCustomerMutationAsync(
                        command, exactGenerations, customerMutation, cancellationToken)
                        .ConfigureAwait(false);
                // The customer balance write is bound to the same command hash and kernel result
                // hash as the payment write.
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

            IHybridEdgeCommandJournalV2TransactionalSideEffect sideEffect =
                _overlayStore.CreateCompositeTransactionalSideEffect(writes);
            // Wrapping puts the live shift check ahead of all overlay writes, so a stale shift
            // state aborts them before anything is written.
            if (cashShiftSnapshot is not null && transition.CashMovement is { } boundMovement)
            {
                sideEffect = new CashStateBoundSideEffect(
                    _currentCashShiftResolver,
                    cashShiftSnapshot,
                    boundMovement,
                    sideEffect);
            }

            // The print intent result also feeds the local current-order update below, not only
            // the receipt.
            var paymentResult = connection is not null && transaction is not null
                ? await _evaluator.EvaluatePrintIntentAsync(
                    connection,
                    transaction,
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken).ConfigureAwait(false)
                : await _evaluator.EvaluatePrintIntentAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken).ConfigureAwait(false);
            // An existing command with no print authority gets no print side effect. In every
            // other case CreatePrintSideEffect decides, and it throws if intents exist but no
            // authority is given.
            var print = context.IsExisting && context.PrintAuthority is null
                ? null
                : CreatePrintSideEffect(
                    command,
                    paymentResult,
                    context.PrintAuthority,
                    context.FullOfflineShiftPrintAuthority,
                    _logger);
            // A new payment inside a transaction also advances the local
            // current order in that same transaction.
            if (!context.IsExisting
                && paymentResult is not null
                && connection is not null
                && transaction is not null)
            {
                // Reads the current order at the command's expected aggregate version, within the
                // same transaction.
                var currentAggregate = await _localCurrentOrders.ReadAsync(
                        connection,
                        transaction,
                        new LocalCurrentOrderKey(
                            command.BusinessId,
                            command.NodeId,
                            command.AggregateId),
                        command.ExpectedAggregateVersion,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Never project over migration-pending or unknown facts from the current snapshot.
                if (currentAggregate.IsAvailable
                    && !currentAggregate.MigrationPending
                    && currentAggregate.PaymentLedgerState == LocalCurrentOrderFactState.Known
                    && currentAggregate.RefundLedgerState == LocalCurrentOrderFactState.Known)
                {
                    // Each failure throws instead of silently skipping the local update: an
                    // unparseable command, a print result hash that differs from the transition's
                    // kernel result hash, or no buildable verified write.
                    if (!HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(command, out var paymentCommand)
                        || paymentResult.ResultSha256 != transition.KernelResultSha256
                        || !HybridEdgeLocalCurrentPaymentRuntimeAdapter.TryBuildVerifiedPaymentWrite(
                            currentAggregate,
                            paymentCommand,
                            transition.Payment.TenderCategory,
                            paymentResult,
                            out var localCurrentWrite,
                            out _)
                        || localCurrentWrite is null)
                    {
                        throw InvalidTransition();
                    }
                    // The local current-order write runs after the overlay writes and the cash
                    // check, inside the same transaction.
                    sideEffect = new CompositeSideEffect(
                        sideEffect,
                        _localCurrentOrders.CreateApplyAcceptedTransactionalSideEffect(
                            localCurrentWrite));
                }
            }
            // Print intents are layered last, so they apply only after every state write has
            // succeeded.
            return print is null
                ? sideEffect
                : new CompositeSideEffect(sideEffect, print);
        }
        finally
        {
            // Both payload buffers are cleared even when a step above throws. The cash buffer is
            // the empty array when no cash movement was written.
            CryptographicOperations.ZeroMemory(canonicalPayload);
            CryptographicOperations.ZeroMemory(cashPayload);
        }
    }

    /// <summary>
    /// Requires the cash-shift lifecycle snapshot generation and validates it against the command's
    /// business, user scope hash and role version. Every scope field must then match: branch must
    /// be null, node, device, user, scope hash and role version must equal the command's, and the
    /// bridge device and token ids must equal the lease GUIDs in "D" form.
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
        var scope = snapshot.Scope;
        if (scope.BusinessId != command.BusinessId
            || scope.BranchId is not null
            || !string.Equals(scope.NodeId, command.NodeId, StringComparison.Ordinal)
            || !string.Equals(scope.LocalDeviceId, command.DeviceId, StringComparison.Ordinal)
            || !string.Equals(scope.CloudBridgeDeviceId, offlineLeaseBinding.CloudBridgeDeviceId.ToString("D"), StringComparison.Ordinal)
            || !string.Equals(scope.BridgeTokenId, offlineLeaseBinding.BridgeTokenId.ToString("D"), StringComparison.Ordinal)
            || !string.Equals(scope.UserId, command.UserId, StringComparison.Ordinal)
            || !string.Equals(scope.UserScopeSha256, command.UserScopeSha256, StringComparison.Ordinal)
            || scope.RoleVersion != command.RoleVersion)
            throw InvalidTransition();
        return snapshot;
    }

    /// <summary>
    /// Binds the transition exactly to the command. For example, an expected version of 7 requires
    /// previous version 7 and resulting version 8. A missing expected version is rejected, and
    /// checked addition throws OverflowException instead of wrapping.
    /// </summary>
    private static void RequireExactBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        if (command.ExpectedAggregateVersion is not { } expectedVersion
            || !string.Equals(transition.OperationId, command.OperationId, StringComparison.Ordinal)
            || !string.Equals(transition.AggregateType, command.AggregateType, StringComparison.Ordinal)
            || !string.Equals(transition.AggregateId, command.AggregateId, StringComparison.Ordinal)
            || transition.PreviousAggregateVersion != expectedVersion
            || transition.ResultingAggregateVersion != checked(expectedVersion + 1)
            || !FixedSha(transition.KernelCommandSha256, kernelEvidence.KernelCanonicalInputHash)
            || !FixedSha(transition.KernelResultSha256, kernelEvidence.DeterministicResultHash))
            throw InvalidTransition();
    }

    /// <summary>
    /// Exactly these three command types are handled; all others return null from CreateCoreAsync.
    /// </summary>
    private static bool IsPaymentTransitionCommand(string commandType)
        => commandType is "payment.manual-created" or "payment.cash-created" or "payment.reversed";

    /// <summary>
    /// Builds the receipt JSON from the resulting order and creates print intents. It returns null
    /// when there is no resulting order or no intents.
    /// </summary>
    private static IHybridEdgeCommandJournalV2TransactionalSideEffect? CreatePrintSideEffect(
        HybridEdgeTypedPosCommandV2 command,
        PosPaymentCreateResult? result,
        HybridEdgeOperationBoundPrintAuthoritySnapshotV1? printAuthority,
        HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1? fullOfflineShiftPrintAuthority,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        var order = result?.ResultingOrder;
        if (order is null) return null;
        // The order number is the first 8 characters of the stable sync id with hyphens removed,
        // so "3f2a9c1e-…" gives "3f2a9c1e"; an id shorter than 8 characters after removal throws.
        // An item name falls back to the product stable id, then to a fixed literal.
        var orderJson = JsonSerializer.Serialize(new
        {
            type = "RECEIPT",
            width = 0,
            orderId = order.OrderStableSyncId,
            orderNumber = order.OrderStableSyncId.Replace("-", "", StringComparison.Ordinal)[..8],
            orderType = order.OrderType,
            items = order.Items.Select(item => new
            {
                name = item.ProductName ?? item.ProductStableSyncId ?? "Urun",
                quantity = item.Quantity,
                unitPrice = item.UnitPrice,
                totalPrice = item.TotalPrice,
                note = item.Notes,
                selectedOptions = item.SelectedOptions.IsDefault
                    ? Array.Empty<Dictionary<string, string>>()
                    : item.SelectedOptions.Select(option => new Dictionary<string, string>
                    {
                        ["name"] = option.OptionName,
                    }).ToArray(),
            }),
            summary = new
            {
                subtotal = order.TotalAmount,
                discountTotal = order.DiscountAmount,
                taxTotal = order.TaxAmount,
                grandTotal = order.FinalAmount,
            },
            payments = result!.PaymentIntents.Select(payment => new
            {
                method = payment.Category.ToString(),
                amount = payment.Amount,
            }),
            paidAmount = order.AmountPaid,
            remainingAmount = order.AmountDue,
            createdAt = command.CreatedAtUtc,
        });
        // Receipts auto-print only when the authority's policy has both the printer module and
        // auto-print enabled. A null authority or null policy gives false.
        var printIntents = PosPaymentReceiptPrintIntents.Create(
            command.OperationId,
            command.CommandType,
            result!,
            orderJson,
            autoPrintReceipts: printAuthority?.Policy is
                {
                    PrinterModuleEnabled: true,
                    AutoPrintReceipts: true,
                });
        // When intents exist, the print authority is mandatory, and it is passed with the optional
        // full offline shift authority.
        return printIntents.IsDefaultOrEmpty
            ? null
            : new HybridEdgeOperationBoundPrintIntentSideEffectV1(
                printIntents,
                printAuthority ?? throw new InvalidDataException(
                    "Exact print authority is required for a payment receipt."),
                shiftAuthority: fullOfflineShiftPrintAuthority,
                logger: logger);
    }

    /// <summary>
    /// Converts a decimal amount to minor units. The value must be from 0 to 9999999.99 with a
    /// scale of at most 2, read from bits 16 to 22 of the flags word. For example, 12.5m gives 1250
    /// and 1.10m gives 110. 12.345m is rejected, and so is 1.000m, because trailing zeros count
    /// toward the scale.
    /// </summary>
    private static long ToMinorUnits(decimal value)
    {
        if (value < 0m || value > 9999999.99m
            || ((decimal.GetBits(value)[3] >> 16) & 0x7F) > 2)
            throw InvalidTransition();
        var scaled = value * 100m;
        // A second guard: after scaling by 100 the value must be whole.
        if (scaled != decimal.Truncate(scaled))
            throw InvalidTransition();
        return (long)scaled;
    }

    /// <summary>
    /// Returns true only when both strings are 64-character lowercase hex and their ASCII bytes are
    /// equal under a fixed-time comparison. The temporary byte arrays are zeroed afterwards.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        if (!IsSha(left) || !IsSha(right)) return false;
        var leftBytes = System.Text.Encoding.ASCII.GetBytes(left);
        var rightBytes = System.Text.Encoding.ASCII.GetBytes(right);
        try { return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes); }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Uppercase hex characters fail this check, so hashes must already be lowercase.
    /// </summary>
    private static bool IsSha(string? value)
        => value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Every rejection uses this single exception type and message, including those thrown from the
    /// nested side effects.
    /// </summary>
    private static InvalidDataException InvalidTransition()
        => new("The exact payment aggregate transition is unavailable.");

    /// <summary>
    /// Applies two side effects in sequence on the same connection and transaction. If the first
    /// throws, the second never runs.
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
            await _first.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
            await _second.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks the live cash shift against the snapshot and movement before it lets the inner
    /// overlay writes apply.
    /// </summary>
    private sealed class CashStateBoundSideEffect : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        private readonly HybridEdgeCurrentCashShiftStateResolver _resolver;
        private readonly PosCashShiftLifecycleSnapshotPayloadV1 _snapshot;
        private readonly HybridEdgePosPaymentCashMovementDeltaV1 _cashMovement;
        private readonly IHybridEdgeCommandJournalV2TransactionalSideEffect _inner;

        public CashStateBoundSideEffect(
            HybridEdgeCurrentCashShiftStateResolver resolver,
            PosCashShiftLifecycleSnapshotPayloadV1 snapshot,
            HybridEdgePosPaymentCashMovementDeltaV1 cashMovement,
            IHybridEdgeCommandJournalV2TransactionalSideEffect inner)
        {
            _resolver = resolver;
            _snapshot = snapshot;
            _cashMovement = cashMovement;
            _inner = inner;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            // Resolves the current shift inside the journal's transaction, using the snapshot
            // parsed when the side effect was created.
            var state = await _resolver.ResolveAsync(
                connection,
                transaction,
                context.Command.BusinessId,
                context.Command.NodeId,
                _snapshot,
                cancellationToken).ConfigureAwait(false);
            // On an exact duplicate the shift should already reflect this movement, so the
            // resulting values are expected. For example, a movement from version 4 to 5 with a
            // closing amount going from 10000 to 12500 minor units expects 4 and 10000 when new,
            // and 5 and 12500 when duplicate.
            var expectedVersion = context.IsExactDuplicate
                ? _cashMovement.ResultingVersion
                : _cashMovement.PreviousVersion;
            var expectedClosingMinor = context.IsExactDuplicate
                ? _cashMovement.ResultingExpectedClosingAmountMinor
                : _cashMovement.PreviousExpectedClosingAmountMinor;
            // The shift must be open and on the same shift, register and register epoch.
            // ToMinorUnits itself throws when the live amount falls out of range or has more than
            // two decimals.
            if (!state.IsOpen
                || !string.Equals(state.CashShiftStableSyncId, _cashMovement.CashShiftStableSyncId, StringComparison.Ordinal)
                || !string.Equals(state.RegisterStableSyncId, _cashMovement.RegisterStableSyncId, StringComparison.Ordinal)
                || state.RegisterEpoch != _cashMovement.RegisterEpoch
                || state.Version != expectedVersion
                || ToMinorUnits(state.ExpectedClosingAmount) != expectedClosingMinor)
                throw HybridEdgePosPaymentAggregateTransitionVerifiedSideEffectFactoryV2.InvalidTransition();

            // The inner writes run only after the live state has matched.
            await _inner.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Pairs an order's stable sync id with a customer's stable sync id.
/// </summary>
internal sealed record HybridEdgePosPaymentSignedOrderCustomerBindingV1(
    string OrderStableSyncId,
    string CustomerStableSyncId);
