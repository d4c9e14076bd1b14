/*
 * Decides locally, on the edge node, whether order payment and payment reversal commands can be
 * accepted, and builds the records those decisions write. TryAcceptWithPolicyRefreshAsync wraps
 * TryAcceptAsync, and TryAcceptAsync wraps TryHandleCoreAsync: each outer layer retries at most
 * once, after a policy fill or a forced policy refresh. The static helpers bind the cashier's
 * lease to the request's operational envelope to form deterministic actors, and check a reversal
 * or refund source against both the payment ledger and the exact payment history. They also turn
 * kernel results into order writes, ledger facts and canonical evidence. The injected order store
 * and journal are required; every other dependency is optional, and a missing one switches its
 * feature off.
 */
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Determinism;
using CanonicalJsonV1 = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1;
using DraviLin.Shared.Enums;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeLocalCurrentPaymentHostServiceV1
{
    /// <summary>
    /// Reason strings travel back to callers in results. TryAcceptWithPolicyRefreshAsync compares
    /// against two of them by exact value, so editing their text changes which refusals lead to a
    /// policy refresh.
    /// </summary>
    private const string AcceptedReason = "edge_pos_payment_command_accepted";
    /// <summary>
    /// IsLocalCourierCollection matches this prefix with an ordinal StartsWith, so the case and the
    /// trailing colon must match exactly.
    /// </summary>
    private const string CourierCollectionIdempotencyPrefix = "courier-payment:";
    private const string CourierCollectionUnassignedReason = "local-current-courier-collection-unassigned";
    private const string PaymentPolicyMissingReason = "local-current-payment-policy-missing";
    private const string PaymentPolicyDrawerMismatchReason = "local-current-payment-policy-drawer-mismatch";
    private const string DrawerPolicyMismatchRefusalCode = "payment-type-drawer-mismatch";
    /// <summary>
    /// One of the two reasons that make TryAcceptWithPolicyRefreshAsync force a refresh and run the
    /// command again.
    /// </summary>
    private const string PaymentTypeCopyRefusalReason = "local-current-payment-type-copy-refresh-required";
    private const string RefundVersionStaleReason = "local-current-payment-refund-version-stale";
    private const string RefundCashInsufficientReason = "local-current-payment-refund-cash-insufficient";
    private const string CloudRejectedCashShiftOnlineOnlyReason = "local-current-cash-shift-cloud-rejected-online-only";
    /// <summary>
    /// The reversal actor check and the source-evidence helpers produce their own reason strings
    /// inline; only these constants are shared.
    /// </summary>
    private const string DiscountedOrderReversalOnlineOnlyReason = "local-current-payment-reversal-discounted-order-online-only";

    /// <summary>
    /// Required. It is the single source of order snapshots, payment history and payment policies
    /// for every read in this class.
    /// </summary>
    private readonly ILocalCurrentOrderStore _currentOrderStore;
    private readonly IHybridEdgeLocalCurrentPaymentJournalV1 _journal;
    /// <summary>
    /// When null, ReadCurrentCashAsync answers null and no drawer state is available.
    /// </summary>
    private readonly IHybridEdgeLocalCurrentCashStateReaderV1? _cashStateReader;
    private readonly LocalManualPrintService? _localPrint;
    /// <summary>
    /// Optional capability; a null value leaves it unavailable.
    /// </summary>
    private readonly HybridEdgeRefundUnitReleaseCapabilityV1? _refundUnitRelease;
    private readonly HybridEdgeLocalCurrentPaymentRuntimeAdapter _runtimeAdapter;
    /// <summary>
    /// When null, the courier check in TryAcceptAsync always fails.
    /// </summary>
    private readonly HybridEdgeOperationalReadOverlayStoreReader? _deliveryReader;
    /// <summary>
    /// When null, an accepted courier collection is not recorded in the courier cash list.
    /// </summary>
    private readonly LocalCashStore? _localCash;

    /// <summary>
    /// Only the order store and the journal are required and checked for null. The other arguments
    /// default to null and switch off their features.
    /// </summary>
    internal HybridEdgeLocalCurrentPaymentHostServiceV1(
        ILocalCurrentOrderStore currentOrderStore,
        IHybridEdgeLocalCurrentPaymentJournalV1 journal,
        IHybridEdgeLocalCurrentCashStateReaderV1? cashStateReader = null,
        IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1? cashMovementFactory = null,
        LocalManualPrintService? localPrint = null,
        HybridEdgeRefundUnitReleaseCapabilityV1? refundUnitRelease = null,
        HybridEdgeOperationalReadOverlayStoreReader? deliveryReader = null,
        LocalCashStore? localCash = null)
    {
        _deliveryReader = deliveryReader;
        _localCash = localCash;
        // The null check runs before the runtime adapter is built at the end, so the adapter never
        // receives a null store.
        _currentOrderStore = currentOrderStore ?? throw new ArgumentNullException(nameof(currentOrderStore));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _cashStateReader = cashStateReader;
        CashMovementFactory = cashMovementFactory;
        _localPrint = localPrint;
        _refundUnitRelease = refundUnitRelease;
        // The adapter shares the same store and cash factory as this instance, so its writes go
        // through the same dependencies.
        _runtimeAdapter = new HybridEdgeLocalCurrentPaymentRuntimeAdapter(currentOrderStore, cashMovementFactory);
    }

    /// <summary>
    /// Writes the drawer movement of cash payments, reversals and refunds in the same transaction as
    /// the order; null means no drawer effect can be recorded locally.
    /// </summary>
    private IHybridEdgeLocalCurrentCashMovementTransactionalSideEffectFactoryV1? CashMovementFactory { get; }

    /// <summary>
    /// The open drawer of the lease's register, or null when no cash reader is configured or no
    /// current-session shift can be read.
    /// </summary>
    public Task<PosPaymentLocalCurrentCashState?> ReadCurrentCashAsync(
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken)
    {
        // The lease is checked even when no reader is configured, so a null lease throws in both
        // cases.
        ArgumentNullException.ThrowIfNull(protectedLease);
        // Without a reader there is no drawer to report, so the result is null instead of an
        // error.
        return _cashStateReader is null
            ? Task.FromResult<PosPaymentLocalCurrentCashState?>(null)
            : _cashStateReader.ReadCurrentAsync(protectedLease, cancellationToken);
    }

    /// <summary>
    /// Runs a payment or a reversal once. When nothing reached the kernel and the filler reports
    /// that it stored the missing payment policy, the command runs one more time without a filler.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentHostResult> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<bool>>? fillMissingPaymentPolicy = null,
        bool askPolicyRefreshOnTypeCopyRefusal = false,
        bool askPolicyRefreshOnDrawerMismatch = false)
    {
        // The courier check: the order's latest local delivery state names the lease's user as its
        // courier. The courier found joins the courier cash list once the collection is accepted.
        PosDeliveryOrderSnapshot? courier = null;
        // The local function captures request and protectedLease. As a side effect it assigns the
        // outer courier variable, which the code after the attempts reads.
        async Task<bool> VerifyAssignedCourierAsync(CancellationToken ct)
        {
            // The check fails when the delivery reader is missing, when the lease lacks a business
            // or node id, or when the request does not parse as a payment command.
            if (_deliveryReader is null || protectedLease.BusinessId is not { } businessId || protectedLease.NodeId is not { } nodeId
                || !HybridEdgePosPaymentCommandParserV2.TryParse(request, out var command) || command is null)
                return false;
            // The current order revision is read first because it scopes which delivery state
            // counts as latest.
            var order = await _currentOrderStore.ReadAsync(businessId, nodeId, command.OrderStableSyncId, cancellationToken: ct).ConfigureAwait(false);
            if (!order.IsAvailable || order.Current is null) return false;
            // The state is kept in courier even when its user does not match, so courier holds
            // whatever the last run of the check read.
            courier = await _deliveryReader.ReadLatestOwnDeliveryStateAsync(
                businessId, nodeId, command.OrderStableSyncId, order.Current.Revision, ct).ConfigureAwait(false);
            // User ids are compared case-insensitively here, unlike the ordinal comparisons in the
            // actor checks.
            return courier is not null && string.Equals(courier.CourierUserStableSyncId, protectedLease.UserId, StringComparison.OrdinalIgnoreCase);
        }

        // First attempt. The verifier is handed over so the core can ask for the courier check
        // when it needs it.
        var result = await TryHandleCoreAsync(
                request,
                protectedLease,
                cancellationToken,
                askPolicyRefreshOnTypeCopyRefusal,
                VerifyAssignedCourierAsync,
                askPolicyRefreshOnDrawerMismatch: askPolicyRefreshOnDrawerMismatch)
            .ConfigureAwait(false);
        // A second attempt happens only when the command was handled and refused, nothing came
        // back from the kernel or the journal, and the filler returns true. The filler is awaited
        // last and only when the other conditions hold.
        if (fillMissingPaymentPolicy is not null
            && result.Handled
            && !result.IsAccepted
            && result.KernelResult is null
            && result.AppendResult is null
            && await fillMissingPaymentPolicy(cancellationToken).ConfigureAwait(false))
        {
            // Second and last attempt, with the same flags. The filler is not consulted again, so
            // a still-missing policy refuses.
            result = await TryHandleCoreAsync(
                    request,
                    protectedLease,
                    cancellationToken,
                    askPolicyRefreshOnTypeCopyRefusal,
                    VerifyAssignedCourierAsync,
                    askPolicyRefreshOnDrawerMismatch: askPolicyRefreshOnDrawerMismatch)
                .ConfigureAwait(false);
        }

        // Remembering the courier needs an accepted result, a courier state read during the
        // attempts, a local cash store, and a courier id that passes the UUID check. Business and
        // node ids are dereferenced with the null-forgiving operator.
        if (result.IsAccepted && courier is not null && _localCash is not null
            && HybridEdgeLocalCurrentCashContractV1.IsUuid(courier.CourierStableSyncId))
            await _localCash.RememberCollectingCourierAsync(protectedLease.BusinessId!.Value, protectedLease.NodeId!,
                new HybridEdgeLocalCurrentCourierCashV1(courier.CourierStableSyncId, courier.CourierName ?? string.Empty, true, 0m, 0,
                    protectedLease.UserId), cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Asks for a policy refresh instead of refusing when only the local payment-type copy stands
    /// in the way; after one forced refresh the command runs again without asking.
    /// </summary>
    public async Task<HybridEdgeLocalCurrentPaymentHostResult> TryAcceptWithPolicyRefreshAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        Func<string, CancellationToken, Task> forcePolicyRefresh,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<bool>>? fillMissingPaymentPolicy = null)
    {
        // A missing refresh callback throws before any attempt is made.
        ArgumentNullException.ThrowIfNull(forcePolicyRefresh);
        // Both ask flags are on, so the first run can report the type-copy or drawer-mismatch
        // reason checked next instead of a final refusal.
        var result = await TryAcceptAsync(
                request, protectedLease, cancellationToken, fillMissingPaymentPolicy, true, true)
            .ConfigureAwait(false);
        // Any other outcome, accepted or refused for another reason, is returned without a
        // refresh.
        if (result.Reason is not (PaymentTypeCopyRefusalReason or PaymentPolicyDrawerMismatchReason))
        {
            return result;
        }

        // The callback receives the exact reason, so it can tell a type-copy problem from a drawer
        // mismatch.
        await forcePolicyRefresh(result.Reason, cancellationToken).ConfigureAwait(false);
        // The retry runs with both ask flags off, so a repeated refusal is final and at most one
        // refresh happens per call.
        return await TryAcceptAsync(
                request, protectedLease, cancellationToken, fillMissingPaymentPolicy, false, false)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A refusal that was handled and is marked KnownNotCommitted, so callers know nothing was
    /// written for the operation.
    /// </summary>
    private static HybridEdgeLocalCurrentPaymentHostResult Rejected(string operationId, string reason) =>
        new(true, HybridEdgeLocalCurrentPaymentDisposition.Refused, reason, operationId, KnownNotCommitted: true);

    /// <summary>
    /// Handled is false, which leaves the request to whatever other path the caller has.
    /// </summary>
    private static HybridEdgeLocalCurrentPaymentHostResult NotHandled() =>
        new(false, HybridEdgeLocalCurrentPaymentDisposition.NotHandled, "local-current-payment-not-handled");

    /// <summary>
    /// Only two payment operation types on order entities count as payments; any other type or
    /// entity is not treated as one.
    /// </summary>
    private static bool IsPaymentOperation(HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType == "order"
        && request.OperationType is "payment.manual-created" or "payment.cash-created";

    /// <summary>
    /// Reversals are recognised by a separate exact operation type on order entities.
    /// </summary>
    private static bool IsPaymentReversalOperation(HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType == "order" && request.OperationType == "payment.reversed";

    /// <summary>
    /// A courier collection is a manual payment journaled under the courier idempotency prefix.
    /// </summary>
    private static bool IsLocalCourierCollection(LocalCurrentOrderPaymentLedgerFact payment) =>
        payment.IdempotencyKey?.StartsWith(CourierCollectionIdempotencyPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// A null code never counts. Any other code must be one of the set members exactly, compared
    /// ordinally.
    /// </summary>
    private static bool IsPaymentTypeCopyRefusal(string? rejectionCode) =>
        rejectionCode is not null && PaymentTypeCopyRefusalCodes.Contains(rejectionCode);

    /// <summary>
    /// The reversal kernel refuses an unsupported tender; only a local copy that is inactive or no
    /// longer a plain manual collection explains that refusal by itself.
    /// </summary>
    private static bool IsReversalPaymentTypeCopyRefusal(string? rejectionCode, PosPaymentTypePolicySnapshot policy) =>
        IsPaymentTypeCopyRefusal(rejectionCode)
        || (rejectionCode == "local-reversal-tender-unsupported"
            && (!policy.IsActive
                || policy.CollectionMode != PosPaymentCollectionMode.ManualExternalRecord
                || policy.RequiredValueLedgerKind != PosPaymentValueLedgerKind.None));

    /// <summary>
    /// Binds the cashier's lease to the operational envelope the same way as a reversal actor, but
    /// with the payment permission, or the delivery permission for a courier collection.
    /// </summary>
    private static bool TryCreateActor(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        bool courierCollection,
        out PosPaymentLocalCurrentActor actor,
        out string reason)
    {
        actor = null!;
        // This default reason covers the authority check and the envelope binding. Only the epoch
        // check replaces it with a different failure reason.
        reason = "local-current-payment-actor-unauthorized";
        // A single clock read is used for both authority checks, so they judge the lease at the
        // same instant.
        var now = DateTimeOffset.UtcNow;
        // A courier collection needs a usable payment lease plus courier permission. Any other
        // payment needs full local payment authority.
        if (protectedLease is null
            || !(courierCollection
                ? HybridEdgeLocalCurrentPaymentAuthorizationV1.HasUsableLocalPaymentLease(protectedLease, now)
                  && HybridEdgeLocalCurrentPaymentAuthorizationV1.HasCourierPermission(protectedLease)
                : HybridEdgeLocalCurrentPaymentAuthorizationV1.HasUsableLocalPaymentAuthority(protectedLease, now)))
        {
            return false;
        }

        var lease = protectedLease;
        var operational = request.OperationalEnvelope;
        // Every identity in the request and its actor envelope must equal the lease exactly, and
        // the envelope and creation time must be present. Any single mismatch refuses.
        if (operational is null
            || request.CreatedAtUtc is null
            || !string.Equals(request.DeviceId, lease.DeviceId, StringComparison.Ordinal)
            || !string.Equals(request.UserId, lease.UserId, StringComparison.Ordinal)
            || !string.Equals(operational.Actor.DeviceId, lease.DeviceId, StringComparison.Ordinal)
            || !string.Equals(operational.Actor.UserId, lease.UserId, StringComparison.Ordinal)
            || operational.Actor.BusinessId != lease.BusinessId
            || !string.Equals(operational.Actor.NodeId, lease.NodeId, StringComparison.Ordinal)
            || operational.Actor.RoleVersion != lease.RoleVersion)
        {
            return false;
        }

        var authorityEpoch = operational.Authority.AuthorityEpoch;
        // The epoch must be positive and below long.MaxValue; for example, 0 or a negative epoch
        // refuses with the authority reason.
        if (authorityEpoch <= 0 || authorityEpoch == long.MaxValue)
        {
            reason = "local-current-payment-authority-invalid";
            return false;
        }

        // The actor id is a deterministic UUID over the lease revision hash and identity fields.
        // The same lease revision always yields the same id, and a new revision yields a new one.
        // Changing the domain string or the field names changes every id.
        var actorStableSyncId = DeterministicUuidV8.Create(
            "pos.payment.local-actor.v1",
            DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
            {
                leaseRevisionSha256 = lease.LocalLeaseRevisionSha256,
                businessId = lease.BusinessId,
                nodeId = lease.NodeId,
                deviceId = lease.DeviceId,
                userId = lease.UserId,
                roleVersion = lease.RoleVersion
            })).CanonicalUtf8.AsSpan()).ToString("D");
        // Both verification flags are set to true because every check above has passed by this
        // point.
        actor = new PosPaymentLocalCurrentActor(
            lease.BusinessId!.Value,
            lease.NodeId!,
            lease.DeviceId!,
            lease.UserId!,
            actorStableSyncId,
            authorityEpoch,
            IsAuthenticated: true,
            IsPaymentPermissionVerified: true,
            UserScopeSha256: EdgeUserScopeV1.ComputeSha256(Guid.ParseExact(lease.UserId!, "D")),
            RoleVersion: lease.RoleVersion!.Value);
        // On success the reason is empty, never null.
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Evidence combines the order snapshot after the write with the kernel's amounts.
    /// </summary>
    private static HybridEdgeLocalCurrentPaymentResultEvidenceV1 CreateLocalResultEvidence(
        PosPaymentCreateResult kernelResult,
        LocalCurrentOrderSnapshot snapshot)
    {
        // Only the first cash movement intent is recorded. A default or empty array means no
        // drawer evidence.
        var cashMovement = kernelResult.CashMovementIntents.IsDefaultOrEmpty
            ? null
            : kernelResult.CashMovementIntents[0];
        return new HybridEdgeLocalCurrentPaymentResultEvidenceV1(
            snapshot.Status,
            snapshot.Revision,
            snapshot.AmountPaid,
            snapshot.AmountDue,
            kernelResult.ChangeAmount,
            snapshot.Items.Select(item => new HybridEdgeLocalCurrentPaymentResultingItemV1(
                    item.OrderItemStableSyncId,
                    item.Revision,
                    item.QuantityPaid,
                    item.Status))
                .ToImmutableArray(),
            kernelResult.CapturedAmount,
            kernelResult.PaymentIntents.IsDefaultOrEmpty ? null : kernelResult.PaymentIntents[0].Amount,
            snapshot.FinalAmount,
            cashMovement is null
                ? null
                : new HybridEdgeLocalCurrentCashResultEvidenceV1(
                    cashMovement.PreviousVersion,
                    cashMovement.PreviousExpectedClosingAmount,
                    cashMovement.ResultingExpectedClosingAmount));
    }

    /// <summary>
    /// Builds an anonymous response shape. The change amount is passed in because callers compute
    /// it from the evidence.
    /// </summary>
    private static object CreateLocalRefundResponseResult(
        HybridEdgeLocalCurrentPaymentRefundResultEvidenceV1 evidence,
        decimal changeAmount)
    {
        return new
        {
            evidence.Status,
            evidence.ResultingOrderVersion,
            evidence.AmountPaid,
            evidence.AmountDue,
            ChangeAmount = changeAmount,
            evidence.FinalAmount,
            evidence.RefundedAmount,
            evidence.PaymentSourceOperationId,
            evidence.CashMovement,
            evidence.CashShiftSyncId
        };
    }

    /// <summary>
    /// Sums what the order's payments captured and what was already returned from them. Any row
    /// without both amounts (a held payment, for one) leaves the totals unknown.
    /// </summary>
    private static bool TryReadOrderReturnTotals(
        LocalCurrentExactPaymentHistory history,
        out decimal capturedTotal,
        out decimal returnedTotal)
    {
        // Both totals are reset on every failing path, so callers never see partial sums.
        capturedTotal = 0m;
        returnedTotal = 0m;
        // Rows that are not JSON objects are skipped without making the totals unknown. An empty
        // history gives 0 and 0 and returns true.
        foreach (var row in history.Payments.OfType<JsonObject>())
        {
            // A row missing either amount, or holding one that is not readable as a decimal, makes
            // the whole result unknown.
            if (!TryReadJsonDecimal(row, "capturedAmount", out var captured)
                || !TryReadJsonDecimal(row, "refundedAmount", out var refunded))
            {
                capturedTotal = 0m;
                returnedTotal = 0m;
                return false;
            }

            capturedTotal += captured;
            returnedTotal += refunded;
        }

        // Rounding happens once, after summing. For example, 10.005 plus 5 sums to 15.005 and
        // rounds to 15.01.
        capturedTotal = Money(capturedTotal);
        returnedTotal = Money(returnedTotal);
        return true;
    }

    /// <summary>
    /// Gives back the paid units the refunded payment settled, in proportion to the refunded share
    /// of its capture: refunding 10.00 of a 40.00 payment that paid 2 units of an item frees 0.5.
    /// Quantities are cut to three decimals and never go below zero.
    /// </summary>
    private static ImmutableArray<LocalCurrentOrderItemFact> ReleaseRefundedPaymentUnits(
        LocalCurrentOrderReadResult current,
        LocalCurrentOrderRefundLedgerFact refund,
        string paymentStableSyncId,
        LocalCurrentOrderSnapshot order)
    {
        // The payment is matched by stable id; more than one match makes SingleOrDefault throw.
        var payment = current.PaymentLedger.IsDefault
            ? null
            : current.PaymentLedger.SingleOrDefault(fact =>
                string.Equals(fact.PaymentStableSyncId, paymentStableSyncId, StringComparison.Ordinal));
        // The payment's own allocations are preferred. Otherwise the order-level allocations for
        // this payment id are used, and default arrays count as none.
        var allocations = payment is null
            ? ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact>.Empty
            : !payment.ItemAllocations.IsDefault
                ? payment.ItemAllocations
                : current.PaymentItemAllocations.IsDefault
                    ? ImmutableArray<LocalCurrentOrderPaymentItemAllocationFact>.Empty
                    : current.PaymentItemAllocations
                        .Where(allocation => string.Equals(
                            allocation.PaymentStableSyncId, paymentStableSyncId, StringComparison.Ordinal))
                        .ToImmutableArray();
        // Items come back unchanged when the payment is missing, has no positive capture, or has
        // no allocations.
        if (payment?.Captured is not { } capturedAmount || capturedAmount <= 0m || allocations.IsEmpty)
        {
            return order.Items;
        }

        // The share is capped at 1, so refunding 50.00 of a 40.00 capture releases everything
        // allocated and no more.
        var share = Math.Min(1m, refund.Amount / capturedAmount);
        // Allocations that are null or not positive are ignored. The rest are summed per item,
        // scaled and cut toward zero at three decimals: one unit at a share of 10/30 releases
        // 0.333.
        var released = allocations
            .Where(allocation => allocation.AllocatedQuantity is > 0m)
            .GroupBy(allocation => allocation.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => decimal.Round(
                    group.Sum(allocation => allocation.AllocatedQuantity!.Value) * share,
                    3,
                    MidpointRounding.ToZero),
                StringComparer.Ordinal);
        // Items with nothing released keep their quantity. Others subtract the released units,
        // floored at zero.
        return order.Items
            .Select(item => released.TryGetValue(item.OrderItemStableSyncId, out var units) && units > 0m
                ? item with { QuantityPaid = Math.Max(0m, item.QuantityPaid - units) }
                : item)
            .ToImmutableArray();
    }

    private static bool TryCreateRefundAcceptedResponseResult(
        HybridEdgeLocalCurrentPaymentJournalAcceptedLookupResultV1 persisted,
        out object responseResult)
    {
        responseResult = null!;
        // The buffer belongs to the persisted lookup and is wiped in the finally block, so it
        // cannot be read again after this call.
        var canonical = persisted.CanonicalLocalResultJsonUtf8;
        // A missing or empty buffer means no stored evidence to answer from.
        if (canonical is null || canonical.Length <= 0)
        {
            return false;
        }

        try
        {
            var evidence = JsonSerializer
                .Deserialize<HybridEdgeLocalCurrentPaymentRefundResultEvidenceV1>(canonical);
            if (evidence is null)
            {
                return false;
            }

            var amountPaid = evidence.AmountPaid;
            var finalAmount = evidence.FinalAmount;
            // Change is recomputed rather than stored. For example, paid 50.00 against final 42.50
            // gives 7.50, and it is never negative.
            var changeAmount = amountPaid > finalAmount
                ? amountPaid - finalAmount
                : 0m;
            responseResult = CreateLocalRefundResponseResult(
                evidence,
                changeAmount);
            return true;
        }
        catch (JsonException)
        {
            // Only JSON errors map to false; any other exception propagates after the wipe.
            return false;
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Kernel rejection codes that point at a stale local payment-type copy rather than a real
    /// refusal. Matching is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> PaymentTypeCopyRefusalCodes =
        new(StringComparer.Ordinal)
        {
            "payment-type-inactive",
            "manual-payment-collection-online-only",
            "payment-approval-required",
            "payment-commission-online-only",
            "payment-amount-out-of-range",
            "revenue-center-not-allowed"
        };

    private sealed partial record LocalRefundSource
    {
        /// <summary>
        /// This partial record is split over two declarations. The constructor assigns all ten
        /// properties, three declared here and seven in the other part.
        /// </summary>
        public LocalRefundSource(
            string PaymentStableSyncId,
            string PaymentTypeStableSyncId,
            string OriginalPaymentReceiptId,
            string OriginalPaymentResultSha256,
            long ExpectedPaymentRevision,
            decimal TenderedAmount,
            decimal CapturedAmount,
            decimal RefundedAmount,
            decimal RemainingReturnCapacity,
            bool AffectsCashDrawer)
        {
            this.PaymentStableSyncId = PaymentStableSyncId;
            this.PaymentTypeStableSyncId = PaymentTypeStableSyncId;
            this.OriginalPaymentReceiptId = OriginalPaymentReceiptId;
            this.OriginalPaymentResultSha256 = OriginalPaymentResultSha256;
            this.ExpectedPaymentRevision = ExpectedPaymentRevision;
            this.TenderedAmount = TenderedAmount;
            this.CapturedAmount = CapturedAmount;
            this.RefundedAmount = RefundedAmount;
            this.RemainingReturnCapacity = RemainingReturnCapacity;
            this.AffectsCashDrawer = AffectsCashDrawer;
        }

        public string PaymentStableSyncId { get; init; }

        public string PaymentTypeStableSyncId { get; init; }

        public string OriginalPaymentReceiptId { get; init; }
    }

    /// <summary>
    /// The value must parse in the hyphenated D format, be non-empty, and round-trip to the same
    /// text. Since the D format prints lowercase, uppercase input is refused, and null fails the
    /// parse.
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
    {
        return Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty
            && parsed.ToString("D") == value;
    }

    /// <summary>
    /// A reason has 1 to 500 characters, no leading or trailing whitespace, and no control
    /// characters anywhere.
    /// </summary>
    private static bool IsRefundReason(string? value)
    {
        return value is not null
            && value.Length is > 0 and <= 500
            && value == value.Trim()
            && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Rounds to cents with halves away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Money(decimal value)
    {
        return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    private static bool TryCreateReversalActor(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult protectedLease,
        out PosPaymentReversalLocalCurrentActor actor,
        out string reason)
    {
        actor = null!;
        reason = "local-current-payment-reversal-actor-invalid";
        // Unlike the payment actor, this check uses no clock. It needs a valid lease, a positive
        // business id and role version, and non-empty node, device and user ids.
        if (protectedLease is not { IsValid: true }
            || protectedLease.BusinessId is not > 0
            || string.IsNullOrEmpty(protectedLease.NodeId)
            || string.IsNullOrEmpty(protectedLease.DeviceId)
            || string.IsNullOrEmpty(protectedLease.UserId)
            || protectedLease.RoleVersion is not > 0)
        {
            reason = "local-current-payment-reversal-actor-unauthorized";
            return false;
        }

        var lease = protectedLease;
        var nodeId = lease.NodeId;
        var deviceId = lease.DeviceId;
        var userId = lease.UserId;
        var operational = request.OperationalEnvelope;
        // Same envelope binding as the payment actor, plus refund permission on the lease; any
        // failure gives the unauthorized reason.
        if (operational is null
            || request.CreatedAtUtc is null
            || !string.Equals(request.DeviceId, deviceId, StringComparison.Ordinal)
            || !string.Equals(request.UserId, userId, StringComparison.Ordinal)
            || !string.Equals(operational.Actor.DeviceId, deviceId, StringComparison.Ordinal)
            || !string.Equals(operational.Actor.UserId, userId, StringComparison.Ordinal)
            || operational.Actor.BusinessId != lease.BusinessId
            || !string.Equals(operational.Actor.NodeId, nodeId, StringComparison.Ordinal)
            || operational.Actor.RoleVersion != lease.RoleVersion
            || !HybridEdgeLocalCurrentPaymentReversalAuthorizationV1
                .HasRefundPermission(lease))
        {
            reason = "local-current-payment-reversal-actor-unauthorized";
            return false;
        }

        var authorityEpoch = operational.Authority.AuthorityEpoch;
        // Same epoch range as for payments, but with a reversal-specific reason.
        if (authorityEpoch <= 0 || authorityEpoch == long.MaxValue)
        {
            reason = "local-current-payment-reversal-authority-invalid";
            return false;
        }

        string userScopeHash;
        // The user id must parse in D format. A bad id returns its own reason instead of letting
        // the FormatException escape.
        try
        {
            userScopeHash = EdgeUserScopeV1.ComputeSha256(Guid.ParseExact(userId, "D"));
        }
        catch (FormatException)
        {
            reason = "local-current-payment-reversal-user-invalid";
            return false;
        }

        // A different domain string from the payment actor, so the same lease gives a different
        // actor id for reversals than for payments.
        var actorStableSyncId = DeterministicUuidV8.Create(
            "pos.payment-reversal.local-actor.v1",
            DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
            {
                leaseRevisionSha256 = lease.LocalLeaseRevisionSha256,
                businessId = lease.BusinessId,
                nodeId,
                deviceId,
                userId,
                roleVersion = lease.RoleVersion
            })).CanonicalUtf8.AsSpan()).ToString("D");
        // The node, device and user locals were checked non-empty above; only business id and role
        // version need the null-forgiving access.
        actor = new PosPaymentReversalLocalCurrentActor(
            lease.BusinessId!.Value,
            nodeId,
            deviceId,
            userId,
            actorStableSyncId,
            authorityEpoch,
            IsAuthenticated: true,
            IsReversalPermissionVerified: true,
            UserScopeSha256: userScopeHash,
            RoleVersion: lease.RoleVersion!.Value);
        // Success leaves the reason empty.
        reason = string.Empty;
        return true;
    }

    private static bool PaymentTypeMatchesPayload(
        PosPaymentTypePolicySnapshot policy,
        HybridEdgePosPaymentReversalPayloadV1 payload)
    {
        // The payment type id must match ordinally, and the policy category must map to a reversal
        // category equal to the payload's. The collection mode is compared as its integer value,
        // and an unmapped category fails.
        return string.Equals(
                policy.PaymentTypeStableSyncId,
                payload.PaymentTypeStableSyncId,
                StringComparison.Ordinal)
            && MapReversalTenderCategory(policy.Category) is { } category
            && category == (PaymentTenderCategory)payload.PaymentTypeCategory
            && (int)policy.CollectionMode == payload.CollectionMode;
    }

    private static PaymentTenderCategory? MapReversalTenderCategory(
        PosPaymentTenderCategory category)
    {
        // Each listed category maps to the member of the same name; any other value maps to null.
        return category switch
        {
            PosPaymentTenderCategory.Cash => PaymentTenderCategory.Cash,
            PosPaymentTenderCategory.MobilePayment => PaymentTenderCategory.MobilePayment,
            PosPaymentTenderCategory.BankPaymentChannel => PaymentTenderCategory.BankPaymentChannel,
            PosPaymentTenderCategory.CreditCard => PaymentTenderCategory.CreditCard,
            PosPaymentTenderCategory.OnlinePayment => PaymentTenderCategory.OnlinePayment,
            PosPaymentTenderCategory.CustomerAccount => PaymentTenderCategory.CustomerAccount,
            PosPaymentTenderCategory.GiftCard => PaymentTenderCategory.GiftCard,
            PosPaymentTenderCategory.PublicInstitutionSupport
                => PaymentTenderCategory.PublicInstitutionSupport,
            PosPaymentTenderCategory.Other => PaymentTenderCategory.Other,
            PosPaymentTenderCategory.MealCard => PaymentTenderCategory.MealCard,
            PosPaymentTenderCategory.Voucher => PaymentTenderCategory.Voucher,
            PosPaymentTenderCategory.BankTransfer => PaymentTenderCategory.BankTransfer,
            _ => null
        };
    }

    private static bool HasLegacyHybridEdgeJournalReceipt(
        HybridEdgePosPaymentReversalPayloadV1 payload)
    {
        // Only the length and the prefix are checked; the remaining characters are not validated.
        return payload.OriginalPaymentReceiptId.Length == 38
            && payload.OriginalPaymentReceiptId.StartsWith("hecv2_", StringComparison.Ordinal);
    }

    private static bool TryResolveReversalSourceEvidence(
        LocalCurrentOrderReadResult read,
        LocalCurrentExactPaymentHistory exactHistory,
        HybridEdgePosPaymentReversalPayloadV1 payload,
        out PosPaymentReversalLocalCurrentSourceEvidence evidence,
        out string reason)
    {
        evidence = null!;
        // The generic source reason covers every failure except a stale revision.
        reason = "local-current-payment-reversal-source-invalid";
        // The ledger row is found by source operation id; duplicates make SingleOrDefault throw.
        var payment = read.PaymentLedger.SingleOrDefault(item =>
            string.Equals(
                item.SourceOperationId,
                payload.PaymentSourceOperationId,
                StringComparison.Ordinal));
        // Only an untouched, fully captured payment can be reversed. It must not be a courier
        // collection, its ids, type, currency, hash and amount must all match the payload, and the
        // remaining amount must equal the full amount. A 25.00 payment with 15.00 remaining fails.
        if (payment?.Captured is not { } paymentAmount
            || IsLocalCourierCollection(payment)
            || payment.Lifecycle != LocalCurrentOrderPaymentLifecycle.Captured
            || payment.PaymentStableSyncId != payload.PaymentStableSyncId
            || payment.PaymentStableSyncId != payment.SourceOperationId
            || payment.PaymentTypeStableSyncId != payload.PaymentTypeStableSyncId
            || payment.CurrencyCode != payload.CurrencyCode
            || payment.ResultSha256 != payload.OriginalPaymentResultSha256
            || paymentAmount != payload.Amount
            || payload.RemainingReversibleAmount != payload.Amount
            || exactHistory is null
            || exactHistory.OrderVersion != read.Current?.Revision)
        {
            return false;
        }

        // The matching history row is found by source operation id; more than one match throws.
        var paymentRow = exactHistory.Payments
            .OfType<JsonObject>()
            .SingleOrDefault(row => string.Equals(
                (string?)row["sourceOperationId"],
                payload.PaymentSourceOperationId,
                StringComparison.Ordinal));
        // Receipt id, result hash, return capacity, expected revision and drawer flag from history
        // must all equal the payload.
        if (paymentRow is null
            || !string.Equals(
                (string?)paymentRow["originalPaymentReceiptId"],
                payload.OriginalPaymentReceiptId,
                StringComparison.Ordinal)
            || !string.Equals(
                (string?)paymentRow["originalPaymentResultSha256"],
                payload.OriginalPaymentResultSha256,
                StringComparison.Ordinal)
            || !TryReadJsonDecimal(paymentRow, "remainingReturnCapacity", out var capacity)
            || capacity != payload.RemainingReversibleAmount
            || !TryReadJsonLong(paymentRow, "expectedPaymentRevision", out var revision)
            || revision != payload.ExpectedPaymentRevision
            || paymentRow["affectsCashDrawer"] is not JsonValue affectsCashDrawerValue
            || !affectsCashDrawerValue.TryGetValue<bool>(out var affectsCashDrawer)
            || affectsCashDrawer != payload.AffectsCashDrawer)
        {
            return false;
        }

        // Counts refunds already recorded against this payment, across the whole refund ledger.
        var refundCount = read.RefundLedger.Count(refund =>
            string.Equals(
                refund.PaymentSourceOperationId,
                payload.PaymentSourceOperationId,
                StringComparison.Ordinal));
        // The expected revision must be one past that count. With no prior refunds the payload
        // must say 1; any other value is stale.
        if (payload.ExpectedPaymentRevision != refundCount + 1)
        {
            reason = "local-current-payment-reversal-source-revision-stale";
            return false;
        }

        // Receipt id and hash fill both their slots from the payload because the history row was
        // just shown to equal it.
        evidence = new PosPaymentReversalLocalCurrentSourceEvidence(
            payload.PaymentStableSyncId,
            payload.PaymentSourceOperationId,
            payload.ExpectedPaymentRevision,
            refundCount + 1,
            payload.OriginalPaymentReceiptId,
            payload.OriginalPaymentReceiptId,
            payload.OriginalPaymentResultSha256,
            payload.OriginalPaymentResultSha256,
            payload.RemainingReversibleAmount,
            IsReceiptVerified: true);
        reason = string.Empty;
        return true;
    }

    private static bool TryReadJsonDecimal(
        JsonObject row,
        string propertyName,
        out decimal value)
    {
        value = 0;
        // An absent property or a non-value node gives false, and the value is left at 0.
        return row[propertyName] is JsonValue json && json.TryGetValue(out value);
    }

    private static bool TryReadJsonLong(
        JsonObject row,
        string propertyName,
        out long value)
    {
        value = 0;
        if (row[propertyName] is not JsonValue json)
        {
            return false;
        }

        // A node built from an int value may not answer as long, so int is tried second and
        // widened.
        if (json.TryGetValue(out value))
        {
            return true;
        }

        if (!json.TryGetValue(out int intValue))
        {
            return false;
        }

        value = intValue;
        return true;
    }

    private static bool HasCustomerOrOpenAccountLedgerHistory(LocalCurrentOrderReadResult read)
    {
        // Customer account and credit tenders are matched by exact category strings; a default
        // ledger counts as no history.
        return !read.PaymentLedger.IsDefault
            && read.PaymentLedger.Any(payment => payment.TenderCategory
                is "CustomerAccount" or "CustomerCredit" or "Credit");
    }

    private static bool IsCourierCollection(LocalCurrentOrderSnapshot current)
    {
        // Only orders whose type is exactly "Delivery" and that still have an amount due count.
        return string.Equals(current.OrderType, "Delivery", StringComparison.Ordinal)
            && current.AmountDue > 0m;
    }

    private static bool TryBuildReversalAcceptedWrite(
        PosPaymentReversalLocalCurrentInput input,
        LocalCurrentOrderReadResult currentRead,
        PosPaymentReversalLocalCurrentResult result,
        string resultSha256,
        out LocalCurrentOrderAcceptedWrite acceptedWrite,
        out string reason)
    {
        acceptedWrite = null!;
        // Every structural mismatch below returns this single reason.
        reason = "local-current-payment-reversal-write-invalid";
        var current = currentRead.Current;
        // The kernel must yield exactly one reversal intent and a resulting order one version past
        // both the input and the current revision, with the same item counts. For example, current
        // revision 7 requires input 7 and result 8.
        if (current is null
            || result.ResultingOrder is not { } resultingOrder
            || result.KernelResult.ReversalIntents.Length != 1
            || resultingOrder.Version != input.CurrentRevision + 1L
            || input.CurrentRevision != current.Revision
            || result.ResultingItemFacts.IsDefault
            || result.ResultingItemFacts.Length != current.Items.Length
            || resultingOrder.Items.IsDefault
            || resultingOrder.Items.Length != current.Items.Length)
        {
            return false;
        }

        // Both lookups are keyed by item id; duplicate ids make ToDictionary throw.
        var itemFacts = result.ResultingItemFacts.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        var kernelItems = resultingOrder.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        var items = ImmutableArray.CreateBuilder<LocalCurrentOrderItemFact>(current.Items.Length);
        foreach (var item in current.Items)
        {
            // Each current item needs a matching fact and kernel item with equal revision and
            // quantity, and an equal returned quantity on the fact. Paid quantity may only stay or
            // fall, so a reversal can never add paid units.
            if (!itemFacts.TryGetValue(item.OrderItemStableSyncId, out var fact)
                || fact.Revision != item.Revision
                || fact.Quantity != item.Quantity
                || fact.ReturnedQuantity != item.ReturnedQuantity
                || fact.QuantityPaid > item.QuantityPaid
                || !kernelItems.TryGetValue(item.OrderItemStableSyncId, out var kernelItem)
                || kernelItem.Version != item.Revision
                || kernelItem.Quantity != fact.Quantity
                || kernelItem.QuantityPaid != fact.QuantityPaid)
            {
                return false;
            }

            // Only the paid quantity and status change; every other item field is kept from the
            // current snapshot.
            items.Add(item with
            {
                QuantityPaid = fact.QuantityPaid,
                Status = kernelItem.Status
            });
        }

        // Order money fields and the version come from the kernel. Both ledgers are marked known
        // and the pending-migration flag is cleared.
        var updatedOrder = current with
        {
            Revision = resultingOrder.Version,
            Status = resultingOrder.Status,
            CurrencyCode = resultingOrder.CurrencyCode,
            TotalAmount = resultingOrder.TotalAmount,
            DiscountAmount = resultingOrder.DiscountAmount,
            TaxAmount = resultingOrder.TaxAmount,
            FinalAmount = resultingOrder.FinalAmount,
            AmountPaid = resultingOrder.AmountPaid,
            AmountDue = resultingOrder.AmountDue,
            ChangeAmount = resultingOrder.ChangeAmount,
            Items = items.ToImmutable(),
            PaymentLedgerState = LocalCurrentOrderFactState.Known,
            RefundLedgerState = LocalCurrentOrderFactState.Known,
            MigrationPending = false
        };
        var intent = result.KernelResult.ReversalIntents[0];
        // The allocation id depends only on the reversal and payment operation ids, so replaying
        // the same reversal yields the same id.
        var allocationId = DeterministicUuidV8.Create(
            "pos.payment-reversal.local-current.allocation.v1",
            DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
            {
                sourceOperationId = intent.SourceOperationId,
                sourcePaymentOperationId = intent.PaymentSourceOperationId
            })).CanonicalUtf8.AsSpan()).ToString("D");
        // The allocation records the reversal as a local operation and carries the result hash.
        var allocation = new LocalCurrentOrderRefundPaymentAllocationFact(
            allocationId,
            intent.SourceOperationId,
            intent.PaymentSourceOperationId,
            intent.Amount,
            intent.OccurredAtUtc,
            "local-operation",
            intent.SourceOperationId,
            null,
            resultSha256);
        // The reversal's own source operation id serves as both refund ids. The kind is Reversal,
        // with one allocation and no item return facts.
        var refund = new LocalCurrentOrderRefundLedgerFact(
            intent.SourceOperationId,
            intent.SourceOperationId,
            intent.PaymentSourceOperationId,
            intent.Amount,
            intent.CurrencyCode,
            "Accepted",
            intent.OccurredAtUtc,
            intent.Reason,
            intent.IdempotencyKey,
            resultSha256,
            "local-operation",
            null,
            null,
            LocalCurrentOrderRefundKind.Reversal,
            ImmutableArray.Create(allocation),
            default(ImmutableArray<LocalCurrentOrderItemReturnFact>));
        // The write is based on the input revision and adds no payment facts, only the single
        // refund.
        acceptedWrite = new LocalCurrentOrderAcceptedWrite(
            currentRead.Key,
            input.CurrentRevision,
            updatedOrder,
            resultSha256,
            ImmutableArray<LocalCurrentOrderPaymentLedgerFact>.Empty,
            ImmutableArray.Create(refund),
            default);
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The first reversal intent is indexed directly, so callers must pass a result with at least
    /// one. The cash movement is supplied separately.
    /// </summary>
    private static HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1 CreateLocalReversalResultEvidence(
        PosPaymentReversalResult kernelResult,
        LocalCurrentOrderSnapshot snapshot,
        PosCashMovementIntent? cashMovement)
    {
        return new HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1(
            snapshot.Status,
            snapshot.Revision,
            snapshot.AmountPaid,
            snapshot.AmountDue,
            snapshot.FinalAmount,
            kernelResult.ReversalIntents[0].Amount,
            kernelResult.ReversalIntents[0].PaymentSourceOperationId,
            snapshot.Items.Select(item => new HybridEdgeLocalCurrentPaymentResultingItemV1(
                    item.OrderItemStableSyncId,
                    item.Revision,
                    item.QuantityPaid,
                    item.Status))
                .ToImmutableArray(),
            cashMovement is null
                ? null
                : new HybridEdgeLocalCurrentCashResultEvidenceV1(
                    cashMovement.PreviousVersion,
                    cashMovement.PreviousExpectedClosingAmount,
                    cashMovement.ResultingExpectedClosingAmount));
    }

    /// <summary>
    /// Unlike the refund response, this shape includes the resulting items and has no cash shift
    /// id.
    /// </summary>
    private static object CreateLocalReversalResponseResult(
        HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1 evidence,
        decimal changeAmount)
    {
        return new
        {
            evidence.Status,
            evidence.ResultingOrderVersion,
            evidence.AmountPaid,
            evidence.AmountDue,
            ChangeAmount = changeAmount,
            evidence.FinalAmount,
            evidence.ReversedAmount,
            evidence.PaymentSourceOperationId,
            evidence.ResultingItems,
            evidence.CashMovement
        };
    }

    private static bool TryCreateReversalAcceptedResponseResult(
        HybridEdgeLocalCurrentPaymentJournalAcceptedLookupResultV1 persisted,
        out object responseResult)
    {
        responseResult = null!;
        var canonical = persisted.CanonicalLocalResultJsonUtf8;
        // Same handling as the refund variant: a missing or empty buffer gives false, and the
        // buffer is wiped on every exit.
        if (canonical is null || canonical.Length <= 0)
        {
            return false;
        }

        try
        {
            var evidence = JsonSerializer
                .Deserialize<HybridEdgeLocalCurrentPaymentReversalResultEvidenceV1>(canonical);
            if (evidence is null)
            {
                return false;
            }

            var amountPaid = evidence.AmountPaid;
            var finalAmount = evidence.FinalAmount;
            // Change is the excess of paid over final, never negative.
            var changeAmount = amountPaid > finalAmount
                ? amountPaid - finalAmount
                : 0m;
            responseResult = CreateLocalReversalResponseResult(evidence, changeAmount);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static byte[] CreateCanonicalReversalResultEvidence(object evidence)
    {
        // The buffer starts empty so the wipe in finally is harmless if serialization throws.
        byte[] utf8 = Array.Empty<byte>();
        try
        {
            utf8 = JsonSerializer.SerializeToUtf8Bytes(evidence);
            // Only the intermediate serializer output is wiped; the caller owns the returned
            // canonical bytes.
            return CanonicalJsonV1.CanonicalizeToUtf8(utf8);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(utf8);
        }
    }

    private async Task<LocalRefundSource?> ReadLocalRefundSourceAsync(
        int businessId,
        string nodeId,
        string paymentSourceOperationId,
        LocalCurrentOrderReadResult currentRead,
        CancellationToken cancellationToken)
    {
        // Only local-operation payments with this source id are taken. Two rows are enough to tell
        // one from many.
        var payments = currentRead.PaymentLedger.IsDefault
            ? Array.Empty<LocalCurrentOrderPaymentLedgerFact>()
            : currentRead.PaymentLedger
                .Where(payment => payment.SourceOperationId == paymentSourceOperationId
                    && payment.SourceKind == "local-operation")
                .Take(2)
                .ToArray();
        // No refund source when there is not exactly one such payment, when it is not captured,
        // when it is customer account or credit, or when it is a courier collection.
        if (payments.Length != 1
            || payments[0].Lifecycle != LocalCurrentOrderPaymentLifecycle.Captured
            || payments[0].TenderCategory is "CustomerAccount" or "CustomerCredit" or "Credit"
            || IsLocalCourierCollection(payments[0]))
        {
            return null;
        }

        // The exact history is a separate read, so its order version is compared with the snapshot
        // below.
        var history = await _currentOrderStore
            .ReadExactPaymentHistoryAsync(
                businessId,
                nodeId,
                currentRead.Key.OrderStableSyncId,
                cancellationToken)
            .ConfigureAwait(false);
        // A null history leaves entry null; duplicate rows for the id make SingleOrDefault throw.
        var entry = history?.Payments
            .OfType<JsonObject>()
            .SingleOrDefault(candidate =>
                (string?)candidate["sourceOperationId"] == paymentSourceOperationId);
        // The history must match the current revision, and a payment already marked reversed
        // cannot be refunded.
        if (entry is null
            || history!.OrderVersion != currentRead.Current?.Revision
            || (bool?)entry["isReversed"] == true)
        {
            return null;
        }

        // A receipt id must be present and non-empty.
        var originalReceiptId = (string?)entry["originalPaymentReceiptId"];
        if (string.IsNullOrEmpty(originalReceiptId))
        {
            return null;
        }

        // Only the length of 64 characters is checked, not the content.
        var originalResultSha256 = (string?)entry["originalPaymentResultSha256"];
        if (originalResultSha256 is not { Length: 64 })
        {
            return null;
        }

        var paymentTypeStableSyncId = (string?)entry["paymentTypeSyncId"];
        // The payment type id, expected revision, tendered, captured and remaining amounts must
        // all be readable, or there is no source.
        if (paymentTypeStableSyncId is null
            || !TryReadJsonLong(entry, "expectedPaymentRevision", out var expectedPaymentRevision)
            || !TryReadJsonDecimal(entry, "amount", out var tenderedAmount)
            || !TryReadJsonDecimal(entry, "capturedAmount", out var capturedAmount)
            || !TryReadJsonDecimal(entry, "remainingReturnCapacity", out var remainingReturnCapacity))
        {
            return null;
        }

        // The drawer flag must be present, capture and remaining capacity must be positive, and
        // the tendered amount cannot be below the captured amount.
        var affectsCashDrawer = (bool?)entry["affectsCashDrawer"];
        if (affectsCashDrawer is null
            || capturedAmount <= 0m
            || remainingReturnCapacity <= 0m
            || tenderedAmount < capturedAmount)
        {
            return null;
        }

        // A missing refunded amount counts as nothing refunded yet.
        var refundedAmount = TryReadJsonDecimal(entry, "refundedAmount", out var refunded)
            ? refunded
            : 0m;
        // The figures must agree to the cent. For example, a 40.00 capture with 10.00 refunded
        // must show 30.00 remaining; 29.99 gives no source.
        if (Money(capturedAmount - refundedAmount) != remainingReturnCapacity)
        {
            return null;
        }

        // The payment type's local policy must be readable and must still be a manual external
        // record.
        var policyRead = await _currentOrderStore
            .ReadPaymentPolicyAsync(
                businessId,
                nodeId,
                paymentTypeStableSyncId,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        if (!policyRead.IsAvailable
            || policyRead.Current?.PaymentTypePolicy.CollectionMode != PosPaymentCollectionMode.ManualExternalRecord)
        {
            return null;
        }

        // The stable id comes from the ledger row; everything else comes from the history entry
        // just validated.
        return new LocalRefundSource(
            payments[0].PaymentStableSyncId,
            paymentTypeStableSyncId,
            originalReceiptId,
            originalResultSha256,
            expectedPaymentRevision,
            tenderedAmount,
            capturedAmount,
            refundedAmount,
            remainingReturnCapacity,
            affectsCashDrawer.Value);
    }

    private sealed partial record LocalRefundSource
    {
        /// <summary>
        /// These seven properties are assigned by the constructor in the other part of this record.
        /// </summary>
        public string OriginalPaymentResultSha256 { get; init; }

        public long ExpectedPaymentRevision { get; init; }

        public decimal TenderedAmount { get; init; }

        public decimal CapturedAmount { get; init; }

        public decimal RefundedAmount { get; init; }

        public decimal RemainingReturnCapacity { get; init; }

        public bool AffectsCashDrawer { get; init; }
    }

    /// <summary>
    /// Chains two transactional side effects so they run one after the other on the same connection
    /// and transaction, first then second. If the first throws, the second never runs, and the
    /// exception reaches whoever owns the transaction.
    /// </summary>
    private sealed class CompositeLocalCurrentSideEffect(
        IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 first,
        IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 second)
        : IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1
    {
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeLocalCurrentOrderWriteContextV1 context,
            CancellationToken cancellationToken)
        {
            await first.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
            // Runs only after the first has completed, inside the same transaction.
            await second.ApplyAsync(connection, transaction, context, cancellationToken).ConfigureAwait(false);
        }
    }
}
