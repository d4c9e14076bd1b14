/*
 * Turns a refund request for one point-of-sale order into either an accepted refund payload, a
 * rejection, or a "requires online" answer. Compose validates the request, checks each pinned
 * artifact against its digest, checks the refund permission, and builds the verified current order
 * state. ComposeVerified then checks the order, chooses the refunded items, works out the amount,
 * and spreads it over the eligible tenders. Expected evidence failures come back as "requires
 * online" results rather than exceptions, while cancellation is rethrown. All helpers are static
 * and share no mutable state.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosOrderRefundIntentRuntimeAdapter
{
    /// <summary>
    /// Bundle types that must each appear exactly once in the request's artifacts; RequireArtifacts
    /// relies on this order when it fills ExactArtifacts by index.
    /// </summary>
    private static readonly ImmutableArray<string> RequiredBundleTypes = ImmutableArray.Create(
        "pos-bootstrap-v1",
        "pos-floor-v2",
        "pos-payment-policy-v1",
        "pos-payment-reversal-targets-v2",
        "pos-inventory-order-lifecycle-catalog-v2");

    /// <summary>
    /// Outcomes, in order: an invalid request or missing refund permission is Rejected, and an
    /// evidence exception of a listed type becomes RequiresOnline. Anything else is passed to
    /// ComposeVerified. A null request throws before the try block, so the catch filter never turns
    /// it into a result.
    /// </summary>
    public static PosOrderRefundIntentRuntimeResult Compose(
        PosOrderRefundIntentRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            if (!HasValidRequest(request))
            {
                return PosOrderRefundIntentRuntimeResult.Rejected(
                    "order-refund-intent-request-invalid");
            }
            var exact = RequireArtifacts(request);
            var bootstrap = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                AsMemory(exact.Bootstrap),
                exact.Bootstrap.Pin.PayloadSha256,
                request.BusinessId,
                request.UserScopeSha256,
                request.RoleVersion);
            // A business owner may refund even without the explicit CanIssueRefund grant; the
            // permission name is compared case-sensitively.
            if (!bootstrap.IsBusinessOwner
                && !bootstrap.GrantedPermissions.Contains(
                    "CanIssueRefund",
                    StringComparer.Ordinal))
            {
                return PosOrderRefundIntentRuntimeResult.Rejected(
                    "order-refund-intent-permission-denied");
            }
            var floor = PosFloorPayloadV2Validator.ParseAndValidate(
                AsMemory(exact.Floor),
                request.BusinessId,
                request.UserScopeSha256,
                request.RoleVersion);
            var policy = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
                AsMemory(exact.Policy),
                request.BusinessId,
                request.UserScopeSha256,
                request.RoleVersion);
            var targets = PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
                AsMemory(exact.Targets),
                request.BusinessId,
                request.UserScopeSha256,
                request.RoleVersion,
                exact.Targets.CapturedAtUtc);
            cancellationToken.ThrowIfCancellationRequested();
            // If the caller gave no local current proof, this uses its state only when it holds an
            // order-created proof for an order the signed floor lacks. Otherwise it builds the
            // state from the signed floor and targets. If a local current proof is present, the
            // state must be bound to the floor and targets digests.
            var signedCurrentState = request.CurrentState?.LocalCurrentProof is null
                ? request.CurrentState?.LocalOrderCreatedProof is not null
                  && !PosOrderRefundRuntimeAdapter.HasSignedFloorOrder(
                      floor,
                      request.OrderStableSyncId)
                    ? request.CurrentState
                    : PosOrderRefundRuntimeAdapter.CreateSignedCurrentState(
                        floor,
                        targets,
                        request.OrderStableSyncId,
                        exact.Floor.Pin.PayloadSha256,
                        exact.Targets.Pin.PayloadSha256)
                : PosOrderRefundRuntimeAdapter.RequireLocalCurrentArtifactBinding(
                    request.CurrentState,
                    exact.Floor.Pin.PayloadSha256,
                    exact.Targets.Pin.PayloadSha256);
            // The caller's state is preferred when present, and the binding check below compares
            // it with the signed state for this order and version.
            var currentState = request.CurrentState ?? signedCurrentState;
            PosOrderRefundRuntimeAdapter.RequireCurrentStateBinding(
                currentState,
                signedCurrentState,
                request.OrderStableSyncId,
                request.ExpectedOrderVersion);
            return ComposeVerified(request, currentState, policy);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on unchanged rather than reported as evidence being
            // unavailable.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or KeyNotFoundException
            or OverflowException
            or JsonException
            or PosBootstrapKernelSnapshotMappingException)
        {
            return PosOrderRefundIntentRuntimeResult.RequiresOnline(
                "order-refund-intent-evidence-unavailable");
        }
    }

    /// <summary>
    /// Runs only after the evidence has been verified. Each check returns a coded result as soon as
    /// it fails, so their order decides which code the caller sees when more than one would apply.
    /// </summary>
    private static PosOrderRefundIntentRuntimeResult ComposeVerified(
        PosOrderRefundIntentRuntimeRequest request,
        PosOrderRefundRuntimeCurrentState currentState,
        PosPaymentPolicyPayloadV1 policy)
    {
        var order = currentState.Snapshot;
        if (order.OrderStableSyncId != request.OrderStableSyncId
            || order.OrderVersion != request.ExpectedOrderVersion
            || !PosPaymentReversalOrderStatusesV1.IsSupported(order.OrderStatus))
        {
            return PosOrderRefundIntentRuntimeResult.RequiresOnline(
                "order-refund-intent-order-unavailable");
        }
        var cancellationExcess = string.Equals(
            request.SelectionKind,
            "cancellation-excess",
            StringComparison.Ordinal);
        // A cancelled order can only be refunded through the cancellation-excess path, and only
        // when its final amount is exactly zero.
        if (string.Equals(
                order.OrderStatus,
                "Cancelled",
                StringComparison.Ordinal)
            && (!cancellationExcess || order.FinalAmount != 0m))
        {
            return PosOrderRefundIntentRuntimeResult.Rejected(
                "order-refund-intent-cancellation-excess-required");
        }
        if (PosOrderRefundKernel.RefusesOpenAmountDue(request.SelectionKind, order.AmountDue))
        {
            return PosOrderRefundIntentRuntimeResult.Rejected(
                "order-refund-amount-due-open");
        }
        // Cancellation-excess refunds carry no items, so an empty selection counts as valid here
        // while it fails for the other kinds.
        var selected = cancellationExcess
            ? ImmutableArray<SelectedItem>.Empty
            : SelectItems(request, order);
        // Reads as: no selection at all, or, for the item-based kinds, an empty selection or any
        // item whose stock evidence is unverified.
        if (!selected.HasValue || !cancellationExcess
            && (selected.Value.IsDefaultOrEmpty
                || selected.Value.Any(item => !item.Evidence.IsStockEvidenceVerified)))
        {
            return PosOrderRefundIntentRuntimeResult.RequiresOnline(
                "order-refund-intent-selection-unavailable");
        }
        // Only tenders that captured money take part in the ledger check and the allocation.
        var targets = order.Tenders
            .Where(target => target.CapturedAmount > 0m)
            .ToArray();
        if (targets.Length == 0 || !TryReadLedgerTotals(targets, out var captured, out var returned))
        {
            return PosOrderRefundIntentRuntimeResult.RequiresOnline(
                "order-refund-intent-ledger-unavailable");
        }
        // For example, captured 120.00 and returned 20.00 leave 100.00, which is the amount a
        // "full" refund asks for.
        var remaining = Money(captured - returned);
        var amount = cancellationExcess
            ? request.CancellationExcessRefundAmount!.Value
            : string.Equals(
                request.SelectionKind,
                "full",
                StringComparison.Ordinal)
                ? remaining
                : CalculatePartialAmount(order, selected.Value, remaining);
        // The requested excess must match the order's refund-due amount exactly, and that amount
        // must be more than half a cent.
        if (cancellationExcess
            && (order.RefundDueAmount <= 0.005m || order.RefundDueAmount != amount))
        {
            return PosOrderRefundIntentRuntimeResult.RequiresOnline(
                "order-refund-intent-cancellation-excess-drift");
        }
        if (amount <= 0m)
        {
            return PosOrderRefundIntentRuntimeResult.Rejected(
                "order-refund-intent-amount-invalid");
        }
        var tenders = BuildTenders(
            targets,
            currentState.TenderAuthorities,
            policy,
            amount,
            captured,
            returned);
        if (!tenders.HasValue)
        {
            return PosOrderRefundIntentRuntimeResult.RequiresOnline(
                "order-refund-intent-tender-cloud-required");
        }
        // Items are sorted by stable id with ordinal comparison, so the same selection always
        // gives the same payload order.
        var orderPayload = new HybridEdgePosOrderRefundPayloadV1(
            request.AuthorizationProofSha256,
            order.ChangeAmount,
            order.CurrencyCode,
            order.OrderVersion,
            selected.Value.Select(item => new HybridEdgePosOrderRefundItemV1(
                item.Evidence.Version,
                item.Evidence.OrderItemStableSyncId,
                item.Quantity))
                .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
                .ToImmutableArray(),
            captured,
            returned,
            order.OrderStableSyncId,
            request.Reason,
            amount,
            request.SelectionKind,
            tenders.Value);
        return PosOrderRefundIntentRuntimeResult.Accepted(orderPayload);
    }

    /// <summary>
    /// Returns null when the selection cannot be honoured, which the caller reports as
    /// requires-online. An item is refundable when it is not cancelled (case-insensitive) and still
    /// has unreturned quantity. Duplicate item ids in the order make ToDictionary throw an
    /// ArgumentException, which Compose turns into requires-online.
    /// </summary>
    private static ImmutableArray<SelectedItem>? SelectItems(
        PosOrderRefundIntentRuntimeRequest request,
        PosOrderRefundOperationalSnapshot order)
    {
        var refundable = order.Items
            .Where(item => !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)
                && item.Quantity - item.ReturnedQuantity > 0m)
            .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        if (string.Equals(
            request.SelectionKind,
            "full",
            StringComparison.Ordinal))
        {
            // A full refund must not name items and takes the whole unreturned quantity of every
            // refundable item, for example 3 ordered minus 1 returned gives 2.
            return request.Items.IsEmpty && refundable.Count > 0
                ? refundable.Values
                    .Select(item => new SelectedItem(item, item.Quantity - item.ReturnedQuantity))
                    .OrderBy(item => item.Evidence.OrderItemStableSyncId, StringComparer.Ordinal)
                    .ToImmutableArray()
                : null;
        }
        if (!string.Equals(
            request.SelectionKind,
            "items",
            StringComparison.Ordinal)
            || request.Items.IsDefaultOrEmpty)
        {
            return null;
        }
        var builder = ImmutableArray.CreateBuilder<SelectedItem>(request.Items.Length);
        foreach (var selection in request.Items)
        {
            if (!refundable.TryGetValue(selection.OrderItemStableSyncId, out var evidence))
            {
                return null;
            }
            var remaining = evidence.Quantity - evidence.ReturnedQuantity;
            // A missing quantity means all that remains. At most three decimals are allowed: with
            // 2.5 remaining, 1.235 is accepted but 1.2345 is refused.
            var quantity = selection.Quantity ?? remaining;
            if (quantity <= 0m || quantity > remaining || decimal.Round(quantity, 3) != quantity)
            {
                return null;
            }
            builder.Add(new SelectedItem(evidence, quantity));
        }
        return builder.ToImmutable()
            .OrderBy(item => item.Evidence.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
    }

    /// <summary>
    /// Returns null when the amount cannot be covered offline. Eligible tenders are collecting, not
    /// reversed, have return capacity and have a known authority. They are filled greedily in
    /// authority ordinal order: with 50.00 requested and capacities 30.00 then 40.00, they get
    /// 30.00 then 20.00.
    /// </summary>
    private static ImmutableArray<HybridEdgePosOrderRefundTenderV1>? BuildTenders(
        IReadOnlyCollection<PosOrderRefundOperationalTenderEvidence> targets,
        ImmutableArray<PosOrderRefundRuntimeTenderAuthority> authorities,
        PosPaymentPolicyPayloadV1 policy,
        decimal requestedAmount,
        decimal ledgerCaptured,
        decimal ledgerReturned)
    {
        // Duplicate policy sync ids or operation ids make ToDictionary throw an ArgumentException,
        // which Compose reports as requires-online.
        var policyByStableId = policy.PaymentTypes
            .ToDictionary(item => item.SyncId, StringComparer.Ordinal);
        var authorityByOperation = authorities.ToDictionary(
            item => item.PaymentSourceOperationId,
            StringComparer.Ordinal);
        var selected = targets
            .Where(target => target.IsCollectingTender
                && !target.IsReversed
                && target.RemainingReturnCapacity > 0m
                && authorityByOperation.ContainsKey(target.PaymentSourceOperationId))
            .OrderBy(target => authorityByOperation[target.PaymentSourceOperationId].RefundAllocationOrdinal)
            .ToArray();
        // From 1 to 32 tenders are allowed, and their allocation ordinals must be distinct so the
        // fill order is fixed.
        if (selected.Length == 0 || selected.Length > 32
            || selected.Select(target => authorityByOperation[target.PaymentSourceOperationId].RefundAllocationOrdinal)
                .Distinct()
                .Count() != selected.Length)
        {
            return null;
        }
        var allocationByOperation = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var remaining = requestedAmount;
        foreach (var target in selected)
        {
            // Only manual external-record tenders (mode 2) without a provider ledger qualify, and
            // the tender's mode must agree with its payment policy. An unknown policy mode throws
            // from CollectionMode.
            if (!policyByStableId.TryGetValue(target.PaymentTypeStableSyncId, out var policyTender)
                || target.CollectionMode != CollectionMode(policyTender.CollectionMode)
                || target.HasProviderLedger
                || target.CollectionMode != 2)
            {
                return null;
            }
            // A tender reached after the amount is used up gets 0.00 but is still part of the
            // output.
            var allocated = Money(Math.Min(
                Money(target.RemainingReturnCapacity),
                remaining));
            allocationByOperation.Add(target.PaymentSourceOperationId, allocated);
            remaining = Money(remaining - allocated);
        }
        // Amounts are rounded to cents, so anything above half a cent left here means the tenders
        // could not cover the request.
        if (remaining > 0.005m)
        {
            return null;
        }
        // The output is sorted by operation id so the payload does not depend on the allocation
        // order.
        return selected
            .OrderBy(target => target.PaymentSourceOperationId, StringComparer.Ordinal)
            .Select(target => new HybridEdgePosOrderRefundTenderV1(
                target.AffectsCashDrawer,
                allocationByOperation[target.PaymentSourceOperationId],
                target.AlreadyReturnedAmount,
                target.CapturedAmount,
                target.CollectionMode,
                target.CurrencyCode,
                target.PaymentRevision,
                authorityByOperation[target.PaymentSourceOperationId].OriginalPaymentReceiptId,
                authorityByOperation[target.PaymentSourceOperationId].OriginalPaymentResultSha256,
                target.PaymentAmount,
                target.PaymentSourceOperationId,
                target.PaymentTypeStableSyncId,
                target.RemainingReturnCapacity))
            .ToImmutableArray();
    }

    /// <summary>
    /// Every tender carries the order-level ledger totals. The first tender supplies them, and all
    /// tenders must be ledger-verified and agree exactly. The totals must also satisfy 0 ≤ returned
    /// &lt; captured with captured &gt; 0. The caller makes sure the collection is not empty before
    /// First is called.
    /// </summary>
    private static bool TryReadLedgerTotals(
        IReadOnlyCollection<PosOrderRefundOperationalTenderEvidence> targets,
        out decimal captured,
        out decimal returned)
    {
        captured = targets.First().LedgerTotalCaptured;
        returned = targets.First().LedgerTotalReturned;
        var expectedCaptured = captured;
        var expectedReturned = returned;
        return captured > 0m
            && returned >= 0m
            && returned < captured
            && targets.All(target => target.IsLedgerTruthVerified
                && target.LedgerTotalCaptured == expectedCaptured
                && target.LedgerTotalReturned == expectedReturned);
    }

    /// <summary>
    /// Each selected item adds its price share by quantity, for example a total price of 30.00 for
    /// 3 units with 1 selected adds 10.00. The sum is passed to the kernel together with the order
    /// total, the discounts and the remaining ledger amount.
    /// </summary>
    private static decimal CalculatePartialAmount(
        PosOrderRefundOperationalSnapshot order,
        ImmutableArray<SelectedItem> selected,
        decimal remaining)
        => PosOrderRefundKernel.CalculateItemRefundShare(
            selected.Sum(item =>
                item.Evidence.TotalPrice * item.Quantity / item.Evidence.Quantity),
            order.TotalAmount,
            order.ActiveManualDiscountAmount + order.ActiveCampaignDiscountAmount,
            remaining);

    /// <summary>
    /// Ids must be non-empty GUIDs in hyphenated "D" form. The authorization digest must be 64
    /// lowercase hex characters, while the user scope digest is checked only for length. Versions
    /// must be positive, and the expected order version must also be below long.MaxValue.
    /// </summary>
    private static bool HasValidRequest(PosOrderRefundIntentRuntimeRequest request)
        => request.BusinessId > 0
            && Guid.TryParseExact(request.UserId, "D", out var userId)
            && userId != Guid.Empty
            && request.RoleVersion > 0
            && Guid.TryParseExact(request.OrderStableSyncId, "D", out var orderStableSyncId)
            && orderStableSyncId != Guid.Empty
            && request.ExpectedOrderVersion > 0
            && request.ExpectedOrderVersion < long.MaxValue
            && request.AuthorizationProofSha256 is { Length: 64 } authorizationDigest
            && authorizationDigest.All(character => character is >= '0' and <= '9'
                or >= 'a' and <= 'f')
            && request.SelectionKind is
                { }
                    /// <summary>
                    /// A cancellation-excess amount must be positive, have at most two decimals and
                    /// come with no items; the other kinds must not carry that amount.
                    /// </summary>
                    selectionKind
            && (string.Equals(
                    selectionKind,
                    "full",
                    StringComparison.Ordinal)
                || string.Equals(
                    selectionKind,
                    "items",
                    StringComparison.Ordinal)
                || string.Equals(
                    selectionKind,
                    "cancellation-excess",
                    StringComparison.Ordinal))
            && (string.Equals(
                    selectionKind,
                    "cancellation-excess",
                    StringComparison.Ordinal)
                ? request.CancellationExcessRefundAmount
                    is { } cancellationExcessRefundAmount
                    && cancellationExcessRefundAmount > 0m
                    && decimal.Round(
                        cancellationExcessRefundAmount,
                        2,
                        MidpointRounding.AwayFromZero)
                    == cancellationExcessRefundAmount
                    && request.Items.IsEmpty
                : !request.CancellationExcessRefundAmount.HasValue)
            &&
            !request.Items.IsDefault
            && request.Items.Length <= 128
            && request.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count()
                == request.Items.Length
            && !string.IsNullOrWhiteSpace(request.NodeId)
            && !string.IsNullOrWhiteSpace(request.DeviceId)
            && request.UserScopeSha256 is { Length: 64 }
            && request.Reason
                    is
                    { } reason
            &&
            string.Join(' ', reason.Split(
                    default(char[])
                    , StringSplitOptions.RemoveEmptyEntries)) == reason
            && reason.Length is > 0 and <= 500 &&
            !reason.Any(char.IsControl);

    /// <summary>
    /// The count check together with exactly one match per type means no unknown or extra artifacts
    /// can pass. Each artifact must be pinned to this business with no branch, and to this user
    /// scope, role version, node and device. Its bytes must also hash to the pinned digest.
    /// Failures throw InvalidDataException, which Compose turns into requires-online.
    /// </summary>
    private static ExactArtifacts RequireArtifacts(
        PosOrderRefundIntentRuntimeRequest request)
    {
        if (request.Artifacts.IsDefault || request.Artifacts.Length != RequiredBundleTypes.Length)
        {
            throw new InvalidDataException();
        }
        var values = new PosOrderRefundRuntimeArtifact[RequiredBundleTypes.Length];
        for (var index = 0; index < RequiredBundleTypes.Length; index++)
        {
            // Taking two is enough to tell a single match from duplicates without scanning every
            // match.
            var matches = request.Artifacts
                .Where(artifact => artifact.Pin.BundleType == RequiredBundleTypes[index])
                .Take(2)
                .ToArray();
            if (matches.Length != 1
                || matches[0].Pin.BusinessId != request.BusinessId
                || matches[0].Pin.BranchId.HasValue
                || matches[0].Pin.UserScopeSha256 != request.UserScopeSha256
                || matches[0].Pin.RoleVersion != request.RoleVersion
                || matches[0].Pin.NodeId != request.NodeId
                || matches[0].Pin.DeviceId != request.DeviceId
                || !ContentMatchesPin(matches[0]))
            {
                throw new InvalidDataException();
            }
            values[index] = matches[0];
        }
        return new ExactArtifacts(values[0], values[1], values[2], values[3]);
    }

    /// <summary>
    /// Compares the SHA-256 of the payload bytes with the pinned hex digest in fixed time. Bad hex,
    /// or a digest of the wrong length, returns false. Both buffers are zeroed in the finally
    /// block, including the empty one left when parsing fails.
    /// </summary>
    private static bool ContentMatchesPin(PosOrderRefundRuntimeArtifact artifact)
    {
        var actual = SHA256.HashData(artifact.CanonicalPayloadUtf8.AsSpan());
        var expected = Array.Empty<byte>();
        try
        {
            expected = Convert.FromHexString(artifact.Pin.PayloadSha256);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(actual);
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// Maps policy collection-mode names to the numeric modes used on tender evidence; any other
    /// name throws InvalidDataException.
    /// </summary>
    private static int CollectionMode(string value) => value switch
    {
        "online-only" => 1,
        "manual-external-record" => 2,
        "provider-integrated" => 3,
        _ => throw new InvalidDataException(),
    };

    /// <summary>
    /// Rounds to cents with halves going away from zero, so 1.005 becomes 1.01 and -1.005 becomes
    /// -1.01.
    /// </summary>
    private static decimal Money(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Wraps the immutable array's own backing array without copying it; a default array gives
    /// empty memory.
    /// </summary>
    private static ReadOnlyMemory<byte> AsMemory(PosOrderRefundRuntimeArtifact artifact)
        => System.Runtime.InteropServices.ImmutableCollectionsMarshal
            .AsArray(artifact.CanonicalPayloadUtf8) is { } bytes
                ? bytes.AsMemory()
                : ReadOnlyMemory<byte>.Empty;

    /// <summary>
    /// An item's order evidence paired with the quantity chosen for refund.
    /// </summary>
    private sealed record SelectedItem(
        PosOrderRefundOperationalItemEvidence Evidence,
        decimal Quantity);

    /// <summary>
    /// The verified artifacts that Compose reads, held by name for clarity.
    /// </summary>
    private sealed record ExactArtifacts(
        PosOrderRefundRuntimeArtifact Bootstrap,
        PosOrderRefundRuntimeArtifact Floor,
        PosOrderRefundRuntimeArtifact Policy,
        PosOrderRefundRuntimeArtifact Targets);
}
