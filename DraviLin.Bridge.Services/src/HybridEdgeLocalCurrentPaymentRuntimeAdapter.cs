/*
 * Turns a payment request for one order in the node's local current-order store into input for the
 * shared payment kernel, and turns an accepted kernel result back into a transactional write.
 * PrepareAsync reads the order by business, node, order id and expected revision. PrepareFromRead
 * then checks the route, request shape, key, migration, freshness and earlier operations before
 * projecting items, payment ledger, refund ledger and return proofs into a
 * PosPaymentCreateLocalCurrentInput. The caller supplies the kernel result to
 * FinalizeAcceptedAsync, which re-checks the result against that input, builds the accepted order
 * write with per-item payment allocations in whole cents, and adds a cash-movement side effect
 * when money enters the drawer. TryProjectLocalCurrentFacts and TryBuildVerifiedPaymentWrite
 * expose the same projection and write building to other callers.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Local-current payment preparation and finalization gear.
/// </summary>
/// <remarks>
/// <para>
/// This gear reads only the target business and node's authoritative current-order/payment ledgers,
/// lowers their complete facts into the shared typed payment contract for the shared payment kernel,
/// and packages an accepted kernel result into the order/payment transactional side effect. It never
/// weakens freshness, scope or actor binding.
/// </para>
/// </remarks>
internal sealed class HybridEdgeLocalCurrentPaymentRuntimeAdapter
{
    /// <summary>
    /// Store that supplies the read facts in PrepareAsync and creates the order side effect in
    /// FinalizeAcceptedAsync; the constructor rejects null, so both steps can rely on it.
    /// </summary>
    private readonly ILocalCurrentOrderStore _currentOrderStore;
    /// <summary>
    /// Optional factory for the cash-drawer side effect. When it is null, any accepted payment that
    /// enters the drawer finalizes as Incomplete with
    /// "local-current-cash-transactional-side-effect-missing". Payments that do not enter the
    /// drawer never use it.
    /// </summary>
    private readonly IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1? _cashMovementSideEffectFactory;

    internal HybridEdgeLocalCurrentPaymentRuntimeAdapter(
        ILocalCurrentOrderStore currentOrderStore,
        IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1? cashMovementSideEffectFactory = null)
    {
        _currentOrderStore = currentOrderStore
            ?? throw new ArgumentNullException(nameof(currentOrderStore));
        _cashMovementSideEffectFactory = cashMovementSideEffectFactory;
    }

    /// <summary>
    /// Checks the route and request shape before calling the store, so a malformed request returns
    /// NotHandled or Incomplete without any read. The read is keyed by business, node, order and
    /// expected current revision. The result then goes through PrepareFromRead, which repeats the
    /// cheap checks because it can also be called directly.
    /// </summary>
    internal async Task<HybridEdgeLocalCurrentPaymentPreparation> PrepareAsync(
        HybridEdgeLocalCurrentPaymentRuntimeRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!IsSupportedRoute(request))
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.NotHandled,
                "payment-route-not-handled");
        }

        if (!HasValidRequestShape(request))
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Incomplete,
                "payment-request-incomplete");
        }

        var readFacts = await _currentOrderStore.ReadAsync(
                request.BusinessId,
                request.NodeId,
                request.OrderStableSyncId,
                request.ExpectedCurrentRevision,
                cancellationToken)
            .ConfigureAwait(false);

        return PrepareFromRead(request, readFacts, cancellationToken);
    }

    /// <summary>
    /// Decides whether a read result may be lowered into kernel input, returning the first failing
    /// disposition with a reason code. Order matters: key mismatch is checked before migration,
    /// migration before Missing and Stale, and the revision check before the duplicate scan. A read
    /// for another order therefore can never surface that order's state. ReadFacts is attached to
    /// every outcome after the null check so callers can inspect what was read.
    /// </summary>
    internal static HybridEdgeLocalCurrentPaymentPreparation PrepareFromRead(
        HybridEdgeLocalCurrentPaymentRuntimeRequest request,
        LocalCurrentOrderReadResult readFacts,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!IsSupportedRoute(request))
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.NotHandled,
                "payment-route-not-handled");
        }

        if (!HasValidRequestShape(request))
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Incomplete,
                "payment-request-incomplete");
        }

        if (readFacts is null)
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Incomplete,
                "local-current-read-null");
        }

        // The read must describe exactly the order named by the request. A store result for
        // another business, node or order ends here as Incomplete rather than being used.
        if (readFacts.Key != new LocalCurrentOrderKey(
                request.BusinessId,
                request.NodeId,
                request.OrderStableSyncId))
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Incomplete,
                "local-current-key-mismatch",
                ReadFacts: readFacts);
        }

        // Either the whole read or the current snapshot can flag a pending migration, and both
        // block payment preparation.
        if (readFacts.MigrationPending || readFacts.Current?.MigrationPending == true)
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.MigrationPending,
                "local-current-migration-pending",
                ReadFacts: readFacts);
        }

        // The store's own reason is preferred when it gave one; the fixed code is only a fallback
        // for a null reason.
        if (readFacts.Kind == LocalCurrentOrderReadKind.Missing)
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Missing,
                readFacts.Reason ?? "local-current-order-missing",
                ReadFacts: readFacts);
        }

        if (readFacts.Kind == LocalCurrentOrderReadKind.Stale)
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Stale,
                readFacts.Reason ?? "local-current-order-stale",
                ReadFacts: readFacts);
        }

        // Any kind other than Found, or Found without a snapshot, is treated as incomplete rather
        // than guessed at.
        if (readFacts.Kind != LocalCurrentOrderReadKind.Found || readFacts.Current is null)
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Incomplete,
                "local-current-order-facts-incomplete",
                ReadFacts: readFacts);
        }

        // Even a Found read is stale when its snapshot revision differs from the revision the
        // caller expected. For example, expected 12 and current 13 means another write landed in
        // between.
        if (readFacts.Current.Revision != request.ExpectedCurrentRevision)
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Stale,
                "The local current-order revision does not match the requested revision.",
                ReadFacts: readFacts);
        }

        // Detects a payment that is already recorded, reported as Stale with
        // "payment-operation-already-materialized". A payment row matches on payment id, operation
        // id or idempotency key; a refund row matches on operation id or idempotency key. Default
        // ledgers are skipped here and rejected later by TryBuildKernelInput.
        if ((!readFacts.PaymentLedger.IsDefault
                && readFacts.PaymentLedger.Any(payment =>
                    string.Equals(payment.PaymentStableSyncId, request.PaymentStableSyncId, StringComparison.Ordinal)
                    || string.Equals(payment.SourceOperationId, request.OperationId, StringComparison.Ordinal)
                    || string.Equals(payment.IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal)))
            || (!readFacts.RefundLedger.IsDefault
                && readFacts.RefundLedger.Any(refund =>
                    string.Equals(refund.SourceOperationId, request.OperationId, StringComparison.Ordinal)
                    || string.Equals(refund.IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal))))
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Stale,
                "payment-operation-already-materialized",
                ReadFacts: readFacts);
        }

        // Only a successful projection with a non-null input reaches Ready; any projection failure
        // keeps the reason chosen by the projection step.
        if (!TryBuildKernelInput(
                request,
                readFacts,
                out var kernelInput,
                out var reason)
            || kernelInput is null)
        {
            return new HybridEdgeLocalCurrentPaymentPreparation(
                HybridEdgeLocalCurrentPaymentPreparationDisposition.Incomplete,
                reason,
                ReadFacts: readFacts);
        }

        // Ready carries an empty reason, not null, so a later `Reason ?? fallback` in
        // FinalizeAcceptedAsync keeps the empty string.
        return new HybridEdgeLocalCurrentPaymentPreparation(
            HybridEdgeLocalCurrentPaymentPreparationDisposition.Ready,
            string.Empty,
            KernelInput: kernelInput,
            ReadFacts: readFacts);
    }

    /// <summary>
    /// Completes synchronously: every path returns ValueTask.FromResult. It first maps a non-ready
    /// preparation to its disposition, then a missing or rejected kernel result, then checks that
    /// the result belongs to this input. Only then does it build the cash movement, the accepted
    /// write and the side effects. Accepted is returned only when the order side effect exists and,
    /// for drawer payments, the cash side effect exists too.
    /// </summary>
    internal ValueTask<HybridEdgeLocalCurrentPaymentRuntimeResult> FinalizeAcceptedAsync(
        HybridEdgeLocalCurrentPaymentPreparation preparation,
        PosPaymentCreateResult? kernelResult,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A preparation can claim readiness yet lack input or a snapshot; all three are required
        // because later steps dereference them.
        if (!preparation.IsReady
            || preparation.KernelInput is null
            || preparation.ReadFacts?.Current is null)
        {
            return ValueTask.FromResult(
                new HybridEdgeLocalCurrentPaymentRuntimeResult(
                    MapPreparationDisposition(preparation.Disposition),
                    preparation.Reason ?? "local-current-payment-not-ready",
                    kernelResult));
        }

        // A null kernel result is Incomplete. A rejected one goes through MapKernelDisposition, so
        // only an order-version mismatch becomes Stale.
        if (kernelResult is null
            || kernelResult.Disposition != PosPaymentCreateDisposition.Accepted)
        {
            var reason = kernelResult?.RejectionCode
                ?? "shared-payment-kernel-not-accepted";

            return ValueTask.FromResult(
                new HybridEdgeLocalCurrentPaymentRuntimeResult(
                    kernelResult is null
                        ? HybridEdgeLocalCurrentPaymentDisposition.Incomplete
                        : MapKernelDisposition(kernelResult),
                    reason,
                    kernelResult));
        }

        var kernelInput = preparation.KernelInput;
        // Guards against pairing a kernel result with a different input. The command and pre-state
        // hashes are recomputed from this input and must match the result.
        if (!HasAcceptedResultBinding(kernelInput, kernelResult))
        {
            return ValueTask.FromResult(
                new HybridEdgeLocalCurrentPaymentRuntimeResult(
                    HybridEdgeLocalCurrentPaymentDisposition.Incomplete,
                    "shared-payment-result-binding-mismatch",
                    kernelResult));
        }

        // Either finds no movement (not a drawer payment) or exactly one fully bound movement. Any
        // other shape stops finalization before a write is built.
        if (!TryGetAcceptedCashMovement(
                kernelInput,
                kernelResult,
                out var cashMovement,
                out var cashMovementReason))
        {
            return ValueTask.FromResult(
                new HybridEdgeLocalCurrentPaymentRuntimeResult(
                    HybridEdgeLocalCurrentPaymentDisposition.Incomplete,
                    cashMovementReason,
                    kernelResult));
        }

        // The write is built against the snapshot read during preparation, so the resulting
        // revision is that snapshot's revision plus one.
        if (!TryBuildAcceptedWrite(
                kernelInput,
                preparation.ReadFacts.Current,
                kernelResult,
                out var acceptedWrite,
                out var writeReason)
            || acceptedWrite is null)
        {
            return ValueTask.FromResult(
                new HybridEdgeLocalCurrentPaymentRuntimeResult(
                    HybridEdgeLocalCurrentPaymentDisposition.Incomplete,
                    writeReason,
                    kernelResult));
        }

        // The store may return no side effect, and that is reported as Incomplete instead of
        // returning Accepted without a write.
        var orderSideEffect = _currentOrderStore
            .CreateApplyAcceptedLocalCurrentTransactionalSideEffectV1(acceptedWrite);
        if (orderSideEffect is null)
        {
            return ValueTask.FromResult(
                new HybridEdgeLocalCurrentPaymentRuntimeResult(
                    HybridEdgeLocalCurrentPaymentDisposition.Incomplete,
                    "local-current-transactional-side-effect-missing",
                    kernelResult));
        }

        // For a drawer payment the order and cash effects are combined into one composite so that
        // both run in the same transaction.
        IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 acceptedSideEffect;
        if (cashMovement is null)
        {
            acceptedSideEffect = orderSideEffect;
        }
        else
        {
            var cashSideEffect = _cashMovementSideEffectFactory?.Create(
                kernelInput,
                kernelResult,
                cashMovement);

            if (cashSideEffect is null)
            {
                return ValueTask.FromResult(
                    new HybridEdgeLocalCurrentPaymentRuntimeResult(
                        HybridEdgeLocalCurrentPaymentDisposition.Incomplete,
                        "local-current-cash-transactional-side-effect-missing",
                        kernelResult));
            }

            acceptedSideEffect = new CompositeTransactionalSideEffectV1(
                orderSideEffect,
                cashSideEffect);
        }

        return ValueTask.FromResult(
            new HybridEdgeLocalCurrentPaymentRuntimeResult(
                HybridEdgeLocalCurrentPaymentDisposition.Accepted,
                null,
                kernelResult,
                acceptedWrite,
                acceptedSideEffect));
    }

    /// <summary>
    /// Runs two side effects in order on the same connection and transaction: the order write
    /// first, then the cash movement. If the first throws, the second is not started, and both
    /// share the caller's transaction outcome.
    /// </summary>
    private sealed class CompositeTransactionalSideEffectV1 :
        IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1
    {
        private readonly IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 _orderSideEffect;
        private readonly IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 _cashSideEffect;

        public CompositeTransactionalSideEffectV1(
            IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 orderSideEffect,
            IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 cashSideEffect)
        {
            _orderSideEffect = orderSideEffect;
            _cashSideEffect = cashSideEffect;
        }

        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeLocalCurrentOrderWriteContextV1 context,
            CancellationToken cancellationToken)
        {
            await _orderSideEffect
                .ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
            await _cashSideEffect
                .ApplyAsync(connection, transaction, context, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks the cash movement the kernel produced against the prepared cash state. A payment that
    /// does not enter the drawer must carry no movement intents and succeeds with a null movement.
    /// A drawer payment needs exactly one intent and a CashState, and every identity, version,
    /// amount, currency, direction and timestamp field must agree.
    /// </summary>
    private static bool TryGetAcceptedCashMovement(
        PosPaymentCreateLocalCurrentInput input,
        PosPaymentCreateResult result,
        out PosCashMovementIntent? movement,
        out string reason)
    {
        movement = null;
        reason = string.Empty;
        // Whether the payment enters the drawer is decided by PosPaymentDrawerImpact from the
        // payment type's drawer flag and whether the command is a courier collection.
        var entersDrawer = PosPaymentDrawerImpact.EntersDrawer(
            input.PaymentType.AffectsCashDrawer,
            input.CommandKind == PosPaymentCreateLocalCurrentCommandKind.CourierCollection);

        if (!entersDrawer)
        {
            if (!result.CashMovementIntents.IsDefaultOrEmpty)
            {
                reason = "local-current-non-cash-result-has-cash-movement";
                return false;
            }

            return true;
        }

        // Zero or several intents, a null intent or a missing cash state all count as incomplete
        // instead of picking one.
        if (result.CashMovementIntents.Length != 1
            || result.CashMovementIntents[0] is not { } candidate
            || input.CashState is not { } cashState)
        {
            reason = "local-current-cash-movement-incomplete";
            return false;
        }

        // The expected closing amount after capture, at two decimals. For example, closing 150.00
        // plus captured 25.50 gives 175.50, and the intent must move the shift version from, say,
        // 7 to exactly 8.
        var expectedAfter = decimal.Round(
            cashState.ExpectedClosingAmount + result.CapturedAmount,
            2,
            MidpointRounding.AwayFromZero);
        if (!string.Equals(
                candidate.PaymentStableSyncId,
                input.Command.PaymentStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                candidate.OrderStableSyncId,
                input.Command.OrderStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                candidate.RegisterStableSyncId,
                cashState.RegisterStableSyncId,
                StringComparison.Ordinal)
            || !string.Equals(
                candidate.CashShiftStableSyncId,
                cashState.CashShiftStableSyncId,
                StringComparison.Ordinal)
            || candidate.RegisterEpoch != cashState.RegisterEpoch
            || candidate.PreviousVersion != cashState.CashShiftVersion
            || candidate.ResultingVersion != cashState.CashShiftVersion + 1
            || candidate.PreviousExpectedClosingAmount != cashState.ExpectedClosingAmount
            || candidate.ResultingExpectedClosingAmount != expectedAfter
            || candidate.Amount != result.CapturedAmount
            || !string.Equals(candidate.CurrencyCode, input.Command.CurrencyCode, StringComparison.Ordinal)
            || !string.Equals(candidate.Direction, "Inflow", StringComparison.Ordinal)
            || candidate.OccurredAtUtc != input.Context.CreatedAtUtc)
        {
            reason = "local-current-cash-movement-binding-mismatch";
            return false;
        }

        movement = candidate;
        return true;
    }

    /// <summary>
    /// A request is routed here only when it is non-null and its CommandKind is a defined enum
    /// value; any undefined numeric value is NotHandled.
    /// </summary>
    private static bool IsSupportedRoute(HybridEdgeLocalCurrentPaymentRuntimeRequest? request)
    {
        return request is not null
            && Enum.IsDefined(request.CommandKind);
    }

    /// <summary>
    /// Validates the whole request before any read or kernel work. Revisions and versions must lie
    /// strictly between 0 and long.MaxValue so later +1 steps cannot overflow. The payment id must
    /// equal the operation id, and paid items must be at most 128 with unique ids and positive
    /// quantities. The actor must be authenticated, permission-verified and bound to the same
    /// business, node, device and user. The two nullable flags must have values because
    /// TryBuildKernelInput reads .Value on them.
    /// </summary>
    private static bool HasValidRequestShape(HybridEdgeLocalCurrentPaymentRuntimeRequest request)
    {
        var actor = request.Actor;
        var paymentType = request.PaymentType;

        return request.BusinessId > 0
            && HasCanonicalBoundedIdentity(request.NodeId, 128)
            && HasCanonicalDeviceIdentity(request.DeviceId)
            && IsCanonicalStableId(request.UserId)
            && IsCanonicalStableId(request.OperationId)
            && HasCanonicalIdempotencyKey(request.IdempotencyKey)
            && request.CreatedAtUtc != default
            && request.CreatedAtUtc.Offset == TimeSpan.Zero
            && IsCanonicalStableId(request.OrderStableSyncId)
            && request.ExpectedOrderVersion is > 0 and < long.MaxValue
            && request.ExpectedCurrentRevision is > 0 and < long.MaxValue
            && IsCanonicalStableId(request.PaymentStableSyncId)
            && string.Equals(
                request.PaymentStableSyncId,
                request.OperationId,
                StringComparison.Ordinal)
            && IsCanonicalStableId(request.PaymentTypeStableSyncId)
            && IsTry(request.CurrencyCode)
            && !request.PaidItems.IsDefault
            && request.PaidItems.Length <= 128
            && request.PaidItems.Select(item => item.OrderItemStableSyncId)
                .Distinct(StringComparer.Ordinal)
                .Count() == request.PaidItems.Length
            && request.PaidItems.All(item => item is not null
                && IsCanonicalStableId(item.OrderItemStableSyncId)
                && item.ExpectedItemVersion is > 0 and < long.MaxValue
                && item.Quantity > 0)
            && request.Policy is not null
            && request.PaymentType is not null
            && string.Equals(request.PaymentTypeStableSyncId, paymentType.PaymentTypeStableSyncId, StringComparison.Ordinal)
            && !paymentType.AllowedRevenueCenterStableSyncIds.IsDefault
            && request.HasCustomerOrOpenAccountLedgerHistory.HasValue
            && request.IsCourierCollection.HasValue
            && actor is not null
            && actor.BusinessId == request.BusinessId
            && string.Equals(actor.NodeId, request.NodeId, StringComparison.Ordinal)
            && string.Equals(actor.DeviceId, request.DeviceId, StringComparison.Ordinal)
            && string.Equals(actor.UserId, request.UserId, StringComparison.Ordinal)
            && actor.IsAuthenticated
            && actor.IsPaymentPermissionVerified
            && IsCanonicalStableId(actor.PermissionLeaseId)
            && IsValidAdvanceableEpoch(actor.AuthorizationFencingEpoch)
            && actor.RoleVersion > 0
            && (actor.UserScopeSha256 is null || HasCanonicalBoundedIdentity(actor.UserScopeSha256, 64));
    }

    /// <summary>
    /// Projects read facts into kernel input in dependency order: items, then payments, then
    /// refunds (which resolve against the projected payments), then return proofs (which check
    /// against the refunds). After that it builds the order base from the store. The snapshot hash
    /// is computed over the order with history flags and projected items applied, then stored on
    /// the order passed to the kernel.
    /// </summary>
    private static bool TryBuildKernelInput(
        HybridEdgeLocalCurrentPaymentRuntimeRequest request,
        LocalCurrentOrderReadResult readFacts,
        out PosPaymentCreateLocalCurrentInput? kernelInput,
        out string reason)
    {
        kernelInput = null;
        reason = "local-current-facts-incomplete";

        // Repeats the freshness conditions, because this method trusts only what it can see. The
        // observed revision, snapshot revision and expected revision must all agree, and both
        // ledgers must be Known and non-default.
        if (readFacts.Current is not { } current
            || readFacts.ObservedRevision != current.Revision
            || current.Revision != request.ExpectedCurrentRevision
            || readFacts.PaymentLedgerState != LocalCurrentOrderFactState.Known
            || readFacts.RefundLedgerState != LocalCurrentOrderFactState.Known
            || readFacts.PaymentLedger.IsDefault
            || readFacts.RefundLedger.IsDefault
            || current.OrderType is null
            || current.Items.IsDefault)
        {
            // When the payment ledger state is not Known, a non-empty store reason is passed
            // through. Every other failure here reports the generic incomplete code.
            reason = readFacts.PaymentLedgerState != LocalCurrentOrderFactState.Known
                ? (readFacts.Reason is { Length: > 0 } unknown
                    ? unknown
                    : "local-current-facts-incomplete")
                : "local-current-facts-incomplete";
            return false;
        }

        if (!TryProjectItems(
                current,
                out var orderItems,
                out var itemFacts,
                out reason))
        {
            return false;
        }

        // Any returned quantity on an item makes refund facts strict: TryProjectRefundLedger then
        // requires a resolved payment, a known refund kind and allocations for order or item
        // refunds.
        var hasReturnedItems = itemFacts.Any(item => item.ReturnedQuantity > 0);
        if (!TryProjectPaymentLedger(
                readFacts.PaymentLedger,
                readFacts.PaymentItemAllocations,
                request.CurrencyCode,
                out var paymentFacts,
                out var hasUnsupportedPaymentHistory,
                out reason)
            || !TryProjectRefundLedger(
                readFacts.RefundLedger,
                readFacts.RefundPaymentAllocations,
                request.CurrencyCode,
                paymentFacts,
                hasReturnedItems,
                out var refundFacts,
                out reason))
        {
            return false;
        }

        if (!TryValidateItemReturnFacts(
                readFacts.ItemReturnFacts,
                itemFacts,
                refundFacts,
                out var hasItemReturnFactsQualified,
                out reason))
        {
            return false;
        }
        // Returned quantities without a qualified proof collection are rejected even if each proof
        // row passed validation.
        if (hasReturnedItems && !hasItemReturnFactsQualified)
        {
            reason = "local-current-item-return-proof-missing";
            return false;
        }

        if (!LocalCurrentOrderStore.TryCreatePaymentProjection(
                readFacts,
                out var orderBase,
                out reason)
            || orderBase is null)
        {
            return false;
        }

        var hasRefundHistory = !refundFacts.IsEmpty;
        var preKernelOrder = orderBase with
        {
            HasPaymentHistory = !paymentFacts.IsEmpty,
            HasRefundHistory = hasRefundHistory,
            Items = orderItems
        };
        var order = preKernelOrder with
        {
            SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(preKernelOrder)
        };

        // The fixed strings and the null second argument are passed to the kernel context as they
        // stand. The scope hash and role version come from the actor already checked in
        // HasValidRequestShape.
        var executionContext = new PosKernelExecutionContext(
            request.BusinessId,
            null,
            request.NodeId,
            request.DeviceId,
            request.UserId,
            "pos-payment-create-kernel-v2",
            "payment-created-v1",
            "payment-create-snapshot-v1",
            request.OperationId,
            request.IdempotencyKey,
            request.CreatedAtUtc,
            request.Policy,
            request.Actor.UserScopeSha256,
            request.Actor.RoleVersion);
        var command = new PosPaymentCreateCommand(
            request.OrderStableSyncId,
            request.ExpectedOrderVersion,
            request.PaymentStableSyncId,
            request.PaymentTypeStableSyncId,
            request.Amount,
            request.CurrencyCode,
            request.Actor.PermissionLeaseId,
            request.Actor.AuthorizationFencingEpoch,
            request.PaidItems,
            request.PrintReceipt,
            request.CashRegisterClaim,
            request.ValueLedgerKind,
            request.ValueLedgerCustomerStableSyncId);

        // ExpectedCurrentRevision and current.Revision are passed separately although they were
        // just checked equal, so the kernel receives both. The two nullable flags are safe to read
        // because request shape validation requires values.
        kernelInput = new PosPaymentCreateLocalCurrentInput(
            request.CommandKind,
            executionContext,
            command,
            order,
            request.PaymentType,
            request.Actor,
            request.ExpectedCurrentRevision,
            current.Revision,
            itemFacts,
            paymentFacts,
            refundFacts,
            request.OrderRevenueCenterStableSyncId,
            request.CustomerStableSyncId,
            request.HasCustomerOrOpenAccountLedgerHistory.Value,
            request.IsCourierCollection.Value,
            hasUnsupportedPaymentHistory,
            request.RequiresReceiptSideEffect,
            request.CashState,
            hasItemReturnFactsQualified);
        return true;
    }

    /// <summary>
    /// Same projection as TryBuildKernelInput but without a request: the caller supplies the
    /// currency, and the pieces are returned separately rather than wrapped in kernel input. It
    /// does not compare against an expected revision, only the observed revision with the snapshot
    /// revision. On success the reason is set to empty.
    /// </summary>
    internal static bool TryProjectLocalCurrentFacts(
        LocalCurrentOrderReadResult readFacts,
        string currencyCode,
        out PosOpenOrderSnapshot order,
        out ImmutableArray<PosPaymentLocalCurrentItemFact> itemFacts,
        out ImmutableArray<PosPaymentLocalCurrentPaymentFact> paymentFacts,
        out ImmutableArray<PosPaymentLocalCurrentRefundFact> refundFacts,
        out bool hasUnsupportedPaymentHistory,
        out string reason)
    {
        order = null!;
        itemFacts = default;
        paymentFacts = default;
        refundFacts = default;
        hasUnsupportedPaymentHistory = false;
        reason = "local-current-facts-incomplete";

        if (readFacts.Current is not { } current
            || readFacts.ObservedRevision != current.Revision
            || readFacts.PaymentLedgerState != LocalCurrentOrderFactState.Known
            || readFacts.RefundLedgerState != LocalCurrentOrderFactState.Known
            || readFacts.PaymentLedger.IsDefault
            || readFacts.RefundLedger.IsDefault
            || current.OrderType is null
            || current.Items.IsDefault)
        {
            // A store reason is surfaced only when the payment ledger state is unknown; otherwise
            // the generic incomplete code stays.
            if (readFacts.PaymentLedgerState != LocalCurrentOrderFactState.Known
                && readFacts.Reason is { Length: > 0 } unknown)
            {
                reason = unknown;
            }
            return false;
        }

        if (!TryProjectItems(current, out var orderItems, out itemFacts, out reason))
        {
            return false;
        }

        var hasReturnedItems = itemFacts.Any(item => item.ReturnedQuantity > 0);
        if (!TryProjectPaymentLedger(
                readFacts.PaymentLedger,
                readFacts.PaymentItemAllocations,
                currencyCode,
                out paymentFacts,
                out hasUnsupportedPaymentHistory,
                out reason)
            || !TryProjectRefundLedger(
                readFacts.RefundLedger,
                readFacts.RefundPaymentAllocations,
                currencyCode,
                paymentFacts,
                hasReturnedItems,
                out refundFacts,
                out reason))
        {
            return false;
        }

        // The return-proof check and the qualified-collection rule are merged; the fallback sets
        // the proof-missing code only if the failing path left the reason empty.
        if (!TryValidateItemReturnFacts(
                readFacts.ItemReturnFacts,
                itemFacts,
                refundFacts,
                out var hasItemReturnFactsQualified,
                out reason)
            || (hasReturnedItems && !hasItemReturnFactsQualified))
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                reason = "local-current-item-return-proof-missing";
            }

            return false;
        }

        if (!LocalCurrentOrderStore.TryCreatePaymentProjection(
                readFacts,
                out var orderBase,
                out reason)
            || orderBase is null)
        {
            return false;
        }

        var preKernelOrder = orderBase with
        {
            HasPaymentHistory = !paymentFacts.IsEmpty,
            HasRefundHistory = !refundFacts.IsEmpty,
            Items = orderItems
        };
        order = preKernelOrder with
        {
            SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(preKernelOrder)
        };
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Builds the kernel item snapshots and the item facts in one pass, so both arrays have the
    /// same length and order as current.Items. Any item with a null entry, unknown returned
    /// quantity, default options, a revision outside 1..long.MaxValue-1 or an option missing a name
    /// fails the whole projection, leaving both outputs default.
    /// </summary>
    private static bool TryProjectItems(
        LocalCurrentOrderSnapshot current,
        out ImmutableArray<PosOpenOrderItemSnapshot> orderItems,
        out ImmutableArray<PosPaymentLocalCurrentItemFact> itemFacts,
        out string reason)
    {
        var orderItemBuilder = ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(current.Items.Length);
        var factBuilder = ImmutableArray.CreateBuilder<PosPaymentLocalCurrentItemFact>(current.Items.Length);
        reason = "local-current-item-facts-incomplete";

        foreach (var item in current.Items)
        {
            if (item is null
                || item.ReturnedQuantity is null
                || item.SelectedOptions.IsDefault
                || item.Revision is <= 0 or long.MaxValue)
            {
                orderItems = default;
                itemFacts = default;
                return false;
            }

            // Option names are required because the kernel snapshot stores them non-null; the
            // null-forgiving operators below rely on this check.
            if (item.SelectedOptions.Any(option => option.OptionGroupName is null || option.OptionName is null))
            {
                orderItems = default;
                itemFacts = default;
                return false;
            }

            var selectedOptions = item.SelectedOptions
                .Select(option => new PosOrderCreateSelectedOptionResult(
                    option.OptionGroupStableSyncId,
                    option.OptionGroupName!,
                    option.OptionStableSyncId,
                    option.OptionName!,
                    option.PriceDelta))
                .ToImmutableArray();
            orderItemBuilder.Add(new PosOpenOrderItemSnapshot(
                item.OrderItemStableSyncId,
                item.Quantity,
                item.QuantityPaid,
                item.TotalPrice,
                item.Status,
                item.PreparationStatus,
                item.IsPreparationWorkflowBypassed,
                item.ProductStableSyncId,
                item.ProductName,
                item.VariantStableSyncId,
                item.VariantName,
                selectedOptions,
                item.UnitPrice,
                item.OptionsExtraPerUnit,
                item.Notes,
                item.CreatedAtUtc,
                item.MenuStableSyncId,
                item.ExtraChargePerUnit,
                item.Revision,
                item.MenuItemSyncId,
                item.MenuItemInstanceIndex,
                item.MenuInstance,
                item.MenuItemSelectionType,
                item.MenuChoiceGroupName,
                item.Complimentary,
                item.TaxPercentage,
                item.IsHeld,
                item.FiredAtUtc));
            factBuilder.Add(new PosPaymentLocalCurrentItemFact(
                item.OrderItemStableSyncId,
                item.Revision,
                item.Quantity,
                item.QuantityPaid,
                item.ReturnedQuantity));
        }

        orderItems = orderItemBuilder.ToImmutable();
        itemFacts = factBuilder.ToImmutable();
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Chooses where a payment's item allocations come from. When the read carries a top-level
    /// allocation list, only rows whose payment id matches are used, even if none match and the
    /// result is empty. Otherwise the payment's own embedded allocations are used. A default result
    /// means neither source exists, and the caller rejects both default and empty.
    /// </summary>
    private static ImmutableArray<PaymentAllocationSource> ResolvePaymentAllocations(
        LocalCurrentOrderPaymentLedgerFact payment,
        ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact> allocationSource)
    {
        if (!allocationSource.IsDefault)
        {
            return allocationSource
                .Where(allocation =>
                    string.Equals(
                        allocation.PaymentStableSyncId,
                        payment.PaymentStableSyncId,
                        StringComparison.Ordinal))
                .Select(allocation => new PaymentAllocationSource(
                    allocation.AllocationStableSyncId,
                    allocation.OrderItemStableSyncId,
                    allocation.AllocatedAmount,
                    allocation.AllocatedQuantity,
                    allocation.OccurredAtUtc,
                    allocation.SourceKind,
                    allocation.SourceOperationId,
                    allocation.HistoricalIdentity))
                .ToImmutableArray();
        }

        if (payment.ItemAllocations.IsDefault)
        {
            return default;
        }

        return payment.ItemAllocations
            .Select(allocation => new PaymentAllocationSource(
                allocation.AllocationStableSyncId,
                allocation.OrderItemStableSyncId,
                allocation.AllocatedAmount,
                allocation.AllocatedQuantity,
                allocation.OccurredAtUtc,
                allocation.SourceKind,
                allocation.SourceOperationId,
                allocation.HistoricalIdentity))
            .ToImmutableArray();
    }

    /// <summary>
    /// Validates one payment's allocations and sums them into the captured amount. Each row must
    /// have the same source kind as the payment, a unique id, a positive two-decimal amount and a
    /// UTC timestamp. Operation and historical identity fall back to the payment's values. The
    /// total must be positive and no more than the payment amount: on a 50.00 payment, 20.00 +
    /// 25.00 gives 45.00 captured, while 30.00 + 25.00 fails.
    /// </summary>
    private static bool TryProjectPaymentAllocations(
        ImmutableArray<PaymentAllocationSource> source,
        LocalCurrentOrderPaymentLedgerFact payment,
        PosPaymentLocalCurrentSourceKind sourceKind,
        string? historicalIdentity,
        string currencyCode,
        out ImmutableArray<PosPaymentLocalCurrentPaymentItemAllocation> allocations,
        out decimal capturedAmount)
    {
        var builder = ImmutableArray.CreateBuilder<PosPaymentLocalCurrentPaymentItemAllocation>(source.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        capturedAmount = 0m;
        foreach (var allocation in source)
        {
            if (!TryMapSourceKind(allocation.SourceKind, out var allocationSourceKind)
                || allocationSourceKind != sourceKind
                || !HasCanonicalBoundedIdentity(allocation.AllocationStableSyncId, 160)
                || !IsValidMoney(allocation.AllocatedAmount)
                || allocation.AllocatedAmount <= 0
                || allocation.OccurredAtUtc == default
                || allocation.OccurredAtUtc.Offset != TimeSpan.Zero
                || !seen.Add(allocation.AllocationStableSyncId))
            {
                allocations = default;
                return false;
            }

            // A row without its own operation id inherits the payment's, and historical rows
            // inherit the payment's canonical historical identity.
            var resultOperationId = allocation.SourceOperationId
                ?? payment.SourceOperationId;
            var resultHistoricalIdentity = allocationSourceKind == PosPaymentLocalCurrentSourceKind.Historical
                ? allocation.HistoricalIdentity ?? historicalIdentity
                : null;
            // Local rows need a bounded operation id and no historical identity. Historical rows
            // need a bounded historical identity, and an operation id is optional but must be
            // bounded when present.
            if ((allocationSourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted
                    && (!HasCanonicalBoundedIdentity(resultOperationId, 160) || resultHistoricalIdentity is not null))
                || (allocationSourceKind == PosPaymentLocalCurrentSourceKind.Historical
                    && ((resultOperationId is not null && !HasCanonicalBoundedIdentity(resultOperationId, 160))
                        || !HasCanonicalBoundedIdentity(resultHistoricalIdentity, 160))))
            {
                allocations = default;
                return false;
            }

            capturedAmount += allocation.AllocatedAmount;
            builder.Add(new PosPaymentLocalCurrentPaymentItemAllocation(
                allocation.AllocationStableSyncId,
                allocation.OrderItemStableSyncId,
                allocation.AllocatedAmount,
                allocationSourceKind == PosPaymentLocalCurrentSourceKind.Historical
                    && allocation.AllocatedQuantity == 0m
                    ? null
                    : allocation.AllocatedQuantity,
                allocation.OccurredAtUtc,
                resultOperationId,
                resultHistoricalIdentity,
                allocationSourceKind));
        }

        if (capturedAmount <= 0m
            || !IsValidMoney(capturedAmount)
            || capturedAmount > payment.Amount)
        {
            allocations = default;
            return false;
        }

        allocations = builder.ToImmutable();
        return true;
    }

    /// <summary>
    /// Same source choice as ResolvePaymentAllocations but for refund-to-payment allocations, keyed
    /// by refund id: the top-level list wins when present, else the refund's embedded list, else
    /// default.
    /// </summary>
    private static ImmutableArray<RefundAllocationSource> ResolveRefundAllocations(
        LocalCurrentOrderRefundLedgerFact refund,
        ImmutableArray<LocalCurrentOrderRefundPaymentAllocationFact> allocationSource)
    {
        if (!allocationSource.IsDefault)
        {
            return allocationSource
                .Where(allocation =>
                    string.Equals(
                        allocation.RefundStableSyncId,
                        refund.RefundStableSyncId,
                        StringComparison.Ordinal))
                .Select(allocation => new RefundAllocationSource(
                    allocation.AllocationStableSyncId,
                    allocation.PaymentStableSyncId,
                    allocation.AllocatedAmount,
                    allocation.OccurredAtUtc,
                    allocation.SourceKind,
                    allocation.SourceOperationId,
                    allocation.HistoricalIdentity))
                .ToImmutableArray();
        }

        if (refund.PaymentAllocations.IsDefault)
        {
            return default;
        }

        return refund.PaymentAllocations
            .Select(allocation => new RefundAllocationSource(
                allocation.AllocationStableSyncId,
                allocation.PaymentStableSyncId,
                allocation.AllocatedAmount,
                allocation.OccurredAtUtc,
                allocation.SourceKind,
                allocation.SourceOperationId,
                allocation.HistoricalIdentity))
            .ToImmutableArray();
    }

    /// <summary>
    /// Validates one refund's payment allocations, using the same identity and money rules as
    /// payment allocations. Each row must also point at a payment present in the projected payment
    /// facts. It returns false when the sum is zero or not valid money. The caller additionally
    /// requires the sum to equal the refund amount exactly.
    /// </summary>
    private static bool TryProjectRefundAllocations(
        ImmutableArray<RefundAllocationSource> source,
        LocalCurrentOrderRefundLedgerFact refund,
        PosPaymentLocalCurrentSourceKind sourceKind,
        string? historicalIdentity,
        ImmutableArray<PosPaymentLocalCurrentPaymentFact> payments,
        string currencyCode,
        out ImmutableArray<PosPaymentLocalCurrentRefundPaymentAllocation> allocations,
        out decimal allocatedAmount)
    {
        var builder = ImmutableArray.CreateBuilder<PosPaymentLocalCurrentRefundPaymentAllocation>(source.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        allocatedAmount = 0m;
        foreach (var allocation in source)
        {
            if (!TryMapSourceKind(allocation.SourceKind, out var allocationSourceKind)
                || allocationSourceKind != sourceKind
                || !HasCanonicalBoundedIdentity(allocation.AllocationStableSyncId, 160)
                || !HasCanonicalBoundedIdentity(allocation.PaymentStableSyncId, 160)
                || payments.All(payment => !string.Equals(
                    payment.PaymentStableSyncId,
                    allocation.PaymentStableSyncId,
                    StringComparison.Ordinal))
                || !IsValidMoney(allocation.AllocatedAmount)
                || allocation.AllocatedAmount <= 0
                || allocation.OccurredAtUtc == default
                || allocation.OccurredAtUtc.Offset != TimeSpan.Zero
                || !seen.Add(allocation.AllocationStableSyncId))
            {
                allocations = default;
                return false;
            }

            // Operation id falls back to the refund's, and historical rows fall back to the
            // refund's canonical historical identity.
            var resultOperationId = allocation.SourceOperationId
                ?? refund.SourceOperationId;
            var resultHistoricalIdentity = allocationSourceKind == PosPaymentLocalCurrentSourceKind.Historical
                ? allocation.HistoricalIdentity ?? historicalIdentity
                : null;
            if ((allocationSourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted
                    && (!HasCanonicalBoundedIdentity(resultOperationId, 160) || resultHistoricalIdentity is not null))
                || (allocationSourceKind == PosPaymentLocalCurrentSourceKind.Historical
                    && ((resultOperationId is not null && !HasCanonicalBoundedIdentity(resultOperationId, 160))
                        || !HasCanonicalBoundedIdentity(resultHistoricalIdentity, 160))))
            {
                allocations = default;
                return false;
            }

            allocatedAmount += allocation.AllocatedAmount;
            builder.Add(new PosPaymentLocalCurrentRefundPaymentAllocation(
                allocation.AllocationStableSyncId,
                refund.RefundStableSyncId,
                allocation.PaymentStableSyncId,
                allocation.AllocatedAmount,
                allocation.OccurredAtUtc,
                resultOperationId,
                resultHistoricalIdentity,
                allocationSourceKind));
        }

        allocations = builder.ToImmutable();
        return allocatedAmount > 0m && IsValidMoney(allocatedAmount);
    }

    /// <summary>
    /// Lookup priority is stable id, then historical identity, then operation id, and only the
    /// first supplied key is tried. When a historical identity is given, an operation id is ignored
    /// even if no payment matches the historical identity.
    /// </summary>
    private static PosPaymentLocalCurrentPaymentFact? FindPaymentSource(
        ImmutableArray<PosPaymentLocalCurrentPaymentFact> payments,
        string? stableSyncId,
        string? operationId,
        string? historicalIdentity)
    {
        if (stableSyncId is not null)
        {
            return payments.FirstOrDefault(payment =>
                string.Equals(payment.PaymentStableSyncId, stableSyncId, StringComparison.Ordinal));
        }

        if (historicalIdentity is not null)
        {
            return payments.FirstOrDefault(payment =>
                string.Equals(payment.HistoricalIdentity, historicalIdentity, StringComparison.Ordinal));
        }

        return operationId is null
            ? null
            : payments.FirstOrDefault(payment =>
                string.Equals(payment.SourceOperationId, operationId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Only the exact string "local-operation" maps to LocalAccepted. Values that
    /// LocalCurrentOrderSourceKinds classifies as historical, and that fit 160 characters without
    /// padding or control characters, map to Historical. Anything else, including case variants,
    /// fails.
    /// </summary>
    private static bool TryMapSourceKind(
        string value,
        out PosPaymentLocalCurrentSourceKind sourceKind)
    {
        if (string.Equals(value, "local-operation", StringComparison.Ordinal))
        {
            sourceKind = PosPaymentLocalCurrentSourceKind.LocalAccepted;
            return true;
        }

        if (LocalCurrentOrderSourceKinds.IsHistorical(value)
            && HasCanonicalBoundedIdentity(value, 160))
        {
            sourceKind = PosPaymentLocalCurrentSourceKind.Historical;
            return true;
        }

        sourceKind = default;
        return false;
    }

    /// <summary>
    /// Checks return proofs against item returned quantities. With no returned items, any proof row
    /// is drift. With returned items, proofs are required and each must be valid, unique, tied to a
    /// returned item and to an Order or Item refund. Proofs are summed per item, and the sums must
    /// match every item exactly. For example, item A returned 2 with proofs 1 and 1 passes, while a
    /// single proof of 1 is drift.
    /// </summary>
    private static bool TryValidateItemReturnFacts(
        ImmutableArray<LocalCurrentOrderItemReturnFact> source,
        ImmutableArray<PosPaymentLocalCurrentItemFact> itemFacts,
        ImmutableArray<PosPaymentLocalCurrentRefundFact> refundFacts,
        out bool hasQualifiedItemReturnCollection,
        out string reason)
    {
        hasQualifiedItemReturnCollection = false;
        reason = string.Empty;
        var itemsWithReturns = itemFacts
            .Where(item => item.ReturnedQuantity > 0)
            .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);

        if (itemsWithReturns.Count == 0)
        {
            if (!source.IsDefault && !source.IsEmpty)
            {
                reason = "local-current-item-return-facts-drift";
                return false;
            }

            return true;
        }

        if (source.IsDefault || source.IsEmpty)
        {
            reason = "local-current-item-return-proof-missing";
            return false;
        }

        // Refund ids are unique at this point because TryProjectRefundLedger rejects duplicate
        // refund ids, so keying by id loses nothing.
        var refundsById = refundFacts.ToDictionary(
            refund => refund.RefundStableSyncId,
            StringComparer.Ordinal);
        var seenReturnIds = new HashSet<string>(StringComparer.Ordinal);
        var returnedByItem = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var proof in source)
        {
            if (!TryMapSourceKind(proof.SourceKind, out var sourceKind)
                || !HasCanonicalBoundedIdentity(proof.ReturnStableSyncId, 160)
                || !HasCanonicalBoundedIdentity(proof.RefundStableSyncId, 160)
                || !HasCanonicalBoundedIdentity(proof.OrderItemStableSyncId, 160)
                || !itemsWithReturns.TryGetValue(proof.OrderItemStableSyncId, out var item)
                || !refundsById.TryGetValue(proof.RefundStableSyncId, out var refund)
                || !seenReturnIds.Add(proof.ReturnStableSyncId)
                || proof.ReturnedQuantity <= 0m
                || proof.ReturnedQuantity > item.QuantityPaid
                || !HasValidQuantityScale(proof.ReturnedQuantity)
                || proof.OccurredAtUtc == default
                || proof.OccurredAtUtc.Offset != TimeSpan.Zero
                || refund.RefundKind is not (
                    PosPaymentLocalCurrentRefundKind.Order
                    or PosPaymentLocalCurrentRefundKind.Item))
            {
                reason = "local-current-item-return-proof-invalid";
                return false;
            }

            // Local proofs inherit the refund's operation id and historical proofs inherit the
            // refund's historical identity. The other identity is forced to null, so each kind
            // carries only its own key.
            var resultOperationId = sourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted
                ? proof.SourceOperationId ?? refund.SourceOperationId
                : null;
            var resultHistoricalIdentity = sourceKind == PosPaymentLocalCurrentSourceKind.Historical
                ? proof.HistoricalIdentity ?? refund.HistoricalIdentity
                : null;
            if ((sourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted
                    && (!HasCanonicalBoundedIdentity(resultOperationId, 160)
                        || resultHistoricalIdentity is not null))
                || (sourceKind == PosPaymentLocalCurrentSourceKind.Historical
                    && ((resultOperationId is not null && !HasCanonicalBoundedIdentity(resultOperationId, 160))
                        || !HasCanonicalBoundedIdentity(resultHistoricalIdentity, 160)))
                || (proof.ResultSha256 is not null && !IsLowercaseSha256(proof.ResultSha256)))
            {
                reason = "local-current-item-return-proof-invalid";
                return false;
            }

            returnedByItem[proof.OrderItemStableSyncId] = returnedByItem.TryGetValue(
                    proof.OrderItemStableSyncId,
                    out var existing)
                ? existing + proof.ReturnedQuantity
                : proof.ReturnedQuantity;
        }

        // Equal counts plus the per-item comparison mean every returned item is fully covered;
        // proofs for items without returns were already rejected above.
        if (returnedByItem.Count != itemsWithReturns.Count
            || itemsWithReturns.Any(pair =>
                !returnedByItem.TryGetValue(pair.Key, out var returned)
                || returned != pair.Value.ReturnedQuantity))
        {
            reason = "local-current-item-return-proof-drift";
            return false;
        }

        hasQualifiedItemReturnCollection = true;
        return true;
    }

    /// <summary>
    /// Validates and projects every payment row, failing the whole ledger on the first bad row.
    /// Enum strings are parsed case-sensitively and then checked with IsDefined, so numeric strings
    /// naming undefined values are rejected. Tendered and Reversed lifecycles are not accepted
    /// here. Local rows must have unique operation ids, a valid idempotency key and a lowercase
    /// SHA-256 result. Historical rows take their canonical identity from HistoricalIdentity or,
    /// failing that, the payment id.
    /// </summary>
    private static bool TryProjectPaymentLedger(
        ImmutableArray<LocalCurrentOrderPaymentLedgerFact> source,
        ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact> allocationSource,
        string currencyCode,
        out ImmutableArray<PosPaymentLocalCurrentPaymentFact> paymentFacts,
        out bool hasUnsupportedPaymentHistory,
        out string reason)
    {
        var builder = ImmutableArray.CreateBuilder<PosPaymentLocalCurrentPaymentFact>(source.Length);
        var paymentIds = new HashSet<string>(StringComparer.Ordinal);
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        hasUnsupportedPaymentHistory = false;
        reason = "local-current-payment-ledger-incomplete";
        foreach (var payment in source)
        {
            if (payment is null
                || !TryMapSourceKind(payment.SourceKind, out var sourceKind)
                || !HasCanonicalBoundedIdentity(payment.PaymentStableSyncId, 160)
                || !HasCanonicalBoundedIdentity(payment.PaymentTypeStableSyncId, 160)
                || !IsCanonicalStableId(payment.PaymentTypeStableSyncId)
                || !IsValidMoney(payment.Amount)
                || payment.Amount <= 0
                || !string.Equals(payment.CurrencyCode, currencyCode, StringComparison.Ordinal)
                || !HasCanonicalBoundedIdentity(payment.Status, 128)
                || payment.OccurredAtUtc == default
                || payment.OccurredAtUtc.Offset != TimeSpan.Zero
                || payment.TenderCategory is null
                || !Enum.TryParse<PosPaymentTenderCategory>(
                    payment.TenderCategory,
                    ignoreCase: false,
                    out var tenderCategory)
                || !Enum.IsDefined(tenderCategory)
                || payment.CollectionMode is null
                || !Enum.TryParse<PosPaymentCollectionMode>(
                    payment.CollectionMode,
                    ignoreCase: false,
                    out var collectionMode)
                || !Enum.IsDefined(collectionMode)
                || !Enum.IsDefined(payment.Lifecycle)
                || payment.Lifecycle is LocalCurrentOrderPaymentLifecycle.Tendered
                    or LocalCurrentOrderPaymentLifecycle.Reversed
                || !paymentIds.Add(payment.PaymentStableSyncId))
            {
                paymentFacts = default;
                return false;
            }

            var historicalCanonicalIdentity = sourceKind == PosPaymentLocalCurrentSourceKind.Historical
                ? payment.HistoricalIdentity ?? payment.PaymentStableSyncId
                : null;
            var resultOperationId = sourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted
                ? payment.SourceOperationId
                : payment.SourceOperationId;
            if ((sourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted
                    && (!HasCanonicalBoundedIdentity(resultOperationId, 160)
                        || !operationIds.Add(resultOperationId!)
                        || payment.HistoricalIdentity is not null
                        || !HasCanonicalIdempotencyKey(payment.IdempotencyKey)
                        || !IsLowercaseSha256(payment.ResultSha256)))
                || (sourceKind == PosPaymentLocalCurrentSourceKind.Historical
                    && ((resultOperationId is not null && !HasCanonicalBoundedIdentity(resultOperationId, 160))
                        || !HasCanonicalBoundedIdentity(historicalCanonicalIdentity, 160)
                        || (payment.IdempotencyKey is not null && !HasCanonicalIdempotencyKey(payment.IdempotencyKey))
                        || (payment.ResultSha256 is not null && !IsLowercaseSha256(payment.ResultSha256)))))
            {
                paymentFacts = default;
                return false;
            }

            var paymentAllocationSource = ResolvePaymentAllocations(payment, allocationSource);
            // A payment with no allocation rows cannot be projected, so item allocation is
            // mandatory for every recorded payment.
            if (paymentAllocationSource.IsDefault
                || paymentAllocationSource.IsEmpty
                || !TryProjectPaymentAllocations(
                    paymentAllocationSource,
                    payment,
                    sourceKind,
                    historicalCanonicalIdentity,
                    currencyCode,
                    out var allocations,
                    out var capturedAmount))
            {
                reason = "local-current-payment-item-allocation-incomplete";
                paymentFacts = default;
                return false;
            }

            // Any payment whose collection mode is not ManualExternalRecord marks the history as
            // unsupported. The flag is passed to the kernel; projection still succeeds.
            if (collectionMode != PosPaymentCollectionMode.ManualExternalRecord)
            {
                hasUnsupportedPaymentHistory = true;
            }

            builder.Add(new PosPaymentLocalCurrentPaymentFact(
                payment.PaymentStableSyncId,
                resultOperationId,
                payment.PaymentTypeStableSyncId,
                payment.Amount,
                payment.CurrencyCode,
                payment.Status,
                payment.OccurredAtUtc,
                tenderCategory.ToString(),
                collectionMode.ToString(),
                payment.IdempotencyKey,
                payment.ResultSha256,
                sourceKind,
                historicalCanonicalIdentity,
                payment.Amount,
                capturedAmount,
                allocations,
                payment.Lifecycle));
        }

        paymentFacts = builder.ToImmutable();
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Validates and projects every refund row. When requireQualifiedRefundFacts is true (the order
    /// has returned items), each refund must resolve its source payment and have a known kind, and
    /// Order or Item refunds must carry allocations. Supplied allocations must sum exactly to the
    /// refund amount. Without allocations, a completed historical reversal of a fully matching
    /// payment gets one synthesized allocation.
    /// </summary>
    private static bool TryProjectRefundLedger(
        ImmutableArray<LocalCurrentOrderRefundLedgerFact> source,
        ImmutableArray<LocalCurrentOrderRefundPaymentAllocationFact> allocationSource,
        string currencyCode,
        ImmutableArray<PosPaymentLocalCurrentPaymentFact> payments,
        bool requireQualifiedRefundFacts,
        out ImmutableArray<PosPaymentLocalCurrentRefundFact> refundFacts,
        out string reason)
    {
        var builder = ImmutableArray.CreateBuilder<PosPaymentLocalCurrentRefundFact>(source.Length);
        var refundIds = new HashSet<string>(StringComparer.Ordinal);
        var sourceOperationIds = new HashSet<string>(StringComparer.Ordinal);
        reason = "local-current-refund-ledger-incomplete";
        foreach (var refund in source)
        {
            if (refund is null
                || !TryMapSourceKind(refund.SourceKind, out var sourceKind)
                || !HasCanonicalBoundedIdentity(refund.RefundStableSyncId, 160)
                || !IsValidMoney(refund.Amount)
                || refund.Amount <= 0
                || !string.Equals(refund.CurrencyCode, currencyCode, StringComparison.Ordinal)
                || !HasCanonicalBoundedIdentity(refund.Status, 128)
                || refund.OccurredAtUtc == default
                || refund.OccurredAtUtc.Offset != TimeSpan.Zero
                || !refundIds.Add(refund.RefundStableSyncId))
            {
                refundFacts = default;
                return false;
            }

            var historicalCanonicalIdentity = sourceKind == PosPaymentLocalCurrentSourceKind.Historical
                ? refund.HistoricalIdentity ?? refund.RefundStableSyncId
                : null;
            var resultOperationId = sourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted
                ? refund.SourceOperationId
                : refund.SourceOperationId;
            if ((sourceKind == PosPaymentLocalCurrentSourceKind.LocalAccepted
                    && (!HasCanonicalBoundedIdentity(resultOperationId, 160)
                        || !sourceOperationIds.Add(resultOperationId!)
                        || refund.HistoricalIdentity is not null
                        || (refund.IdempotencyKey is not null && !HasCanonicalIdempotencyKey(refund.IdempotencyKey))
                        || (refund.ResultSha256 is not null && !IsLowercaseSha256(refund.ResultSha256))))
                || (sourceKind == PosPaymentLocalCurrentSourceKind.Historical
                    && ((resultOperationId is not null && !HasCanonicalBoundedIdentity(resultOperationId, 160))
                        || !HasCanonicalBoundedIdentity(historicalCanonicalIdentity, 160)
                        || (refund.IdempotencyKey is not null && !HasCanonicalIdempotencyKey(refund.IdempotencyKey))
                        || (refund.ResultSha256 is not null && !IsLowercaseSha256(refund.ResultSha256)))))
            {
                refundFacts = default;
                return false;
            }

            // Refunds name their payment only by historical identity or operation id; the
            // stable-id argument is always null here.
            var paymentSource = FindPaymentSource(
                payments,
                null,
                refund.PaymentSourceOperationId,
                refund.PaymentHistoricalIdentity);
            // A refund that names a payment which cannot be found always fails, and under strict
            // facts a refund naming no payment fails too.
            if (paymentSource is null
                && (requireQualifiedRefundFacts
                    || refund.PaymentSourceOperationId is not null
                    || refund.PaymentHistoricalIdentity is not null))
            {
                refundFacts = default;
                return false;
            }

            PosPaymentLocalCurrentRefundKind? refundKind = null;
            // The refund kind is converted between the two enums by name, so a store kind with no
            // same-named kernel kind fails. Unknown stays null unless strict facts are required.
            if (refund.RefundKind != LocalCurrentOrderRefundKind.Unknown)
            {
                if (!Enum.IsDefined(refund.RefundKind)
                    || !Enum.TryParse<PosPaymentLocalCurrentRefundKind>(
                        refund.RefundKind.ToString(),
                        ignoreCase: false,
                        out var parsedRefundKind))
                {
                    refundFacts = default;
                    return false;
                }

                refundKind = parsedRefundKind;
            }
            else if (requireQualifiedRefundFacts)
            {
                refundFacts = default;
                return false;
            }

            // Allocations are mandatory only under strict facts and only for Order and Item kinds;
            // other kinds may proceed without them.
            var requiresAllocation = requireQualifiedRefundFacts
                && refundKind is PosPaymentLocalCurrentRefundKind.Order
                    or PosPaymentLocalCurrentRefundKind.Item;
            var refundAllocationSource = ResolveRefundAllocations(refund, allocationSource);
            ImmutableArray<PosPaymentLocalCurrentRefundPaymentAllocation> allocations = default;
            if (!refundAllocationSource.IsDefault && !refundAllocationSource.IsEmpty)
            {
                if (!TryProjectRefundAllocations(
                        refundAllocationSource,
                        refund,
                        sourceKind,
                        historicalCanonicalIdentity,
                        payments,
                        currencyCode,
                        out allocations,
                        out var allocatedAmount)
                    || allocatedAmount != refund.Amount)
                {
                    refundFacts = default;
                    return false;
                }
            }
            else
            {
                if (requiresAllocation)
                {
                    refundFacts = default;
                    return false;
                }

                // When no allocations exist, a historical reversal may still bind to its payment;
                // any other refund keeps default allocations.
                if (TryBindHistoricalReversal(
                        refund,
                        sourceKind,
                        refundKind,
                        historicalCanonicalIdentity,
                        paymentSource,
                        out var reversalAllocation))
                {
                    allocations = [reversalAllocation];
                }
            }

            // The payment operation id prefers the resolved payment's value over the refund's own
            // reference, and the same applies to the historical identity.
            builder.Add(new PosPaymentLocalCurrentRefundFact(
                refund.RefundStableSyncId,
                resultOperationId,
                paymentSource?.SourceOperationId ?? refund.PaymentSourceOperationId,
                refund.Amount,
                refund.CurrencyCode,
                refund.Status,
                refund.OccurredAtUtc,
                refund.Reason,
                refund.IdempotencyKey,
                refund.ResultSha256,
                sourceKind,
                refundKind,
                historicalCanonicalIdentity,
                paymentSource?.PaymentStableSyncId,
                paymentSource?.HistoricalIdentity ?? refund.PaymentHistoricalIdentity,
                allocations));
        }

        refundFacts = builder.ToImmutable();
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Synthesizes a refund allocation only for a Historical refund of kind Reversal with status
    /// exactly "Completed". It also needs a canonical historical identity and a resolved payment
    /// whose captured amount and currency equal the refund's. The allocation id joins the
    /// historical identity and payment id with a colon, and it covers the full refund amount.
    /// </summary>
    private static bool TryBindHistoricalReversal(
        LocalCurrentOrderRefundLedgerFact refund,
        PosPaymentLocalCurrentSourceKind sourceKind,
        PosPaymentLocalCurrentRefundKind? refundKind,
        string? historicalIdentity,
        PosPaymentLocalCurrentPaymentFact? payment,
        out PosPaymentLocalCurrentRefundPaymentAllocation allocation)
    {
        allocation = null!;
        if (sourceKind != PosPaymentLocalCurrentSourceKind.Historical
            || refundKind != PosPaymentLocalCurrentRefundKind.Reversal
            || historicalIdentity is null
            || payment is null
            || refund.Status != "Completed"
            || payment.CapturedAmount != refund.Amount
            || payment.CurrencyCode != refund.CurrencyCode)
        {
            return false;
        }

        allocation = new PosPaymentLocalCurrentRefundPaymentAllocation(
            historicalIdentity + ":" + payment.PaymentStableSyncId,
            refund.RefundStableSyncId,
            payment.PaymentStableSyncId,
            refund.Amount,
            refund.OccurredAtUtc,
            null,
            historicalIdentity,
            PosPaymentLocalCurrentSourceKind.Historical);
        return true;
    }

    /// <summary>
    /// Proves a kernel result belongs to the prepared input. The command and pre-state hashes are
    /// recomputed from the input, the result hash must be 64 lowercase hex characters, and the
    /// order version must step by exactly one. The amounts must mirror the resulting order. Exactly
    /// one payment intent must echo the command's ids, amount, currency, operation id and
    /// idempotency key.
    /// </summary>
    private static bool HasAcceptedResultBinding(
        PosPaymentCreateLocalCurrentInput input,
        PosPaymentCreateResult result)
    {
        var expectedOrder = result.ResultingOrder;
        var expectedCommandSha = PosPaymentCreateKernel.ComputeLocalCurrentCommandSha256(input);
        var expectedPreStateSha = PosPaymentCreateKernel.ComputeLocalCurrentPreStateSha256(input);
        return expectedOrder is not null
            && result.ResultSha256 is { Length: 64 } resultSha
            && IsLowercaseSha256(result.ResultSha256)
            && result.CommandSha256 == expectedCommandSha
            && result.PreStateSha256 == expectedPreStateSha
            && result.OrderStableSyncId == input.Command.OrderStableSyncId
            && result.PaymentStableSyncId == input.Command.PaymentStableSyncId
            && result.PreviousOrderVersion == input.Order.Version
            && result.ResultingOrderVersion == input.Order.Version + 1
            && expectedOrder.Version == result.ResultingOrderVersion
            && result.AmountPaid == expectedOrder.AmountPaid
            && result.AmountDue == expectedOrder.AmountDue
            && result.ChangeAmount == expectedOrder.ChangeAmount
            && result.PaymentIntents.Length == 1
            && result.PaymentIntents[0] is var intent
            && intent.PaymentStableSyncId == input.Command.PaymentStableSyncId
            && intent.OrderStableSyncId == input.Command.OrderStableSyncId
            && intent.PaymentTypeStableSyncId == input.Command.PaymentTypeStableSyncId
            && intent.Amount == input.Command.Amount
            && intent.CurrencyCode == input.Command.CurrencyCode
            && intent.ResultingOrderVersion == result.ResultingOrderVersion
            && intent.SourceOperationId == input.Context.OperationId
            && intent.IdempotencyKey == input.Context.IdempotencyKey;
    }

    /// <summary>
    /// Adapter form of the write builder. The key comes from the execution context; NodeId was
    /// validated non-empty in HasValidRequestShape. The existing allocations come from the payment
    /// and refund facts already projected into the kernel input.
    /// </summary>
    private static bool TryBuildAcceptedWrite(
        PosPaymentCreateLocalCurrentInput input,
        LocalCurrentOrderSnapshot current,
        PosPaymentCreateResult result,
        out LocalCurrentOrderAcceptedWrite? acceptedWrite,
        out string reason)
    {
        var existingByItem = ResolveExistingPaymentAllocationAmounts(input);
        return TryBuildAcceptedWrite(
            new LocalCurrentOrderKey(
                input.Context.BusinessId,
                input.Context.NodeId!,
                input.Command.OrderStableSyncId),
            input.CurrentRevision,
            current,
            input.Command.PaidItems,
            input.PaymentType.Category.ToString(),
            input.PaymentType.CollectionMode.ToString(),
            existingByItem,
            result,
            out acceptedWrite,
            out reason);
    }

    /// <summary>
    /// Builds an accepted write from a command draft and raw read facts instead of a prepared
    /// kernel input. It requires an available, non-migrating read whose snapshot revision equals
    /// the command's expected order version, with both ledgers Known. The ledgers are re-projected
    /// to compute existing allocations. The collection mode is always ManualExternalRecord, and a
    /// failure keeps the reason of the first failing projection or the initial ledger code.
    /// </summary>
    internal static bool TryBuildVerifiedPaymentWrite(
        LocalCurrentOrderReadResult facts,
        HybridEdgePosPaymentCommandDraftV2 command,
        string tenderCategory,
        PosPaymentCreateResult result,
        out LocalCurrentOrderAcceptedWrite? acceptedWrite,
        out string reason)
    {
        acceptedWrite = null;
        reason = "local-current-payment-ledger-incomplete";
        if (facts.IsAvailable
            && !facts.MigrationPending
            && facts.Current is { } current
            && current.Revision == command.ExpectedOrderVersion
            && facts.PaymentLedgerState == LocalCurrentOrderFactState.Known
            && facts.RefundLedgerState == LocalCurrentOrderFactState.Known
            && TryProjectPaymentLedger(
                facts.PaymentLedger,
                facts.PaymentItemAllocations,
                command.CurrencyCode,
                out var paymentFacts,
                out _,
                out reason)
            && TryProjectRefundLedger(
                facts.RefundLedger,
                facts.RefundPaymentAllocations,
                command.CurrencyCode,
                paymentFacts,
                current.Items.Any(item => item.ReturnedQuantity > 0m),
                out var refundFacts,
                out reason))
        {
            return TryBuildAcceptedWrite(
                facts.Key,
                command.ExpectedOrderVersion,
                current,
                command.PaidItems,
                tenderCategory,
                PosPaymentCollectionMode.ManualExternalRecord.ToString(),
                ResolveExistingPaymentAllocationAmounts(paymentFacts, refundFacts),
                result,
                out acceptedWrite,
                out reason);
        }

        return false;
    }

    /// <summary>
    /// Core write builder. Each item in the kernel's resulting order must match a current item's
    /// revision and quantity, and its paid quantity must equal the current paid quantity plus the
    /// quantity paid now. For example, paid 1 plus 2 now gives 3, which may not exceed the item
    /// quantity. Every current item must appear in the result. The order moves to revision + 1 with
    /// ledgers marked Known, and the write carries only the newly captured payment.
    /// </summary>
    private static bool TryBuildAcceptedWrite(
        LocalCurrentOrderKey key,
        long currentRevision,
        LocalCurrentOrderSnapshot current,
        ImmutableArray<PosPaymentItemAllocation> paidItems,
        string tenderCategory,
        string collectionMode,
        Dictionary<string, decimal> existingByItem,
        PosPaymentCreateResult result,
        out LocalCurrentOrderAcceptedWrite? acceptedWrite,
        out string reason)
    {
        acceptedWrite = null;
        reason = "local-current-accepted-write-invalid";
        var expectedOrder = result.ResultingOrder;
        if (expectedOrder is null
            || result.ResultSha256 is null
            || result.PaymentIntents.Length != 1
            || current.Revision != currentRevision
            || currentRevision == long.MaxValue)
        {
            return false;
        }

        var currentItems = current.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // An empty paid-items list means no item was chosen and every item's paid quantity must
        // stay unchanged.
        var paidByItem = paidItems.IsEmpty
            ? new Dictionary<string, decimal>(StringComparer.Ordinal)
            : paidItems.ToDictionary(allocation => allocation.OrderItemStableSyncId, allocation => allocation.Quantity, StringComparer.Ordinal);
        var items = ImmutableArray.CreateBuilder<LocalCurrentOrderItemFact>(expectedOrder.Items.Length);
        foreach (var expected in expectedOrder.Items)
        {
            if (!currentItems.TryGetValue(expected.OrderItemStableSyncId, out var currentItem)
                || expected.Version != currentItem.Revision
                || expected.Quantity != currentItem.Quantity
                || expected.QuantityPaid < currentItem.QuantityPaid
                || expected.QuantityPaid > expected.Quantity
                || expected.QuantityPaid != currentItem.QuantityPaid + (paidByItem.GetValueOrDefault(expected.OrderItemStableSyncId)))
            {
                reason = "local-current-result-item-binding-mismatch";
                return false;
            }

            items.Add(currentItem with
            {
                Quantity = expected.Quantity,
                QuantityPaid = expected.QuantityPaid,
                Status = expected.Status,
                PreparationStatus = expected.PreparationStatus,
                IsPreparationWorkflowBypassed = expected.IsPreparationWorkflowBypassed
            });
        }

        // Counting guards against a result that drops a current item, since the loop above only
        // walks items present in the result.
        if (items.Count != currentItems.Count)
        {
            return false;
        }

        var nextRevision = checked(currentRevision + 1);
        var order = current with
        {
            Revision = nextRevision,
            Status = expectedOrder.Status,
            CurrencyCode = expectedOrder.CurrencyCode,
            TotalAmount = expectedOrder.TotalAmount,
            DiscountAmount = expectedOrder.DiscountAmount,
            TaxAmount = expectedOrder.TaxAmount,
            FinalAmount = expectedOrder.FinalAmount,
            AmountPaid = expectedOrder.AmountPaid,
            AmountDue = expectedOrder.AmountDue,
            ChangeAmount = expectedOrder.ChangeAmount,
            Items = items.ToImmutable(),
            PaymentLedgerState = LocalCurrentOrderFactState.Known,
            RefundLedgerState = LocalCurrentOrderFactState.Known,
            MigrationPending = false
        };

        var intent = result.PaymentIntents[0];
        if (!TryBuildAcceptedPaymentAllocations(
                paidItems,
                existingByItem,
                current,
                result,
                intent,
                out var allocations,
                out reason))
        {
            return false;
        }

        // The new ledger row records status "Accepted", source "local-operation" and lifecycle
        // Captured. The tendered amount is the intent amount and the captured amount is the
        // kernel's, so tender above the order due can be kept apart.
        var capturedPayment = new LocalCurrentOrderPaymentLedgerFact(
            intent.PaymentStableSyncId,
            intent.SourceOperationId,
            intent.PaymentTypeStableSyncId,
            intent.Amount,
            intent.CurrencyCode,
            "Accepted",
            intent.OccurredAtUtc,
            tenderCategory,
            collectionMode,
            intent.IdempotencyKey,
            result.ResultSha256,
            SourceKind: "local-operation",
            ItemAllocations: allocations,
            Lifecycle: LocalCurrentOrderPaymentLifecycle.Captured,
            TenderedAmount: intent.Amount,
            CapturedAmount: result.CapturedAmount);

        acceptedWrite = new LocalCurrentOrderAcceptedWrite(
            key,
            currentRevision,
            order,
            result.ResultSha256,
            PaymentLedger: [capturedPayment]);
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Splits the captured amount over order items in whole cents. First, each item's residual is
    /// its share for unreturned quantity minus what earlier payments retained. Explicitly selected
    /// items then receive up to their quantity share, tagged "selected". The rest goes to all
    /// residuals by weight, tagged "general". The total must round to the captured amount exactly.
    /// For example, items A (30.00, qty 3) and B (20.00) with A qty 1 selected and 40.00 captured
    /// give A 10.00 selected, then 15.00 each general.
    /// </summary>
    private static bool TryBuildAcceptedPaymentAllocations(
        ImmutableArray<PosPaymentItemAllocation> paidItems,
        Dictionary<string, decimal> existingByItem,
        LocalCurrentOrderSnapshot current,
        PosPaymentCreateResult result,
        PosPaymentPersistIntent intent,
        out ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact> allocations,
        out string reason)
    {
        allocations = default;
        reason = "local-current-payment-item-allocation-required";
        if (!IsValidMoney(result.CapturedAmount)
            || result.CapturedAmount <= 0m
            || result.CapturedAmount > intent.Amount
            || current.Items.IsDefault
            || current.Items.Length == 0
            || current.Items.Any(item => item is null || item.ReturnedQuantity is null))
        {
            return false;
        }

        // Lines are sorted by item id so the allocation order, and with it the allocation ordinals
        // and ids, stays the same for the same input.
        var lines = current.Items
            .OrderBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal)
            .Where(item => item.Quantity > 0
                && item.TotalPrice > 0
                && item.ReturnedQuantity is { } returned
                && returned >= 0
                && returned <= item.Quantity)
            .Select(item =>
            {
                var returned = item.ReturnedQuantity!.Value;
                var remainingQuantity = item.Quantity - returned;
                if (remainingQuantity <= 0)
                {
                    return null;
                }

                // The remaining amount is the share of the line total for the unreturned quantity,
                // e.g. total 30.00, quantity 3 and 1 returned give 20.00. Existing allocations of
                // 5.00 then leave a residual of 15.00.
                var remainingAmount = CalculateQuantityAmountShare(
                    item.TotalPrice,
                    item.Quantity,
                    remainingQuantity);
                var existingAmount = existingByItem.GetValueOrDefault(item.OrderItemStableSyncId);
                var residualAmount = decimal.Round(
                    Math.Max(0m, remainingAmount - existingAmount),
                    2,
                    MidpointRounding.AwayFromZero);

                return residualAmount <= 0
                    ? null
                    : new LocalCurrentPaymentAllocationLine(
                        item.OrderItemStableSyncId,
                        remainingQuantity,
                        residualAmount);
            })
            .Where(line => line is not null)
            .Cast<LocalCurrentPaymentAllocationLine>()
            .ToList();

        if (lines.Count == 0)
        {
            return false;
        }

        var output = new List<LocalCurrentPaymentAllocationOutput>(lines.Count + paidItems.Length);
        var selectedAmounts = new Dictionary<string, decimal>(StringComparer.Ordinal);

        var selectedCandidates = new List<LocalCurrentPaymentAllocationCandidate>(paidItems.Length);
        foreach (var selected in paidItems)
        {
            // A selected item must still have a residual line, a positive quantity of at most
            // three decimals and no more than its remaining quantity; otherwise the whole
            // allocation fails.
            var line = lines.FirstOrDefault(value =>
                string.Equals(value.OrderItemStableSyncId, selected.OrderItemStableSyncId, StringComparison.Ordinal));
            if (line is null
                || selected.Quantity <= 0
                || !HasValidQuantityScale(selected.Quantity)
                || selected.Quantity > line.RemainingQuantity)
            {
                return false;
            }

            var capAmount = CalculateQuantityAmountShare(
                line.RemainingAmount,
                line.RemainingQuantity,
                selected.Quantity);
            if (capAmount > 0)
            {
                selectedCandidates.Add(new LocalCurrentPaymentAllocationCandidate(
                    line.OrderItemStableSyncId,
                    capAmount,
                    capAmount,
                    selected.Quantity,
                    "selected"));
            }
        }

        // The selected portion never exceeds the captured amount, so a small payment is spread
        // only across the selected items.
        var selectedTarget = decimal.Round(
            Math.Min(result.CapturedAmount, selectedCandidates.Sum(value => value.Weight)),
            2,
            MidpointRounding.AwayFromZero);
        if (selectedTarget > 0 && selectedCandidates.Count > 0)
        {
            foreach (var allocation in AllocatePaymentCents(selectedCandidates, selectedTarget))
            {
                if (allocation.Amount <= 0)
                {
                    continue;
                }

                selectedAmounts[allocation.OrderItemStableSyncId] =
                    selectedAmounts.GetValueOrDefault(allocation.OrderItemStableSyncId) + allocation.Amount;
                AddPaymentAllocationFact(
                    output,
                    intent,
                    result,
                    allocation.OrderItemStableSyncId,
                    allocation.Amount,
                    allocation.Quantity,
                    "selected");
            }
        }

        var allocated = selectedAmounts.Values.Sum();
        // Whatever the selected items did not absorb is spread over every line's remaining
        // residual. If residuals cannot absorb it, the total check below fails; for example,
        // residuals of 30.00 against 40.00 captured fail.
        var general = decimal.Round(result.CapturedAmount - allocated, 2, MidpointRounding.AwayFromZero);
        if (general > 0)
        {
            foreach (var allocation in AllocatePaymentCents(
                         lines.Select(line => new LocalCurrentPaymentAllocationCandidate(
                             line.OrderItemStableSyncId,
                             Math.Max(0, line.RemainingAmount - selectedAmounts.GetValueOrDefault(line.OrderItemStableSyncId)),
                             Math.Max(0, line.RemainingAmount - selectedAmounts.GetValueOrDefault(line.OrderItemStableSyncId)),
                             null,
                             "general"))
                             .Where(candidate => candidate.Weight > 0)
                             .ToList(),
                         general))
            {
                if (allocation.Amount <= 0)
                {
                    continue;
                }

                AddPaymentAllocationFact(
                    output,
                    intent,
                    result,
                    allocation.OrderItemStableSyncId,
                    allocation.Amount,
                    null,
                    "general");
                allocated += allocation.Amount;
            }
        }

        // The allocations must add up to the captured amount exactly, and a non-empty list is also
        // required for success.
        if (decimal.Round(allocated, 2, MidpointRounding.AwayFromZero) != result.CapturedAmount)
        {
            allocations = default;
            return false;
        }

        allocations = output.Select(value => value.Fact).ToImmutableArray();
        reason = string.Empty;
        return !allocations.IsEmpty;
    }

    private static Dictionary<string, decimal> ResolveExistingPaymentAllocationAmounts(PosPaymentCreateLocalCurrentInput input)
    {
        return ResolveExistingPaymentAllocationAmounts(
            input.PaymentFacts,
            input.RefundFacts);
    }

    /// <summary>
    /// Computes how much of each item earlier payments still cover after refunds. Refunds without
    /// allocations count against their source payment; allocated refunds count per payment. Each
    /// payment's allocations are scaled by its retained ratio, clamped to 0..1. For example, 100.00
    /// captured with 25.00 refunded keeps 0.75, so allocations of 60.00 and 40.00 become 45.00 and
    /// 30.00.
    /// </summary>
    private static Dictionary<string, decimal> ResolveExistingPaymentAllocationAmounts(
        ImmutableArray<PosPaymentLocalCurrentPaymentFact> payments,
        ImmutableArray<PosPaymentLocalCurrentRefundFact> refunds)
    {
        var existing = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var refundedByPayment = new Dictionary<string, decimal>(StringComparer.Ordinal);

        foreach (var refund in refunds)
        {
            if (refund.PaymentAllocations.IsDefault)
            {
                if (refund.PaymentSourceStableSyncId is { } sourceId)
                {
                    refundedByPayment[sourceId] = refundedByPayment.GetValueOrDefault(sourceId) + refund.RefundAmount;
                }

                continue;
            }

            foreach (var allocation in refund.PaymentAllocations)
            {
                refundedByPayment[allocation.PaymentStableSyncId] =
                    refundedByPayment.GetValueOrDefault(allocation.PaymentStableSyncId) + allocation.AllocatedAmount;
            }
        }

        foreach (var payment in payments)
        {
            // Payments without allocations or without a positive captured amount contribute
            // nothing and also avoid a division by zero below.
            if (payment.ItemAllocations.IsDefault || payment.ItemAllocations.IsEmpty || payment.CapturedAmount is not > 0)
            {
                continue;
            }

            var refundedAmount = refundedByPayment.GetValueOrDefault(payment.PaymentStableSyncId);
            var retainedRatio = Math.Max(
                0,
                Math.Min(1, (payment.CapturedAmount.Value - refundedAmount) / payment.CapturedAmount.Value));
            if (retainedRatio <= 0m)
            {
                continue;
            }

            var retainedAllocations = retainedRatio == 1m
                ? payment.ItemAllocations
                    .Select(allocation => new PaymentAllocationAmount(
                        allocation.OrderItemStableSyncId,
                        allocation.AllocatedAmount,
                        null))
                : AllocatePaymentCents(
                    payment.ItemAllocations
                        .Select(allocation => new LocalCurrentPaymentAllocationCandidate(
                            allocation.OrderItemStableSyncId,
                            allocation.AllocatedAmount,
                            allocation.AllocatedAmount,
                            null,
                            "retained"))
                        .ToList(),
                    decimal.Round(
                        payment.ItemAllocations.Sum(allocation => allocation.AllocatedAmount) * retainedRatio,
                        2,
                        MidpointRounding.AwayFromZero));

            foreach (var allocation in retainedAllocations)
            {
                if (allocation.Amount <= 0)
                {
                    continue;
                }

                existing[allocation.OrderItemStableSyncId] =
                    existing.GetValueOrDefault(allocation.OrderItemStableSyncId) + allocation.Amount;
            }
        }

        return existing;
    }

    /// <summary>
    /// Largest-remainder split of a target into cents. The target is first limited to the sum of
    /// the finite caps. Each row then gets the floor of its weighted share, and leftover cents go
    /// one at a time by descending fractional remainder, ties broken by ordinal item id, skipping
    /// capped rows. For example, 1.00 over three equal weights gives 33 cents each plus one cent to
    /// the first id, i.e. 0.34, 0.33, 0.33.
    /// </summary>
    private static List<PaymentAllocationAmount> AllocatePaymentCents(
        IReadOnlyList<LocalCurrentPaymentAllocationCandidate> candidates,
        decimal targetAmount)
    {
        var targetCents = ToCents(targetAmount);
        if (targetCents <= 0 || candidates.Count == 0)
        {
            return [];
        }

        var rows = candidates
            .Where(candidate => candidate.Weight > 0)
            .Select(candidate =>
            {
                var capCents = candidate.CapAmount is null
                    ? long.MaxValue
                    : ToCents(candidate.CapAmount.Value);
                return new PaymentAllocationCentsRow(
                    candidate.OrderItemStableSyncId,
                    candidate.Quantity,
                    candidate.Weight,
                    capCents,
                    allocatedCents: 0,
                    fractionalRemainder: 0m);
            })
            .ToList();
        if (rows.Count == 0)
        {
            return [];
        }

        // A null cap is stored as long.MaxValue and treated as unlimited. The target is reduced
        // only when some finite caps exist.
        var uncappedCapacity = rows
            .Where(row => row.CapCents != long.MaxValue)
            .Select(row => row.CapCents)
            .DefaultIfEmpty(long.MaxValue)
            .Sum(value => value == long.MaxValue ? long.MaxValue : value);
        if (uncappedCapacity != long.MaxValue)
        {
            targetCents = Math.Min(targetCents, uncappedCapacity);
        }

        var totalWeight = rows.Sum(row => row.Weight);
        if (targetCents <= 0 || totalWeight <= 0)
        {
            return [];
        }

        foreach (var row in rows)
        {
            var exact = targetCents * row.Weight / totalWeight;
            var floor = (long)Math.Floor(exact);
            row.AllocatedCents = Math.Min(floor, row.CapCents);
            row.FractionalRemainder = exact - floor;
        }

        var remainingCents = targetCents - rows.Sum(row => row.AllocatedCents);
        var ordered = rows
            .OrderByDescending(row => row.FractionalRemainder)
            .ThenBy(row => row.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToArray();
        while (remainingCents > 0)
        {
            var progressed = false;
            foreach (var row in ordered)
            {
                if (remainingCents <= 0)
                {
                    break;
                }

                if (row.AllocatedCents >= row.CapCents)
                {
                    continue;
                }

                row.AllocatedCents++;
                remainingCents--;
                progressed = true;
            }

            // Stops when every row is at its cap, so a target larger than total capacity leaves
            // cents unassigned rather than looping forever.
            if (!progressed)
            {
                break;
            }
        }

        return rows
            .Where(row => row.AllocatedCents > 0)
            .Select(row => new PaymentAllocationAmount(
                row.OrderItemStableSyncId,
                row.AllocatedCents / 100m,
                row.Quantity))
            .ToList();
    }

    /// <summary>
    /// Appends one allocation fact whose id is computed by DeterministicUuidV8.Create from a JSON
    /// of the payment, operation, item, amount, quantity, kind and position. The position is the
    /// output count before adding, so two rows for the same item still differ in material. The fact
    /// is tagged "local-operation" and carries the kernel result hash.
    /// </summary>
    private static void AddPaymentAllocationFact(
        ICollection<LocalCurrentPaymentAllocationOutput> output,
        PosPaymentPersistIntent intent,
        PosPaymentCreateResult result,
        string orderItemStableSyncId,
        decimal amount,
        decimal? quantity,
        string allocationKind)
    {
        var ordinal = output.Count;
        var material = JsonSerializer.Serialize(new
        {
            intent.PaymentStableSyncId,
            intent.SourceOperationId,
            orderItemStableSyncId,
            amount,
            quantity,
            allocationKind,
            ordinal
        });
        var allocationId = DeterministicUuidV8.Create(
            "pos.payment.item-allocation.v1",
            DeterministicPayloadV1.Create(material).CanonicalUtf8.AsSpan())
            .ToString("D");
        output.Add(new LocalCurrentPaymentAllocationOutput(new LocalCurrentOrderPaymentItemAllocationFact(
            allocationId,
            intent.PaymentStableSyncId,
            orderItemStableSyncId,
            amount,
            quantity,
            intent.OccurredAtUtc,
            "local-operation",
            intent.SourceOperationId,
            null,
            result.ResultSha256)));
    }

    /// <summary>
    /// Ready and Incomplete both fall to the default arm and become Incomplete; the other
    /// preparation outcomes keep their meaning.
    /// </summary>
    internal static HybridEdgeLocalCurrentPaymentDisposition MapPreparationDisposition(
        HybridEdgeLocalCurrentPaymentPreparationDisposition disposition)
    {
        return disposition switch
        {
            HybridEdgeLocalCurrentPaymentPreparationDisposition.Missing =>
                HybridEdgeLocalCurrentPaymentDisposition.Missing,
            HybridEdgeLocalCurrentPaymentPreparationDisposition.Stale =>
                HybridEdgeLocalCurrentPaymentDisposition.Stale,
            HybridEdgeLocalCurrentPaymentPreparationDisposition.MigrationPending =>
                HybridEdgeLocalCurrentPaymentDisposition.MigrationPending,
            HybridEdgeLocalCurrentPaymentPreparationDisposition.NotHandled =>
                HybridEdgeLocalCurrentPaymentDisposition.NotHandled,
            _ => HybridEdgeLocalCurrentPaymentDisposition.Incomplete
        };
    }

    /// <summary>
    /// Only the kernel code "order-version-mismatch" is reported as Stale; every other rejection is
    /// Incomplete.
    /// </summary>
    private static HybridEdgeLocalCurrentPaymentDisposition MapKernelDisposition(
        PosPaymentCreateResult result)
    {
        return result.RejectionCode == "order-version-mismatch"
            ? HybridEdgeLocalCurrentPaymentDisposition.Stale
            : HybridEdgeLocalCurrentPaymentDisposition.Incomplete;
    }

    /// <summary>
    /// Accepts only a non-empty GUID written exactly as its "D" form, which Guid.ToString("D")
    /// gives in lowercase. Braces, uppercase hex and surrounding spaces are rejected.
    /// </summary>
    private static bool IsCanonicalStableId(string? value)
    {
        return value is not null
            && Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty
            && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Device ids are 1 to 128 ASCII letters, digits or '-', '.', '_', '~'.
    /// </summary>
    private static bool HasCanonicalDeviceIdentity(string? value)
    {
        return value is { Length: > 0 and <= 128 }
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or '_' or '~');
    }

    /// <summary>
    /// Requires 1 to maximumLength characters, not all whitespace, no leading or trailing
    /// whitespace and no control characters.
    /// </summary>
    private static bool HasCanonicalBoundedIdentity(string? value, int maximumLength)
    {
        return value is { Length: > 0 }
            && value.Length <= maximumLength
            && !string.IsNullOrWhiteSpace(value)
            && string.Equals(value, value.Trim(), StringComparison.Ordinal)
            && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Idempotency keys are 1 to 160 characters starting with an ASCII letter or digit, then
    /// letters, digits or '-', '_', '.', ':', '~'.
    /// </summary>
    private static bool HasCanonicalIdempotencyKey(string? value)
    {
        return value is { Length: > 0 and <= 160 }
            && char.IsAsciiLetterOrDigit(value[0])
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '_' or '.' or ':' or '~');
    }

    private static bool IsValidAdvanceableEpoch(long value)
    {
        return value is > 0 and < long.MaxValue;
    }

    /// <summary>
    /// Money lies in 0..1,000,000 and has at most two decimals of stored scale, read from bits
    /// 16-23 of the decimal flags word. Because scale is stored, 1.000 is rejected although it
    /// equals 1.00.
    /// </summary>
    private static bool IsValidMoney(decimal value)
    {
        if (value < 0m || value > 1_000_000m)
        {
            return false;
        }

        var scale = (decimal.GetBits(value)[3] >> 16) & 0xFF;
        return scale <= 2;
    }

    /// <summary>
    /// Quantities are non-negative with at most three stored decimals; 0.125 passes and 0.1250 does
    /// not.
    /// </summary>
    private static bool HasValidQuantityScale(decimal value)
    {
        if (value < 0m)
        {
            return false;
        }

        var scale = (decimal.GetBits(value)[3] >> 16) & 0xFF;
        return scale <= 3;
    }

    /// <summary>
    /// Returns the amount for a quantity share of a line. Whole quantities are split in cents with
    /// the leftover cents going to the first units. For example, 10.00 over 3 units gives 334, 333
    /// and 333 cents, so 2 units get 6.67. Fractional quantities use a proportional share rounded
    /// half away from zero, and the selected quantity is capped at the line quantity.
    /// </summary>
    private static decimal CalculateQuantityAmountShare(
        decimal lineAmount,
        decimal lineQuantity,
        decimal selectedQuantity)
    {
        if (lineAmount <= 0m || lineQuantity <= 0m || selectedQuantity <= 0m)
        {
            return 0m;
        }

        var exactQuantity = Math.Min(selectedQuantity, lineQuantity);
        if (lineQuantity == decimal.Truncate(lineQuantity)
            && exactQuantity == decimal.Truncate(exactQuantity)
            && lineQuantity <= int.MaxValue)
        {
            var lineCents = ToCents(lineAmount);
            var lineUnits = (int)lineQuantity;
            var exactUnits = (int)exactQuantity;
            var evenCents = lineUnits > 0 ? lineCents / lineUnits : lineCents;
            var extraCents = lineUnits > 0 ? lineCents % lineUnits : 0L;
            var exactCents = 0L;
            for (var index = 0; index < exactUnits; index++)
            {
                exactCents += evenCents + (index < extraCents ? 1 : 0);
            }

            return exactCents / 100m;
        }

        return decimal.Round(
            lineAmount * exactQuantity / lineQuantity,
            2,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Negative amounts become zero; the rest is rounded to two decimals half away from zero and
    /// then scaled to whole cents.
    /// </summary>
    private static long ToCents(decimal amount)
    {
        return (long)Math.Round(
                decimal.Round(Math.Max(0, amount), 2, MidpointRounding.AwayFromZero) * 100m,
                MidpointRounding.ToEven);
    }

    /// <summary>
    /// Accepts only the exact string "TRY"; case variants and padding fail.
    /// </summary>
    private static bool IsTry(string? value)
    {
        return string.Equals(value, "TRY", StringComparison.Ordinal);
    }

    /// <summary>
    /// Exactly 64 characters, each a digit or a lowercase letter a to f.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
    {
        return value is { Length: 64 }
            && value.All(character =>
                character is >= 'a' and <= 'f'
                or >= '0' and <= '9');
    }

    /// <summary>
    /// One item's remaining quantity and residual amount after returns and earlier payments, in
    /// item id order.
    /// </summary>
    private sealed record LocalCurrentPaymentAllocationLine(
        string OrderItemStableSyncId,
        decimal RemainingQuantity,
        decimal RemainingAmount);

    /// <summary>
    /// Input row for AllocatePaymentCents. Weight sets the proportional share, a null CapAmount
    /// means no cap, and Quantity is copied to the resulting amount.
    /// </summary>
    private sealed record LocalCurrentPaymentAllocationCandidate(
        string OrderItemStableSyncId,
        decimal Weight,
        decimal? CapAmount,
        decimal? Quantity,
        string AllocationKind);

    /// <summary>
    /// Mutable working row for the cent split: AllocatedCents and FractionalRemainder change during
    /// the floor and leftover passes.
    /// </summary>
    private sealed class PaymentAllocationCentsRow
    {
        public PaymentAllocationCentsRow(
            string orderItemStableSyncId,
            decimal? quantity,
            decimal weight,
            long capCents,
            long allocatedCents,
            decimal fractionalRemainder)
        {
            OrderItemStableSyncId = orderItemStableSyncId;
            Quantity = quantity;
            Weight = weight;
            CapCents = capCents;
            AllocatedCents = allocatedCents;
            FractionalRemainder = fractionalRemainder;
        }

        internal string OrderItemStableSyncId { get; }

        internal decimal? Quantity { get; }

        internal decimal Weight { get; }

        internal long CapCents { get; }

        internal long AllocatedCents { get; set; }

        internal decimal FractionalRemainder { get; set; }
    }

    private sealed record PaymentAllocationAmount(
        string OrderItemStableSyncId,
        decimal Amount,
        decimal? Quantity);

    private sealed record LocalCurrentPaymentAllocationOutput(
        LocalCurrentOrderPaymentItemAllocationFact Fact);

    /// <summary>
    /// Common shape for payment item allocations from either the top-level list or the payment's
    /// embedded list, so both go through one validation path.
    /// </summary>
    private sealed record PaymentAllocationSource(
        string AllocationStableSyncId,
        string OrderItemStableSyncId,
        decimal AllocatedAmount,
        decimal? AllocatedQuantity,
        DateTimeOffset OccurredAtUtc,
        string SourceKind,
        string? SourceOperationId,
        string? HistoricalIdentity);

    /// <summary>
    /// Common shape for refund payment allocations from either the top-level list or the refund's
    /// embedded list.
    /// </summary>
    private sealed record RefundAllocationSource(
        string AllocationStableSyncId,
        string PaymentStableSyncId,
        decimal AllocatedAmount,
        DateTimeOffset OccurredAtUtc,
        string SourceKind,
        string? SourceOperationId,
        string? HistoricalIdentity);
}
