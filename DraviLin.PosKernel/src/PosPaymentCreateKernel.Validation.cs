/*
 * Validates input for the payment-create kernel and builds its non-accepted results, alongside the
 * business rules in the sibling partial file. There are two input paths. The signed-snapshot path
 * is checked by structural caps, pre-hash length bounds, canonical identities, bundle pins, the
 * authorization lease and the cash fence. The local-current path is checked by its own caps, an
 * actor binding, per-line item facts, and a payment and refund ledger that must add up to the
 * order's AmountPaid. Both paths share the order, tender-policy and money predicates that
 * EvaluateBusiness reuses. Checks return a bool or a (Valid, Reason) pair and change no input.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace DraviLin.PosKernel;

public static partial class PosPaymentCreateKernel
{
    /// <summary>
    /// Non-accepted results on the signed path use the snapshot digest as the pre-state hash.
    /// </summary>
    private static PosPaymentCreateResult Reject(string code, string message, string commandSha256,
        PosPaymentCreateCommand command, PosPaymentCreateSnapshot snapshot) => NonAccepted(
        PosPaymentCreateDisposition.Rejected, code, message, commandSha256, snapshot.SnapshotSha256, command, snapshot);

    /// <summary>
    /// This is the counterpart of Reject for outcomes where the request may be valid but needs
    /// cloud authority. Like Reject, it takes the pre-state hash from the snapshot's claimed
    /// SnapshotSha256 rather than from a recomputed digest.
    /// </summary>
    private static PosPaymentCreateResult RequiresOnline(string code, string message, string commandSha256,
        PosPaymentCreateCommand command, PosPaymentCreateSnapshot snapshot) => NonAccepted(
        PosPaymentCreateDisposition.RequiresOnline, code, message, commandSha256, snapshot.SnapshotSha256, command, snapshot);

    /// <summary>
    /// Adapts the snapshot-shaped path to NonAcceptedCore. The command, the snapshot and both
    /// digests may be null here, so a failure found before hashing can still produce a result. A
    /// null snapshot passes a null order, and NonAcceptedCore then reports version 0, zero amounts
    /// and a null status.
    /// </summary>
    private static PosPaymentCreateResult NonAccepted(
        PosPaymentCreateDisposition disposition,
        string code,
        string message,
        string? commandSha256,
        string? preStateSha256,
        PosPaymentCreateCommand? command,
        PosPaymentCreateSnapshot? snapshot) => NonAcceptedCore(
        disposition, code, message, commandSha256, preStateSha256, command, snapshot?.Order);

    /// <summary>
    /// All intents are empty, and both order versions are the pre-request version, so callers can
    /// tell that nothing changed. Without both digests there is no result hash either.
    /// </summary>
    private static PosPaymentCreateResult NonAcceptedCore(
        PosPaymentCreateDisposition disposition,
        string code,
        string message,
        string? commandSha256,
        string? preStateSha256,
        PosPaymentCreateCommand? command,
        PosOpenOrderSnapshot? order)
    {
        // The same four empty arrays are passed both to the hash and to the result, so the intents
        // that were hashed are exactly the ones returned.
        var payments = ImmutableArray<PosPaymentPersistIntent>.Empty;
        var events = ImmutableArray<PosPaymentCreatedEventIntent>.Empty;
        var movements = ImmutableArray<PosCashMovementIntent>.Empty;
        var sideEffects = ImmutableArray<PosSideEffectIntent>.Empty;
        // The code is hashed where an accepted result would hash its resulting order, and that
        // order slot is null. The message text never enters the hash, so two failures that differ
        // only in wording hash the same. Captured and change amounts are always 0 on this path.
        return new PosPaymentCreateResult(
            disposition, code, message, commandSha256, preStateSha256,
            commandSha256 == null || preStateSha256 == null ? null : ComputeResultSha256(
                commandSha256, preStateSha256, disposition, code, null, payments, events, movements, sideEffects),
            command?.OrderStableSyncId, command?.PaymentStableSyncId, order?.Version ?? 0L, order?.Version ?? 0L, 0m, 0m,
            order?.AmountPaid ?? 0m, order?.AmountDue ?? 0m, order?.Status, payments, events,
            movements, sideEffects, null);
    }

    /// <summary>
    /// Null checks and array caps run before any other validation touches the collections. A
    /// default ImmutableArray would throw on enumeration, so IsDefault is tested first.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext? context,
        PosPaymentCreateCommand? command,
        PosPaymentCreateSnapshot? snapshot) =>
        context != null && context.Policy != null &&
        command != null &&
        snapshot?.Order != null &&
        snapshot.PaymentType != null &&
        snapshot.AuthorizationLease != null &&
        !command.PaidItems.IsDefault &&
        command.PaidItems.Length <= 128 &&
        !snapshot.BundlePins.IsDefault &&
        snapshot.BundlePins.Length <= 6 &&
        snapshot.BundlePins.All(pin => pin != null) &&
        !snapshot.Order.Items.IsDefault &&
        snapshot.Order.Items.Length <= 128 &&
        snapshot.Order.Items.All(item => item != null &&
            !item.SelectedOptions.IsDefault &&
            item.SelectedOptions.Length <= 64 &&
            item.SelectedOptions.All(option => option != null)) &&
        !snapshot.PaymentType.AllowedRevenueCenterStableSyncIds.IsDefault &&
        snapshot.PaymentType.AllowedRevenueCenterStableSyncIds.Length <= 128;

    /// <summary>
    /// These are the local-current counterparts of the structural caps. Payment and refund ledgers
    /// may hold up to 4096 entries each, while order lines stay at 128.
    /// </summary>
    private static bool HasLocalCurrentStructuralInput(PosPaymentCreateLocalCurrentInput? input) =>
        input != null &&
        input.Context?.Policy != null &&
        input.Command != null &&
        input.Order != null &&
        input.PaymentType != null &&
        input.Actor != null &&
        Enum.IsDefined(input.CommandKind) &&
        !input.Command.PaidItems.IsDefault &&
        input.Command.PaidItems.Length <= 128 &&
        !input.Order.Items.IsDefault &&
        input.Order.Items.Length <= 128 &&
        input.Order.Items.All(item => item != null && !item.SelectedOptions.IsDefault &&
            item.SelectedOptions.Length <= 64 &&
            item.SelectedOptions.All(option => option != null)) &&
        !input.PaymentType.AllowedRevenueCenterStableSyncIds.IsDefault &&
        input.PaymentType.AllowedRevenueCenterStableSyncIds.Length <= 128 &&
        !input.ItemFacts.IsDefault &&
        input.ItemFacts.Length <= 128 &&
        input.ItemFacts.All(item => item != null) &&
        !input.PaymentFacts.IsDefault &&
        input.PaymentFacts.Length <= 4096 &&
        input.PaymentFacts.All(payment => payment != null) &&
        !input.RefundFacts.IsDefault &&
        input.RefundFacts.Length <= 4096 &&
        input.RefundFacts.All(refund => refund != null);

    /// <summary>
    /// The local facts must agree with one another before business rules run. The expected revision
    /// must equal the current one, the order version must match the command, and the ledgers must
    /// add up to AmountPaid.
    /// </summary>
    private static bool HasValidLocalCurrentInput(PosPaymentCreateLocalCurrentInput input) =>
        HasValidContext(input.Context) &&
        input.Context.BranchId == null &&
        HasValidLocalCurrentActor(input) &&
        HasValidLocalCurrentStableIdentities(input) &&
        HasValidOrderShape(input.Order) &&
        HasValidPaymentPolicyShape(input.PaymentType) &&
        input.CurrentRevision > 0L &&
        input.CurrentRevision < long.MaxValue &&
        input.ExpectedCurrentRevision == input.CurrentRevision &&
        input.Order.Version == input.Command.ExpectedOrderVersion &&
        HasValidLocalCurrentItemFacts(input) &&
        HasValidLocalCurrentLedgerFacts(input) &&
        HasConsistentLocalCurrentLedgerTotals(input) &&
        (!input.HasQualifiedItemReturnCollection || (input.Order.HasRefundHistory &&
            input.ItemFacts.Any(item => item.ReturnedQuantity > 0m))) &&
        (input.CommandKind != PosPaymentCreateLocalCurrentCommandKind.CourierCollection
            ? (input.PaymentType.AffectsCashDrawer ? input.CashState != null : input.CashState == null)
            : input.CashState == null &&
              input.Command.CashRegisterClaim == null &&
              input.Command.PaidItems.IsEmpty &&
              input.IsCourierCollection);

    /// <summary>
    /// The actor must be the context's own user on its node and device, holding the same lease,
    /// fencing epoch and role version as the command. A null user scope is accepted, but a present
    /// one must match the context.
    /// </summary>
    private static bool HasValidLocalCurrentActor(PosPaymentCreateLocalCurrentInput input)
    {
        // The actor's IsAuthenticated and IsPaymentPermissionVerified flags are taken as given.
        // This method only ties the actor to the context and the command.
        var context = input.Context;
        var actor = input.Actor;
        var command = input.Command;
        // The lease id must be a canonical GUID as well as equal to the command's, so two matching
        // malformed ids still fail. The epoch range excludes long.MaxValue, and the final length
        // check caps a present user scope digest at 64 characters.
        return actor.IsAuthenticated &&
               actor.IsPaymentPermissionVerified &&
               actor.BusinessId == context.BusinessId &&
               string.Equals(actor.NodeId, context.NodeId, StringComparison.Ordinal) &&
               string.Equals(actor.DeviceId, context.DeviceId, StringComparison.Ordinal) &&
               string.Equals(actor.UserId, context.UserId, StringComparison.Ordinal) &&
               IsCanonicalStableId(actor.PermissionLeaseId) &&
               string.Equals(actor.PermissionLeaseId, command.PermissionLeaseId, StringComparison.Ordinal) &&
               IsValidAdvanceableEpoch(actor.AuthorizationFencingEpoch) &&
               actor.AuthorizationFencingEpoch == command.AuthorizationFencingEpoch &&
               actor.RoleVersion > 0L &&
               actor.RoleVersion == context.RoleVersion &&
               (actor.UserScopeSha256 == null ||
                string.Equals(actor.UserScopeSha256, context.UserScopeSha256, StringComparison.Ordinal)) &&
               HasBoundedOptionalText(actor.UserScopeSha256, 64);
    }

    /// <summary>
    /// This is the local-current counterpart of HasValidStableIdentities. It adds one binding: the
    /// new payment's id must equal the context's OperationId, so the payment id is fixed by the
    /// operation that carries it. The snapshot's bridge and envelope ids do not exist on this path
    /// and are not checked.
    /// </summary>
    private static bool HasValidLocalCurrentStableIdentities(PosPaymentCreateLocalCurrentInput input)
    {
        var command = input.Command;
        var order = input.Order;
        var paymentType = input.PaymentType;
        // Optional ids, meaning the value-ledger customer, the revenue center and the order
        // customer, may be null, but any present value must be a canonical GUID. Whether a null
        // customer is allowed for a given ledger kind is not decided here.
        if (!IsCanonicalStableId(command.OrderStableSyncId) ||
            !IsCanonicalStableId(command.PaymentStableSyncId) ||
            !IsCanonicalStableId(command.PaymentTypeStableSyncId) ||
            !IsCanonicalStableId(command.PermissionLeaseId) ||
            !string.Equals(command.PaymentStableSyncId, input.Context.OperationId, StringComparison.Ordinal) ||
            !IsOptionalCanonicalStableId(command.ValueLedgerCustomerStableSyncId) ||
            !IsCanonicalStableId(order.OrderStableSyncId) ||
            !IsCanonicalStableId(paymentType.PaymentTypeStableSyncId) ||
            !IsOptionalCanonicalStableId(input.OrderRevenueCenterStableSyncId) ||
            !IsOptionalCanonicalStableId(input.CustomerStableSyncId))
            return false;

        // The selected item ids must be strictly ascending in ordinal order with no duplicates. An
        // unsorted list such as b,a is rejected instead of being normalized, which keeps digests
        // canonical.
        var selected = command.PaidItems.Select(item => item.OrderItemStableSyncId).ToArray();
        // The allowed revenue centers follow the same strictly ascending rule. A list holding the
        // same id twice fails, because Distinct shortens it and the two sequences no longer match.
        var revenueCenters = paymentType.AllowedRevenueCenterStableSyncIds;
        return selected.All(IsCanonicalStableId) &&
               selected.SequenceEqual(
                   selected.Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal),
                   StringComparer.Ordinal) &&
               revenueCenters.All(IsCanonicalStableId) &&
               revenueCenters.SequenceEqual(
                   revenueCenters.Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal),
                   StringComparer.Ordinal);
    }

    /// <summary>
    /// There must be exactly one fact per order line, agreeing on revision, quantity and paid
    /// quantity. A returned quantity can never exceed the paid quantity.
    /// </summary>
    private static bool HasValidLocalCurrentItemFacts(PosPaymentCreateLocalCurrentInput input)
    {
        // ToDictionary would throw on duplicate line ids. HasValidOrderShape runs earlier in the
        // && chain of HasValidLocalCurrentInput and has already proven the ids unique.
        var itemsById = input.Order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // Counting first makes an extra fact or a missing one fail before any lookup. For a
        // two-line order, three facts fail here.
        if (input.ItemFacts.Length != itemsById.Count)
            return false;
        foreach (var fact in input.ItemFacts)
        {
            // Each fact must mirror its line. Revision is compared with the line's Version, and
            // Quantity and QuantityPaid are compared by decimal value, so 2 and 2.000 match.
            // ReturnedQuantity is required, so a null returned quantity fails the fact even on an
            // order with no refunds. With 3 paid, a return of 3 passes and 3.001 fails.
            if (!itemsById.TryGetValue(fact.OrderItemStableSyncId, out var item) ||
                fact.Revision != item.Version ||
                fact.Revision <= 0L || fact.Revision == long.MaxValue ||
                fact.Quantity != item.Quantity ||
                fact.QuantityPaid != item.QuantityPaid ||
                fact.Quantity < 0m || fact.QuantityPaid < 0m || fact.QuantityPaid > fact.Quantity ||
                fact.ReturnedQuantity is not { } returnedQuantity ||
                returnedQuantity < 0m || returnedQuantity > fact.QuantityPaid ||
                !HasValidQuantityScale(fact.Quantity) ||
                !HasValidQuantityScale(fact.QuantityPaid) ||
                !HasValidQuantityScale(returnedQuantity))
                return false;
        }
        // Duplicate fact ids are caught here. With a duplicate, the length check above could pass
        // while some line had no fact at all.
        return input.ItemFacts.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() ==
               input.ItemFacts.Length;
    }

    /// <summary>
    /// Each payment must be a captured, well-formed TRY entry whose item allocations add up to its
    /// captured amount. Each refund must be well-formed and point at a known payment. Total refunds
    /// may not exceed total captures.
    /// </summary>
    private static bool HasValidLocalCurrentLedgerFacts(PosPaymentCreateLocalCurrentInput input)
    {
        // These sets catch a repeated payment id and a repeated source operation id across the
        // whole payment ledger. HashSet.Add returns false on the second sighting, which fails the
        // check.
        var paymentIds = new HashSet<string>(StringComparer.Ordinal);
        var paymentSources = new HashSet<string>(StringComparer.Ordinal);
        foreach (var payment in input.PaymentFacts)
        {
            // A payment whose lifecycle is Tendered or Reversed fails here. The tendered amount
            // must equal GrossAmount, and the captured amount must be positive and no larger than
            // the tendered amount: a 100.00 tender capturing 80.00 passes, while a capture of
            // 100.01 fails. Text enums are parsed case-sensitively, and the parsed value must
            // still be a defined member, which rules out numeric strings such as "99".
            if (!HasValidLocalCurrentLedgerIdentity(
                    payment.PaymentStableSyncId,
                    payment.SourceKind,
                    payment.HistoricalIdentity) ||
                !IsCanonicalStableId(payment.PaymentTypeStableSyncId) ||
                !HasValidMoney(payment.GrossAmount) || payment.GrossAmount <= 0m ||
                !IsTry(payment.CurrencyCode) ||
                !string.Equals(payment.CurrencyCode, input.Command.CurrencyCode, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(payment.Status) || payment.OccurredAtUtc == default ||
                payment.OccurredAtUtc.Offset != TimeSpan.Zero ||
                payment.TenderCategory == null ||
                !Enum.TryParse<PosPaymentTenderCategory>(payment.TenderCategory, false, out var tenderCategory) ||
                !Enum.IsDefined(tenderCategory) ||
                payment.CollectionMode == null ||
                !Enum.TryParse<PosPaymentCollectionMode>(payment.CollectionMode, false, out var collectionMode) ||
                !Enum.IsDefined(collectionMode) ||
                !Enum.IsDefined(payment.Lifecycle) ||
                payment.Lifecycle is LocalCurrentOrderPaymentLifecycle.Tendered or
                    LocalCurrentOrderPaymentLifecycle.Reversed ||
                payment.TenderedAmount is not { } tenderedAmount ||
                payment.CapturedAmount is not { } capturedAmount ||
                !HasValidMoney(tenderedAmount) || !HasValidMoney(capturedAmount) ||
                tenderedAmount != payment.GrossAmount ||
                capturedAmount <= 0m || capturedAmount > tenderedAmount ||
                payment.ItemAllocations.IsDefault ||
                !HasValidLocalCurrentSourceIdentity(
                    payment.SourceKind,
                    payment.SourceOperationId,
                    payment.IdempotencyKey,
                    payment.ResultSha256,
                    payment.HistoricalIdentity) ||
                !paymentIds.Add(payment.PaymentStableSyncId) ||
                payment.SourceOperationId != null && !paymentSources.Add(payment.SourceOperationId))
                return false;
            // Allocations are checked only after the payment's own fields pass, so
            // HasValidLocalCurrentPaymentAllocations can rely on CapturedAmount having a value.
            if (!HasValidLocalCurrentPaymentAllocations(input, payment))
                return false;
        }

        // Refund ids and refund source operation ids get their own sets, so a refund id is never
        // compared against payment ids here.
        var refundIds = new HashSet<string>(StringComparer.Ordinal);
        var refundSources = new HashSet<string>(StringComparer.Ordinal);
        // The refund total is summed after the loop, once every refund has passed its checks.
        var refunded = 0m;
        foreach (var refund in input.RefundFacts)
        {
            // A refund kind that is missing or left at its default value is only an error when the
            // request claims an item-return collection.
            var validDisposition = refund.RefundKind is { } refundKind &&
                                   Enum.IsDefined(refundKind) &&
                                   refundKind != default;
            // A refund with no payment reference skips the known-source lookup below. A refund
            // with any reference must resolve against the payment ledger whenever that ledger is
            // non-empty.
            var hasReference = refund.PaymentSourceStableSyncId != null ||
                               refund.PaymentSourceOperationId != null ||
                               refund.PaymentSourceHistoricalIdentity != null;
            // Refund allocations may be left unset, except for item-return collections, which must
            // show which payments they return.
            var hasValidAllocations = refund.PaymentAllocations.IsDefault
                ? !input.HasQualifiedItemReturnCollection
                : HasValidLocalCurrentRefundAllocations(input, refund);
            // An item-return claim also demands a defined, non-default refund kind on every
            // refund. The source lookup follows the precedence of HasKnownPaymentSource, so a
            // refund naming an unknown stable id fails even if its operation id would have
            // matched.
            if (!HasValidLocalCurrentLedgerIdentity(
                    refund.RefundStableSyncId,
                    refund.SourceKind,
                    refund.HistoricalIdentity) ||
                !HasValidMoney(refund.RefundAmount) || refund.RefundAmount <= 0m ||
                !IsTry(refund.CurrencyCode) ||
                !string.Equals(refund.CurrencyCode, input.Command.CurrencyCode, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(refund.Status) || refund.OccurredAtUtc == default ||
                refund.OccurredAtUtc.Offset != TimeSpan.Zero ||
                !refundIds.Add(refund.RefundStableSyncId) ||
                input.HasQualifiedItemReturnCollection && !validDisposition ||
                !HasValidLocalCurrentSourceIdentity(
                    refund.SourceKind,
                    refund.SourceOperationId,
                    refund.IdempotencyKey,
                    refund.ResultSha256,
                    refund.HistoricalIdentity) ||
                refund.SourceOperationId != null && !refundSources.Add(refund.SourceOperationId) ||
                input.PaymentFacts.Length > 0 && hasReference &&
                !HasKnownPaymentSource(
                    input.PaymentFacts,
                    refund.PaymentSourceStableSyncId,
                    refund.PaymentSourceOperationId,
                    refund.PaymentSourceHistoricalIdentity) ||
                !hasValidAllocations)
                return false;
        }
        // CapturedAmount was proven non-null for every payment in the first loop, and the
        // null-forgiving access relies on that.
        var captured = 0m;
        foreach (var payment in input.PaymentFacts)
            captured += payment.CapturedAmount!.Value;
        foreach (var refund in input.RefundFacts)
            refunded += refund.RefundAmount;
        // Equality passes. Captures of 50.00 and 30.00 against refunds totalling 80.00 give 80.00
        // <= 80.00. HasConsistentLocalCurrentLedgerTotals repeats this comparison and then ties
        // the difference to AmountPaid.
        return refunded <= captured;
    }

    /// <summary>
    /// Default-kind entries are historical, and every source field on them is optional but must be
    /// canonical when present. LocalAccepted entries must have an operation id, an idempotency key
    /// and a result digest, and no historical identity.
    /// </summary>
    private static bool HasValidLocalCurrentSourceIdentity(
        PosPaymentLocalCurrentSourceKind? sourceKind,
        string? sourceOperationId,
        string? idempotencyKey,
        string? resultSha256,
        string? historicalIdentity)
    {
        // A null or undefined source kind fails, so every ledger fact and allocation must state
        // where it came from.
        if (sourceKind is not { } kind || !Enum.IsDefined(kind))
            return false;
        // A historical entry may carry any subset of the source fields. With every optional field
        // null, a default-kind entry passes here, and its HistoricalIdentity is demanded by
        // HasValidLocalCurrentLedgerIdentity instead.
        if (kind == default)
            return (sourceOperationId == null || HasCanonicalBoundedIdentity(sourceOperationId, 160)) &&
                   (historicalIdentity == null || HasCanonicalBoundedIdentity(historicalIdentity, 160)) &&
                   (idempotencyKey == null || HasCanonicalIdempotencyKey(idempotencyKey)) &&
                   (resultSha256 == null || IsLowercaseSha256(resultSha256));
        // Any defined kind other than the default and LocalAccepted is refused here.
        return kind == PosPaymentLocalCurrentSourceKind.LocalAccepted &&
               historicalIdentity == null &&
               HasCanonicalBoundedIdentity(sourceOperationId, 160) &&
               HasCanonicalIdempotencyKey(idempotencyKey) &&
               IsLowercaseSha256(resultSha256);
    }

    /// <summary>
    /// A historical entry needs both a persistent identity and a historical identity. A
    /// LocalAccepted entry needs a canonical GUID and no historical identity.
    /// </summary>
    private static bool HasValidLocalCurrentLedgerIdentity(
        string? persistentIdentity,
        PosPaymentLocalCurrentSourceKind? sourceKind,
        string? historicalIdentity)
    {
        // The persistent identity is checked for length and form before the kind split. Only a
        // LocalAccepted entry must also be a canonical GUID. A historical entry may use any
        // trimmed text without control characters, up to 160 characters.
        if (sourceKind is not { } kind || !Enum.IsDefined(kind) ||
            !HasCanonicalBoundedIdentity(persistentIdentity, 160))
            return false;
        if (kind == default)
            return HasCanonicalBoundedIdentity(persistentIdentity, 160) &&
                   HasCanonicalBoundedIdentity(historicalIdentity, 160);
        return kind == PosPaymentLocalCurrentSourceKind.LocalAccepted &&
               historicalIdentity == null &&
               IsCanonicalStableId(persistentIdentity);
    }

    /// <summary>
    /// Applies the source rules at allocation level. A LocalAccepted allocation needs a source
    /// operation id and no historical identity. A historical allocation needs a historical identity
    /// and may omit the operation id.
    /// </summary>
    private static bool HasValidLocalCurrentAllocationIdentity(
        PosPaymentLocalCurrentSourceKind? sourceKind,
        string? sourceOperationId,
        string? historicalIdentity)
    {
        if (sourceKind is not { } kind || !Enum.IsDefined(kind))
            return false;
        if (kind != default)
            return kind == PosPaymentLocalCurrentSourceKind.LocalAccepted &&
                   HasCanonicalBoundedIdentity(sourceOperationId, 160) &&
                   historicalIdentity == null;
        return (sourceOperationId == null ||
                HasCanonicalBoundedIdentity(sourceOperationId, 160)) &&
               HasCanonicalBoundedIdentity(historicalIdentity, 160);
    }

    /// <summary>
    /// Lookup precedence is stable id, then historical identity, then operation id. Only the first
    /// reference present is tried, and the others are ignored.
    /// </summary>
    private static bool HasKnownPaymentSource(
        ImmutableArray<PosPaymentLocalCurrentPaymentFact> payments,
        string? paymentSourceStableSyncId,
        string? paymentSourceOperationId,
        string? paymentSourceHistoricalIdentity) =>
        paymentSourceStableSyncId != null
            ? payments.Any(payment => string.Equals(
                payment.PaymentStableSyncId,
                paymentSourceStableSyncId,
                StringComparison.Ordinal))
            : paymentSourceHistoricalIdentity != null
                ? payments.Any(payment => string.Equals(
                    payment.HistoricalIdentity,
                    paymentSourceHistoricalIdentity,
                    StringComparison.Ordinal))
                : paymentSourceOperationId != null && payments.Any(payment => string.Equals(
                    payment.SourceOperationId,
                    paymentSourceOperationId,
                    StringComparison.Ordinal));

    /// <summary>
    /// The allocations must split the refund exactly. A refund of 50.00 split as 30.00 and 20.00
    /// passes, while 30.00 and 19.99 fails.
    /// </summary>
    private static bool HasValidLocalCurrentRefundAllocations(
        PosPaymentCreateLocalCurrentInput input,
        PosPaymentLocalCurrentRefundFact refund)
    {
        // Allocation lists are capped at 4096 entries, the same cap as the ledgers. A default list
        // fails here.
        var allocations = refund.PaymentAllocations;
        if (allocations.IsDefault || allocations.Length > 4096)
            return false;
        // Each allocation must name a payment in this input's ledger by stable id. Historical
        // identities and operation ids are not accepted as targets here.
        var paymentIds = input.PaymentFacts.Select(payment => payment.PaymentStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        var allocationIds = new HashSet<string>(StringComparer.Ordinal);
        decimal allocated = 0m;
        foreach (var allocation in allocations)
        {
            // Each allocation must name this refund as its parent, so an allocation copied from
            // another refund fails even when the amounts add up. Allocation ids must be unique
            // within one refund but are not compared across refunds.
            if (!HasCanonicalBoundedIdentity(allocation.AllocationStableSyncId, 160) ||
                !string.Equals(allocation.RefundStableSyncId, refund.RefundStableSyncId, StringComparison.Ordinal) ||
                !HasCanonicalBoundedIdentity(allocation.PaymentStableSyncId, 160) ||
                !paymentIds.Contains(allocation.PaymentStableSyncId) ||
                !allocationIds.Add(allocation.AllocationStableSyncId) ||
                !HasValidMoney(allocation.AllocatedAmount) || allocation.AllocatedAmount <= 0m ||
                allocation.OccurredAtUtc == default || allocation.OccurredAtUtc.Offset != TimeSpan.Zero ||
                !HasValidLocalCurrentAllocationIdentity(
                    allocation.SourceKind,
                    allocation.SourceOperationId,
                    allocation.HistoricalIdentity))
                return false;
            allocated += allocation.AllocatedAmount;
        }
        // The comparison is by decimal value, so scale does not matter: 30.00 plus 20 equals
        // 50.00.
        return allocated == refund.RefundAmount;
    }

    /// <summary>
    /// Every allocation must match a known line with a quantity within that line's ordered and paid
    /// amounts. Payments that now hold no money are exempt, because their lines may have changed
    /// since.
    /// </summary>
    private static bool HasValidLocalCurrentPaymentAllocations(
        PosPaymentCreateLocalCurrentInput input,
        PosPaymentLocalCurrentPaymentFact payment)
    {
        // Allocation lists are capped at 128 entries. An empty list leaves the sum at 0, and the
        // ledger check has already required a positive capture, so every captured payment needs at
        // least one allocation.
        var allocations = payment.ItemAllocations;
        if (allocations.IsDefault || allocations.Length > 128)
            return false;
        // The line dictionary is rebuilt for each payment. Its keys are unique because
        // HasValidOrderShape ran earlier in HasValidLocalCurrentInput.
        var itemsById = input.Order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var allocationIds = new HashSet<string>(StringComparer.Ordinal);
        decimal allocated = 0m;
        bool? holdsNoMoney = null;
        // The lazy cache means the reversal and refund scans run at most once per payment, and
        // only when an allocation actually needs the exemption.
        bool HoldsNoMoney() => holdsNoMoney ??= IsFullyReversedLocalPayment(input, payment) ||
            IsFullyRefundedLocalPayment(
                input.Context.BusinessId,
                input.RefundFacts,
                payment);
        foreach (var allocation in allocations)
        {
            // A null item id is looked up as the empty string, which no canonical line id equals,
            // so it counts as unknown. The identity check on the next line also rejects it.
            var known = itemsById.TryGetValue(allocation.OrderItemStableSyncId ?? string.Empty, out var item);
            // An unknown line, or a quantity above the line's ordered or paid quantity, is
            // tolerated only when the payment holds no money, meaning it was fully reversed or
            // fully refunded. On a line with 2 paid, an allocation of 3 fails on a live payment
            // but passes on a reversed one. AllocatedQuantity is optional, and when it is absent
            // only the amount is checked.
            if (!HasCanonicalBoundedIdentity(allocation.OrderItemStableSyncId, 160) ||
                !known && !HoldsNoMoney() ||
                !HasCanonicalBoundedIdentity(allocation.AllocationStableSyncId, 160) ||
                !allocationIds.Add(allocation.AllocationStableSyncId) ||
                !HasValidMoney(allocation.AllocatedAmount) || allocation.AllocatedAmount <= 0m ||
                allocation.AllocatedQuantity is { } quantity &&
                (quantity <= 0m || (known && (quantity > item!.Quantity || quantity > item.QuantityPaid) &&
                                   !HoldsNoMoney()) ||
                 !HasValidQuantityScale(quantity)) ||
                allocation.OccurredAtUtc == default || allocation.OccurredAtUtc.Offset != TimeSpan.Zero ||
                allocation.SourceOperationId != null &&
                !HasCanonicalBoundedIdentity(allocation.SourceOperationId, 160) ||
                allocation.HistoricalIdentity != null &&
                !HasCanonicalBoundedIdentity(allocation.HistoricalIdentity, 160) ||
                !HasValidLocalCurrentAllocationIdentity(
                    allocation.SourceKind,
                    allocation.SourceOperationId,
                    allocation.HistoricalIdentity))
                return false;
            // Duplicate allocation ids are rejected before this line, so no allocation can be
            // counted twice toward the sum.
            allocated += allocation.AllocatedAmount;
        }
        // A payment's item allocations must sum exactly to its captured amount, cent for cent.
        return allocated == payment.CapturedAmount!.Value;
    }

    /// <summary>
    /// True only when every refund is either a settled money-only payment refund with exact
    /// allocations, or a whole-payment reversal, and no line shows any returned quantity.
    /// </summary>
    private static bool HasOnlyPaymentRefundHistory(PosPaymentCreateLocalCurrentInput input) =>
        input.Order.HasRefundHistory &&
        !input.RefundFacts.IsDefaultOrEmpty &&
        !input.HasQualifiedItemReturnCollection &&
        input.ItemFacts.All(item => item.ReturnedQuantity == 0m) &&
        input.RefundFacts.All(refund =>
            (refund.RefundKind.GetValueOrDefault() == PosPaymentLocalCurrentRefundKind.Payment &&
             ((refund.Status is "Completed" or "Refunded" ||
               (refund.SourceKind.GetValueOrDefault() == PosPaymentLocalCurrentSourceKind.LocalAccepted &&
                refund.Status == "Accepted")) &&
              (!refund.PaymentAllocations.IsDefaultOrEmpty &&
               HasValidLocalCurrentRefundAllocations(input, refund)))) ||
            IsWholePaymentReversal(input, refund));

    /// <summary>
    /// A refund counts as a whole-payment reversal when it is of Reversal kind, has exactly one
    /// allocation, and that allocation names a payment that IsFullyReversedLocalPayment accepts.
    /// Because the operands are strings, == here compares ordinally.
    /// </summary>
    private static bool IsWholePaymentReversal(
        PosPaymentCreateLocalCurrentInput input,
        PosPaymentLocalCurrentRefundFact refund) =>
        refund.RefundKind.GetValueOrDefault() == PosPaymentLocalCurrentRefundKind.Reversal &&
        !refund.PaymentAllocations.IsDefaultOrEmpty &&
        refund.PaymentAllocations.Length == 1 &&
        input.PaymentFacts.Any(payment => payment.PaymentStableSyncId ==
                                          refund.PaymentAllocations[0].PaymentStableSyncId &&
                                          IsFullyReversedLocalPayment(input, payment));

    /// <summary>
    /// True only when every refund is the single reversal of a payment that is fully reversed. An
    /// empty refund list is never treated as reversal-only history.
    /// </summary>
    private static bool HasOnlyPaymentReversalHistory(PosPaymentCreateLocalCurrentInput input) =>
        input.Order.HasRefundHistory &&
        !input.RefundFacts.IsDefaultOrEmpty &&
        !input.HasQualifiedItemReturnCollection &&
        !input.ItemFacts.Any(item => item.ReturnedQuantity != 0m) &&
        input.RefundFacts.All(refund =>
            !refund.PaymentAllocations.IsDefaultOrEmpty &&
            input.PaymentFacts.Any(payment => IsFullyReversedLocalPayment(input, payment) &&
                                             refund.PaymentAllocations.Length == 1 &&
                                             refund.PaymentAllocations[0].PaymentStableSyncId ==
                                             payment.PaymentStableSyncId));

    /// <summary>
    /// A payment counts as fully reversed only when exactly one refund touches it. That refund must
    /// be a completed, or locally accepted, reversal of the whole captured amount, allocated to
    /// this payment alone. A second touching refund defeats the match.
    /// </summary>
    private static bool IsFullyReversedLocalPayment(
        PosPaymentCreateLocalCurrentInput input,
        PosPaymentLocalCurrentPaymentFact payment)
    {
        // A refund touches this payment when it names the payment by stable id, by source
        // operation id when the payment has one, or through any of its allocations. The null guard
        // on SourceOperationId stops two nulls from matching every refund that has no operation
        // reference.
        var events = input.RefundFacts.Where(refund =>
            refund.PaymentSourceStableSyncId == payment.PaymentStableSyncId ||
            payment.SourceOperationId != null && refund.PaymentSourceOperationId == payment.SourceOperationId ||
            !refund.PaymentAllocations.IsDefaultOrEmpty && refund.PaymentAllocations.Any(
                allocation => allocation.PaymentStableSyncId == payment.PaymentStableSyncId)).ToArray();
        // Zero touching refunds means nothing was reversed. Two or more means split or repeated
        // refunds. Neither case counts as a single clean reversal.
        if (events.Length != 1) return false;
        var reversal = events[0];
        // Every reference on the reversal must agree with the payment. A completed reversal of
        // 80.00 against an 80.00 capture, with one 80.00 allocation, passes. A 79.99 reversal, or
        // one split across two allocations, fails. PaymentSourceOperationId must equal the
        // payment's SourceOperationId, and two nulls count as equal.
        return reversal.RefundKind.GetValueOrDefault() == PosPaymentLocalCurrentRefundKind.Reversal &&
               (reversal.Status == "Completed" ||
                reversal.SourceKind.GetValueOrDefault() == PosPaymentLocalCurrentSourceKind.LocalAccepted &&
                reversal.Status == "Accepted") &&
               reversal.CurrencyCode == payment.CurrencyCode &&
               reversal.RefundAmount == payment.CapturedAmount &&
               reversal.PaymentSourceStableSyncId == payment.PaymentStableSyncId &&
               reversal.PaymentSourceOperationId == payment.SourceOperationId &&
               !reversal.PaymentAllocations.IsDefaultOrEmpty && reversal.PaymentAllocations.Length == 1 &&
               reversal.PaymentAllocations[0].PaymentStableSyncId == payment.PaymentStableSyncId &&
               reversal.PaymentAllocations[0].AllocatedAmount == payment.CapturedAmount;
    }

    /// <summary>
    /// Adds up the settled money-only refunds that point at this payment. Any single refund larger
    /// than the payment is skipped, and malformed money makes the whole test false.
    /// </summary>
    public static bool IsFullyRefundedLocalPayment(
        int businessId,
        ImmutableArray<PosPaymentLocalCurrentRefundFact> refundFacts,
        PosPaymentLocalCurrentPaymentFact payment)
    {
        // The method guards its own inputs. A null payment throws, and the check below returns
        // false for a non-positive business id, an empty refund list, or a missing, malformed or
        // non-positive captured amount.
        ArgumentNullException.ThrowIfNull(payment);
        if (businessId <= 0 || refundFacts.IsDefaultOrEmpty ||
            payment.CapturedAmount is not { } paymentAmount ||
            !HasValidMoney(paymentAmount) || paymentAmount <= 0m)
            return false;
        var refunded = 0m;
        foreach (var refund in refundFacts)
        {
            // Only settled money-only payment refunds count. Each must be of Payment kind, have
            // status Completed (or Accepted from a LocalAccepted source), use the payment's
            // currency, and carry an idempotency key in one of the two money-only forms. Any other
            // refund is skipped rather than failing the test.
            if (refund.RefundKind.GetValueOrDefault() != PosPaymentLocalCurrentRefundKind.Payment ||
                refund.Status != "Completed" &&
                (refund.SourceKind.GetValueOrDefault() != PosPaymentLocalCurrentSourceKind.LocalAccepted ||
                 refund.Status != "Accepted") ||
                !string.Equals(refund.CurrencyCode, payment.CurrencyCode, StringComparison.Ordinal) ||
                !IsMoneyOnlyRefundKey(refund.IdempotencyKey, businessId))
                continue;
            // When allocations are present they decide the match, and the plain references are
            // ignored. Without allocations, the references are tried in the same precedence as
            // HasKnownPaymentSource.
            if (!refund.PaymentAllocations.IsDefaultOrEmpty)
            {
                // A refund whose allocations also cover other payments is skipped entirely, so
                // split refunds never count toward this payment.
                if (!refund.PaymentAllocations.All(allocation => string.Equals(
                        allocation.PaymentStableSyncId,
                        payment.PaymentStableSyncId,
                        StringComparison.Ordinal)))
                    continue;
                var allocationTotal = 0m;
                foreach (var allocation in refund.PaymentAllocations)
                {
                    // A malformed allocation amount on a matching refund fails the whole test,
                    // whereas a refund that does not match is merely skipped.
                    if (!HasValidMoney(allocation.AllocatedAmount))
                        return false;
                    allocationTotal += allocation.AllocatedAmount;
                }
                // A matching refund whose allocations do not add up to its amount also fails the
                // whole test.
                if (allocationTotal != refund.RefundAmount)
                    return false;
            }
            else if (!(refund.PaymentSourceStableSyncId != null
                ? string.Equals(refund.PaymentSourceStableSyncId, payment.PaymentStableSyncId, StringComparison.Ordinal)
                : refund.PaymentSourceHistoricalIdentity != null
                    ? string.Equals(refund.PaymentSourceHistoricalIdentity, payment.HistoricalIdentity, StringComparison.Ordinal)
                    : refund.PaymentSourceOperationId != null
                      && string.Equals(refund.PaymentSourceOperationId, payment.SourceOperationId, StringComparison.Ordinal)))
                continue;
            if (!HasValidMoney(refund.RefundAmount))
                return false;
            // For an 80.00 capture, refunds of 50.00 and 30.00 sum to 80.00 and pass. A single
            // 100.00 refund is skipped and leaves the payment not fully refunded. Several refunds
            // that together exceed the capture still pass, because the final test is >=.
            if (refund.RefundAmount > 0m && refund.RefundAmount <= paymentAmount)
                refunded += refund.RefundAmount;
        }
        return refunded >= paymentAmount;
    }

    /// <summary>
    /// Accepts "payment-refund-" followed by a canonical GUID, which is 15 + 36 = 51 characters, or
    /// the bulk prefix for this business followed by 64 lowercase hex characters.
    /// </summary>
    public static bool IsMoneyOnlyRefundKey(string? refundKey, int businessId)
    {
        // A null key is never a money-only refund key.
        if (refundKey == null) return false;
        // A length of 51 leaves exactly 36 characters after the 15-character prefix. The "D"
        // format accepts hex digits in either case, so this branch does not require lowercase,
        // unlike IsCanonicalStableId.
        if (refundKey.StartsWith("payment-refund-", StringComparison.Ordinal))
            return refundKey.Length == 51 && Guid.TryParseExact(refundKey.AsSpan(15), "D", out _);
        // The business id is formatted with the invariant culture. Business 42 therefore gives the
        // prefix bulk-refund-entry:b42:sha256: whatever the machine's locale.
        var bulkPrefix = string.Create(CultureInfo.InvariantCulture,
            $"bulk-refund-entry:b{businessId}:sha256:");
        // For business 7 the prefix has 28 characters, so the key must be exactly 92 characters
        // long. The suffix must be lowercase hex, so an uppercase digest fails, and so does a key
        // built for another business.
        return refundKey.Length == bulkPrefix.Length + 64 &&
               refundKey.StartsWith(bulkPrefix, StringComparison.Ordinal) &&
               refundKey[bulkPrefix.Length..].All(character =>
                   character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// With no payments and no refunds, AmountPaid must be 0. Otherwise AmountPaid must equal
    /// captured minus refunded, for example 120.00 - 20.00 = 100.00.
    /// </summary>
    private static bool HasConsistentLocalCurrentLedgerTotals(PosPaymentCreateLocalCurrentInput input)
    {
        // HasValidLocalCurrentLedgerFacts runs just before this in HasValidLocalCurrentInput, so
        // every amount has at most two decimal places and the rounding below leaves the difference
        // unchanged.
        decimal captured = 0m;
        decimal refunded = 0m;
        foreach (var payment in input.PaymentFacts)
            captured += payment.CapturedAmount!.Value;
        foreach (var refund in input.RefundFacts)
            refunded += refund.RefundAmount;
        // This also keeps expectedPaid from going negative.
        if (refunded > captured)
            return false;
        var expectedPaid = decimal.Round(captured - refunded, 2, MidpointRounding.AwayFromZero);
        // Payments of 50.00 and 30.00 with one 80.00 refund give an expectedPaid of 0.00, so
        // AmountPaid must be 0 as well.
        return input.PaymentFacts.IsEmpty
            ? input.RefundFacts.IsEmpty ? input.Order.AmountPaid == 0m : expectedPaid == input.Order.AmountPaid
            : expectedPaid == input.Order.AmountPaid;
    }

    /// <summary>
    /// Local cash must be an open TRY shift bound to the context and policy currency. The command's
    /// claim must match register, shift, epoch, version and expected amount exactly, which makes a
    /// stale claim fail.
    /// </summary>
    private static (bool Valid, string Reason) ValidateLocalCashState(
        PosKernelExecutionContext context,
        PosPaymentCreateCommand command,
        PosPaymentLocalCurrentCashState state)
    {
        // Shape failures report cash-state-invalid before any binding is compared, so a closed
        // shift never reaches the claim comparison. The upper bound on the version leaves room for
        // the +1 in CreateCashIntents.
        if (!IsCanonicalStableId(state.RegisterStableSyncId) ||
            !IsCanonicalStableId(state.CashShiftStableSyncId) ||
            !IsValidAdvanceableEpoch(state.RegisterEpoch) || state.CashShiftVersion <= 0L ||
            state.CashShiftVersion == long.MaxValue ||
            !IsValidCashShiftAmount(state.ExpectedClosingAmount) ||
            !IsTry(state.CurrencyCode) || !state.IsOpen)
            return (false, "cash-state-invalid");
        // A context with a branch is refused. The shift currency must equal both the command's and
        // the policy's, and since the shift is already exactly TRY, all three are bound to TRY.
        if (context.BranchId != null || state.CurrencyCode != command.CurrencyCode ||
            state.CurrencyCode != context.Policy.CurrencyCode)
            return (false, "cash-state-binding-mismatch");
        var claim = command.CashRegisterClaim;
        // A missing claim is reported only for an otherwise valid, correctly bound open shift.
        // Earlier failures take precedence.
        if (claim == null)
            return (false, "cash-claim-required");
        // ExpectedClosingAmount is compared by decimal value, so 250.0 and 250.00 match. Any
        // drawer change since the client read the state alters the version or the amount and fails
        // here.
        if (!string.Equals(claim.RegisterStableSyncId, state.RegisterStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(claim.CashShiftStableSyncId, state.CashShiftStableSyncId, StringComparison.Ordinal) ||
            claim.RegisterEpoch != state.RegisterEpoch ||
            claim.CashShiftVersion != state.CashShiftVersion ||
            claim.ExpectedClosingAmount != state.ExpectedClosingAmount)
            return (false, "cash-claim-state-mismatch");
        // Success carries an empty reason. EvaluateBusiness reads Reason only when Valid is false.
        return (true, string.Empty);
    }

    /// <summary>
    /// These length bounds run before hashing. They check length only, and content validation comes
    /// later.
    /// </summary>
    private static bool HasPreHashBounds(
        PosKernelExecutionContext context,
        PosPaymentCreateCommand command,
        PosPaymentCreateSnapshot snapshot) =>
        HasBoundedOptionalText(context.BranchId, 64) &&
        HasBoundedOptionalText(context.Policy.CurrencyCode, 8) &&
        HasBoundedOptionalText(command.OrderStableSyncId, 64) &&
        HasBoundedOptionalText(command.PaymentStableSyncId, 64) &&
        HasBoundedOptionalText(command.PaymentTypeStableSyncId, 64) &&
        HasBoundedOptionalText(command.CurrencyCode, 8) &&
        HasBoundedOptionalText(command.PermissionLeaseId, 64) &&
        command.PaidItems.All(item => HasBoundedOptionalText(item.OrderItemStableSyncId, 64)) &&
        HasBoundedCashRegisterClaim(command.CashRegisterClaim) &&
        PosPaymentValueLedgerPolicy.IsDefined(command.ValueLedgerKind) &&
        HasValidValueLedgerCustomerBinding(command) &&
        HasBoundedOptionalText(snapshot.SnapshotSha256, 64) &&
        HasBoundedOptionalText(snapshot.Order.SnapshotHash, 64) &&
        HasBoundedOptionalText(snapshot.Order.OrderStableSyncId, 64) &&
        HasBoundedOptionalText(snapshot.Order.TableStableSyncId, 64) &&
        HasBoundedOptionalText(snapshot.Order.OrderType, 64) &&
        HasBoundedOptionalText(snapshot.Order.Status, 64) &&
        HasBoundedOptionalText(snapshot.Order.CurrencyCode, 8) &&
        HasBoundedOptionalText(snapshot.Order.DeliveryStatus, 64) &&
        snapshot.Order.Items.All(HasBoundedOrderItem) &&
        HasBoundedOptionalText(snapshot.PaymentType.SnapshotSha256, 64) &&
        HasBoundedOptionalText(snapshot.PaymentType.PaymentTypeStableSyncId, 64) &&
        HasBoundedOptionalText(snapshot.PaymentType.PaymentTypeName, 512) &&
        PosPaymentValueLedgerPolicy.IsDefined(snapshot.PaymentType.RequiredValueLedgerKind) &&
        snapshot.PaymentType.AllowedRevenueCenterStableSyncIds.All(value => HasBoundedOptionalText(value, 64)) &&
        snapshot.BundlePins.All(HasBoundedBundlePin) &&
        HasBoundedAuthorizationLease(snapshot.AuthorizationLease) &&
        HasBoundedOptionalText(snapshot.AuthorizationCloudBridgeDeviceId, 64) &&
        HasBoundedOptionalText(snapshot.AuthorizationBridgeTokenId, 64) &&
        HasBoundedOptionalText(snapshot.AuthorizationParentPrincipalLeaseId, 64) &&
        HasBoundedOptionalText(snapshot.EnvelopePermissionLeaseId, 64) &&
        HasBoundedOptionalText(snapshot.OrderRevenueCenterStableSyncId, 64) &&
        HasBoundedOptionalText(snapshot.CustomerStableSyncId, 64) &&
        HasBoundedCashState(snapshot.CashState) &&
        HasBoundedCashFence(snapshot.OpenCashRegisterFence);

    /// <summary>
    /// Besides lengths, the claim's version range and amount bound are checked before hashing. The
    /// claim's epoch is left to ValidateCashFence or ValidateLocalCashState.
    /// </summary>
    private static bool HasBoundedCashRegisterClaim(PosCashRegisterClaim? claim) =>
        claim == null ||
        HasBoundedOptionalText(claim.RegisterStableSyncId, 64) &&
        HasBoundedOptionalText(claim.CashShiftStableSyncId, 64) &&
        claim.CashShiftVersion is > 0L and < long.MaxValue &&
        IsValidCashShiftAmount(claim.ExpectedClosingAmount);

    /// <summary>
    /// Only text lengths are checked. Node and device ids allow 128 characters, the same limit as
    /// HasCanonicalNodeIdentity and HasCanonicalDeviceIdentity.
    /// </summary>
    private static bool HasBoundedCashFence(PosOpenCashRegisterFenceSnapshot? fence) =>
        fence == null || HasBoundedOptionalText(fence.SnapshotSha256, 64) &&
        HasBoundedOptionalText(fence.BranchId, 64) &&
        HasBoundedOptionalText(fence.NodeId, 128) &&
        HasBoundedOptionalText(fence.DeviceId, 128) &&
        HasBoundedOptionalText(fence.UserId, 64) &&
        HasBoundedOptionalText(fence.AuthorizationLeaseId, 64) &&
        HasBoundedOptionalText(fence.AuthorizationCloudBridgeDeviceId, 64) &&
        HasBoundedOptionalText(fence.AuthorizationBridgeTokenId, 64) &&
        HasBoundedOptionalText(fence.RegisterStableSyncId, 64) &&
        HasBoundedOptionalText(fence.CashShiftStableSyncId, 64) &&
        HasBoundedOptionalText(fence.CurrencyCode, 8);

    /// <summary>
    /// A null cash state passes. When drawer impact requires one, ValidateCashFence reports its
    /// absence as cash-state-required.
    /// </summary>
    private static bool HasBoundedCashState(PosPaymentCreateCashStateSnapshot? state) =>
        state == null || HasBoundedOptionalText(state.RegisterStableSyncId, 64) &&
        HasBoundedOptionalText(state.CashShiftStableSyncId, 64) &&
        HasBoundedOptionalText(state.CurrencyCode, 8) &&
        state.CashShiftVersion is > 0L and < long.MaxValue &&
        IsValidCashShiftAmount(state.ExpectedClosingAmount);

    /// <summary>
    /// Notes may hold up to 2000 characters and display names 512. Every selected option is bounded
    /// the same way.
    /// </summary>
    private static bool HasBoundedOrderItem(PosOpenOrderItemSnapshot item) =>
        HasBoundedOptionalText(item.OrderItemStableSyncId, 64) &&
        HasBoundedOptionalText(item.Status, 64) &&
        HasBoundedOptionalText(item.PreparationStatus, 64) &&
        HasBoundedOptionalText(item.ProductStableSyncId, 64) &&
        HasBoundedOptionalText(item.ProductName, 512) &&
        HasBoundedOptionalText(item.VariantStableSyncId, 64) &&
        HasBoundedOptionalText(item.VariantName, 512) &&
        HasBoundedOptionalText(item.Notes, 2000) &&
        HasBoundedOptionalText(item.MenuStableSyncId, 64) &&
        item.SelectedOptions.All(option =>
            HasBoundedOptionalText(option.OptionGroupStableSyncId, 64) &&
            HasBoundedOptionalText(option.OptionGroupName, 512) &&
            HasBoundedOptionalText(option.OptionStableSyncId, 64) &&
            HasBoundedOptionalText(option.OptionName, 512));

    /// <summary>
    /// Fields that must later be SHA-256 digests are bounded at 64 characters, the exact length
    /// IsLowercaseSha256 demands.
    /// </summary>
    private static bool HasBoundedBundlePin(PosPaymentBundlePinSnapshot pin) =>
        HasBoundedOptionalText(pin.BundleType, 128) &&
        HasBoundedOptionalText(pin.UserScopeSha256, 64) &&
        HasBoundedOptionalText(pin.NodeId, 128) &&
        HasBoundedOptionalText(pin.DeviceId, 128) &&
        HasBoundedOptionalText(pin.GenerationId, 64) &&
        HasBoundedOptionalText(pin.SnapshotVersion, 128) &&
        HasBoundedOptionalText(pin.PayloadSha256, 64);

    private static bool HasBoundedAuthorizationLease(PosPaymentAuthorizationLeaseSnapshot lease) =>
        HasBoundedOptionalText(lease.SnapshotSha256, 64) &&
        HasBoundedOptionalText(lease.LeaseId, 64) &&
        HasBoundedOptionalText(lease.NodeId, 128) &&
        HasBoundedOptionalText(lease.LocalDeviceId, 128) &&
        HasBoundedOptionalText(lease.CloudBridgeDeviceId, 64) &&
        HasBoundedOptionalText(lease.BridgeTokenId, 64) &&
        HasBoundedOptionalText(lease.UserId, 64) &&
        HasBoundedOptionalText(lease.ParentPrincipalLeaseId, 64) &&
        HasBoundedOptionalText(lease.UserScopeSha256, 64) &&
        HasBoundedOptionalText(lease.RequiredUserPermission, 128) &&
        HasBoundedOptionalText(lease.ScopeKey, 128) &&
        HasBoundedOptionalText(lease.Capability, 128) &&
        HasBoundedOptionalText(lease.Permission, 128) &&
        HasBoundedOptionalText(lease.CommandType, 128) &&
        HasBoundedOptionalText(lease.EngineVersion, 128) &&
        HasBoundedOptionalText(lease.TokenSha256, 64);

    /// <summary>
    /// The three version strings must equal the kernel's required constants exactly. CreatedAtUtc
    /// must carry a zero offset, so a time written with another offset fails even when it names the
    /// same instant.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context) =>
        context.BusinessId > 0 &&
        context.CreatedAtUtc != default &&
        context.CreatedAtUtc.Offset == TimeSpan.Zero &&
        HasCanonicalNodeIdentity(context.NodeId) &&
        HasCanonicalDeviceIdentity(context.DeviceId) &&
        IsCanonicalStableId(context.UserId) &&
        IsCanonicalStableId(context.OperationId) &&
        string.Equals(context.EngineVersion, RequiredEngineVersion, StringComparison.Ordinal) &&
        string.Equals(context.ContractVersion, RequiredContractVersion, StringComparison.Ordinal) &&
        string.Equals(context.SnapshotVersion, RequiredSnapshotVersion, StringComparison.Ordinal) &&
        HasCanonicalIdempotencyKey(context.IdempotencyKey);

    /// <summary>
    /// This is the signed-path counterpart of HasValidLocalCurrentStableIdentities. The snapshot's
    /// bridge device, bridge token, parent lease and envelope lease ids must also be canonical
    /// GUIDs. This method does not tie the payment id to the operation id.
    /// </summary>
    private static bool HasValidStableIdentities(
        PosPaymentCreateCommand command,
        PosPaymentCreateSnapshot snapshot)
    {
        if (!IsCanonicalStableId(command.OrderStableSyncId) ||
            !IsCanonicalStableId(command.PaymentStableSyncId) ||
            !IsCanonicalStableId(command.PaymentTypeStableSyncId) ||
            !IsCanonicalStableId(command.PermissionLeaseId) ||
            !IsOptionalCanonicalStableId(command.ValueLedgerCustomerStableSyncId) ||
            !IsCanonicalStableId(snapshot.Order.OrderStableSyncId) ||
            !IsCanonicalStableId(snapshot.PaymentType.PaymentTypeStableSyncId) ||
            !IsOptionalCanonicalStableId(snapshot.OrderRevenueCenterStableSyncId) ||
            !IsOptionalCanonicalStableId(snapshot.CustomerStableSyncId) ||
            !IsCanonicalStableId(snapshot.AuthorizationCloudBridgeDeviceId) ||
            !IsCanonicalStableId(snapshot.AuthorizationBridgeTokenId) ||
            !IsCanonicalStableId(snapshot.AuthorizationParentPrincipalLeaseId) ||
            !IsCanonicalStableId(snapshot.EnvelopePermissionLeaseId))
        {
            return false;
        }

        var selected = command.PaidItems.Select(item => item.OrderItemStableSyncId).ToArray();
        var revenueCenters = snapshot.PaymentType.AllowedRevenueCenterStableSyncIds;
        // Both lists must be strictly ascending in ordinal order. Two identical revenue center ids
        // collapse under Distinct and fail the comparison, and a pair listed in descending order
        // fails as well.
        return selected.All(IsCanonicalStableId) &&
               selected.SequenceEqual(selected.Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal) &&
               revenueCenters.All(IsCanonicalStableId) &&
               revenueCenters.SequenceEqual(revenueCenters.Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal);
    }

    /// <summary>
    /// Loyalty and store-credit claims must name a customer. Every other ledger kind must leave the
    /// customer null, so a customer id on a plain tender fails.
    /// </summary>
    private static bool HasValidValueLedgerCustomerBinding(PosPaymentCreateCommand command) =>
        command.ValueLedgerKind is PosPaymentValueLedgerKind.Loyalty or
                PosPaymentValueLedgerKind.StoreCredit
            ? IsCanonicalStableId(command.ValueLedgerCustomerStableSyncId)
            : command.ValueLedgerCustomerStableSyncId == null;

    /// <summary>
    /// Only formats are checked here: each digest must be 64 lowercase hex characters. Whether the
    /// digests match their content is left to HasValidNormalizedSnapshotHash and
    /// HasBundlePinContentBinding. The cash fence digest is checked only when a fence is present.
    /// </summary>
    private static bool HasValidSnapshotPins(PosPaymentCreateSnapshot snapshot) =>
        IsLowercaseSha256(snapshot.SnapshotSha256) &&
        snapshot.BundlePins.All(pin => IsLowercaseSha256(pin.UserScopeSha256) &&
                                      IsLowercaseSha256(pin.GenerationId) &&
                                      IsLowercaseSha256(pin.PayloadSha256) &&
                                      HasCanonicalNodeIdentity(pin.NodeId) &&
                                      HasCanonicalDeviceIdentity(pin.DeviceId) &&
                                      HasCanonicalBoundedIdentity(pin.SnapshotVersion, 128)) &&
        IsLowercaseSha256(snapshot.Order.SnapshotHash) &&
        IsLowercaseSha256(snapshot.PaymentType.SnapshotSha256) &&
        IsLowercaseSha256(snapshot.AuthorizationLease.SnapshotSha256) &&
        (snapshot.OpenCashRegisterFence == null || IsLowercaseSha256(snapshot.OpenCashRegisterFence.SnapshotSha256));

    /// <summary>
    /// The snapshot's claimed digest must equal one recomputed from its normalized content, so any
    /// field changed after the digest was taken fails here.
    /// </summary>
    private static bool HasValidNormalizedSnapshotHash(PosPaymentCreateSnapshot snapshot) =>
        string.Equals(snapshot.SnapshotSha256, ComputeNormalizedSnapshotSha256(snapshot), StringComparison.Ordinal);

    /// <summary>
    /// Pin types must follow the profile's order exactly. The same set listed in a different order
    /// fails.
    /// </summary>
    private static bool HasExactBundlePins(PosPaymentCreateTransportProfile profile, PosPaymentCreateSnapshot snapshot) =>
        snapshot.BundlePins.Select(pin => pin.BundleType)
            .SequenceEqual(profile.RequiredBundleTypes, StringComparer.Ordinal);

    /// <summary>
    /// Every pin must belong to this business with no branch, carry the lease's role version and
    /// user scope digest, and name the context's node and device.
    /// </summary>
    private static bool HasValidBundlePinScope(
        PosKernelExecutionContext context,
        PosPaymentCreateSnapshot snapshot) =>
        snapshot.BundlePins.All(pin =>
            pin.BusinessId == context.BusinessId &&
            pin.BranchId == null &&
            pin.RoleVersion == snapshot.AuthorizationLease.RoleVersion &&
            string.Equals(pin.UserScopeSha256, snapshot.AuthorizationLease.UserScopeSha256, StringComparison.Ordinal) &&
            string.Equals(pin.NodeId, context.NodeId, StringComparison.Ordinal) &&
            string.Equals(pin.DeviceId, context.DeviceId, StringComparison.Ordinal));

    /// <summary>
    /// Single throws when a required pin type is absent or repeated. The HasExactBundlePins check
    /// that runs before this keeps that from happening for profiles that list these types.
    /// </summary>
    private static bool HasBundlePinContentBinding(
        PosPaymentCreateTransportProfile profile,
        PosPaymentCreateSnapshot snapshot)
    {
        var paymentPin = snapshot.BundlePins.Single(pin =>
            string.Equals(pin.BundleType, "pos-payment-policy-v1", StringComparison.Ordinal));
        var orderPin = snapshot.BundlePins.Single(pin =>
            string.Equals(pin.BundleType, "pos-payment-open-orders-v1", StringComparison.Ordinal));
        // The policy pin must carry the payment-type snapshot digest, and the order pin must carry
        // the order's SnapshotHash. This links each pinned bundle to the exact record being
        // evaluated.
        if (!string.Equals(paymentPin.PayloadSha256, snapshot.PaymentType.SnapshotSha256, StringComparison.Ordinal) ||
            !string.Equals(orderPin.PayloadSha256, snapshot.Order.SnapshotHash, StringComparison.Ordinal))
            return false;
        // The cash pin is only looked up when the profile requires a fence and one is present. A
        // missing fence is reported later by ValidateCashFence.
        if (!profile.RequiresCashFence || snapshot.OpenCashRegisterFence == null)
            return true;
        var cashPin = snapshot.BundlePins.Single(pin =>
            string.Equals(pin.BundleType, "pos-cash-register-fence-v2", StringComparison.Ordinal));
        // The cash pin's payload must equal the fence's own snapshot digest.
        return string.Equals(cashPin.PayloadSha256, snapshot.OpenCashRegisterFence.SnapshotSha256, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks the structure of the order snapshot before any business rule reads it. An order with
    /// no lines, or with more than 4096, fails. Versions must leave room for one increment,
    /// quantities are limited to three decimal places, and prices to valid money.
    /// </summary>
    private static bool HasValidOrderShape(PosOpenOrderSnapshot order)
    {
        // Unique line ids are required here because later code builds dictionaries keyed by them.
        // A zero-quantity line must be a cancelled line with nothing paid and no price.
        if (order.Version <= 0L ||
            order.Version == long.MaxValue ||
            !IsTry(order.CurrencyCode) ||
            string.IsNullOrWhiteSpace(order.Status) ||
            order.Items.Length is <= 0 or > 4096 ||
            order.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != order.Items.Length ||
            order.Items.Any(item =>
                !IsCanonicalStableId(item.OrderItemStableSyncId) ||
                item.Version <= 0L ||
                item.Version == long.MaxValue ||
                item.Quantity < 0m || item.QuantityPaid < 0m || item.QuantityPaid > item.Quantity ||
                !HasValidQuantityScale(item.Quantity) || !HasValidQuantityScale(item.QuantityPaid) ||
                !HasValidMoney(item.TotalPrice) ||
                !AcceptedItemStatuses.Contains(item.Status) || !AcceptedPreparationStatuses.Contains(item.PreparationStatus) ||
                item.Quantity == 0m && (item.QuantityPaid != 0m || item.TotalPrice != 0m ||
                                        item.Status != "Cancelled") ||
                item.Status == "Paid" && item.QuantityPaid != item.Quantity))
            return false;
        // Dine-in orders must name a table. Take-away and delivery orders must not, and any other
        // order type is refused.
        return order.OrderType == "DineIn"
            ? IsCanonicalStableId(order.TableStableSyncId)
            : order.OrderType is "TakeAway" or "Delivery" && order.TableStableSyncId == null;
    }

    /// <summary>
    /// Each selected line must be at its expected version, and the quantity may not exceed what is
    /// unpaid. With 3 ordered and 1 paid, at most 2 can be selected.
    /// </summary>
    private static bool HasValidPaidItemAllocations(PosPaymentCreateCommand command, PosOpenOrderSnapshot order)
    {
        // An empty selection always passes, whatever the order's lines.
        if (command.PaidItems.IsEmpty) return true;
        // Line ids are unique here because EvaluateBusiness runs HasValidOrderShape first, so
        // ToDictionary does not throw.
        var itemsById = order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        foreach (var allocation in command.PaidItems)
        {
            // Quantities must also use at most three decimal places. Selecting 0.5 of a line with
            // enough unpaid quantity passes, and 0.3333 fails.
            if (!itemsById.TryGetValue(allocation.OrderItemStableSyncId, out var item) ||
                allocation.ExpectedItemVersion != item.Version ||
                allocation.ExpectedItemVersion <= 0L ||
                allocation.ExpectedItemVersion == long.MaxValue ||
                allocation.Quantity <= 0m || allocation.Quantity > item.Quantity - item.QuantityPaid ||
                !HasValidQuantityScale(allocation.Quantity))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Quantities allow up to three decimal places, so 0.125 passes and 0.1255 fails. Scale is read
    /// from the decimal bits, which means trailing zeros count toward it.
    /// </summary>
    private static bool HasValidQuantityScale(decimal value) =>
        (decimal.GetBits(value)[3] >> 16 & 0x7F) <= 3;

    /// <summary>
    /// The order must still have money due and no recorded change, and FinalAmount must equal
    /// AmountPaid plus AmountDue exactly. For example, 100.00 = 40.00 + 60.00.
    /// </summary>
    private static bool HasValidOrderFinancials(PosOpenOrderSnapshot order)
    {
        // Each amount must be non-negative, no larger than MaximumPaymentAmount, and have at most
        // two decimal places.
        if (!HasValidMoney(order.TotalAmount) || !HasValidMoney(order.DiscountAmount) || !HasValidMoney(order.TaxAmount) ||
            !HasValidMoney(order.FinalAmount) || !HasValidMoney(order.AmountPaid) || !HasValidMoney(order.AmountDue) ||
            order.ChangeAmount != 0m || order.FinalAmount <= 0m || order.AmountDue <= 0m)
            return false;
        // Equality is exact. A FinalAmount of 100.00 with 40.00 paid and 59.99 due fails.
        return order.FinalAmount == order.AmountPaid + order.AmountDue;
    }

    /// <summary>
    /// The name must be trimmed and free of control characters. A restricted tender must list
    /// revenue centers, and an unrestricted one must list none.
    /// </summary>
    private static bool HasValidPaymentPolicyShape(PosPaymentTypePolicySnapshot policy) =>
        policy.PaymentTypeName is { Length: > 0 and <= 512 } &&
        policy.PaymentTypeName == policy.PaymentTypeName.Trim() &&
        !policy.PaymentTypeName.Any(char.IsControl) &&
        Enum.IsDefined(policy.CollectionMode) &&
        PosPaymentValueLedgerPolicy.IsDefined(policy.RequiredValueLedgerKind) &&
        HasValidMoney(policy.MinimumAmount) && HasValidMoney(policy.MaximumAmount) &&
        HasValidScale(policy.CommissionRate) && policy.CommissionRate is >= 0m and <= 100m &&
        HasValidMoney(policy.FixedCommissionAmount) && policy.MaximumAmount >= policy.MinimumAmount &&
        (policy.IsRevenueCenterRestricted
            ? policy.AllowedRevenueCenterStableSyncIds.Length > 0
            : policy.AllowedRevenueCenterStableSyncIds.Length == 0);

    /// <summary>
    /// Checks run in a fixed order: presence, format, context binding, lease binding, open state,
    /// claim against fence, claim against state, and time window. Each step has its own reason
    /// code, so the first mismatch is the one reported.
    /// </summary>
    private static (bool Valid, string Reason) ValidateCashFence(
        PosKernelExecutionContext context,
        PosPaymentCreateCommand command,
        PosPaymentAuthorizationLeaseSnapshot authorizationLease,
        PosOpenCashRegisterFenceSnapshot? fence,
        PosCashRegisterClaim? claim,
        PosPaymentCreateCashStateSnapshot? cashState)
    {
        // Missing inputs are reported in the order claim, fence, state. A request with none of the
        // three reports cash-claim-required.
        if (claim == null)
            return (false, "cash-claim-required");
        if (fence == null)
            return (false, "cash-fence-required");
        if (cashState == null)
            return (false, "cash-state-required");
        // The format checks cover the claim, the fence and the state together and share the
        // cash-fence-invalid code. The fence lifetime must be positive and no longer than
        // MaximumCashFenceLifetime.
        if (!IsLowercaseSha256(fence.SnapshotSha256) ||
            !IsCanonicalStableId(fence.RegisterStableSyncId) ||
            !IsCanonicalStableId(fence.CashShiftStableSyncId) ||
            !IsCanonicalStableId(fence.AuthorizationLeaseId) ||
            !IsCanonicalStableId(fence.AuthorizationCloudBridgeDeviceId) ||
            !IsCanonicalStableId(fence.AuthorizationBridgeTokenId) ||
            !IsCanonicalStableId(claim.RegisterStableSyncId) ||
            !IsCanonicalStableId(claim.CashShiftStableSyncId) ||
            !IsValidAdvanceableEpoch(fence.RegisterEpoch) || !IsValidAdvanceableEpoch(fence.AuthorizationFencingEpoch) ||
            !IsValidAdvanceableEpoch(claim.RegisterEpoch) ||
            claim.CashShiftVersion <= 0L || claim.CashShiftVersion >= long.MaxValue ||
            !IsValidCashShiftAmount(claim.ExpectedClosingAmount) ||
            !IsCanonicalStableId(cashState.RegisterStableSyncId) ||
            !IsCanonicalStableId(cashState.CashShiftStableSyncId) ||
            !IsValidAdvanceableEpoch(cashState.RegisterEpoch) || cashState.CashShiftVersion <= 0L ||
            cashState.CashShiftVersion >= long.MaxValue || !IsValidCashShiftAmount(cashState.ExpectedClosingAmount) ||
            !IsTry(cashState.CurrencyCode) || fence.IssuedAtUtc == default ||
            fence.IssuedAtUtc.Offset != TimeSpan.Zero ||
            fence.ExpiresAtUtc.Offset != TimeSpan.Zero || fence.ExpiresAtUtc <= fence.IssuedAtUtc ||
            fence.ExpiresAtUtc - fence.IssuedAtUtc > MaximumCashFenceLifetime)
            return (false, "cash-fence-invalid");
        // The fence must name this business, no branch, and the context's node, device and user.
        // Both the fence and the state must use the command's currency.
        if (fence.BusinessId != context.BusinessId || fence.BranchId != null ||
            !string.Equals(fence.NodeId, context.NodeId, StringComparison.Ordinal) ||
            !string.Equals(fence.DeviceId, context.DeviceId, StringComparison.Ordinal) ||
            !string.Equals(fence.UserId, context.UserId, StringComparison.Ordinal) ||
            !string.Equals(fence.CurrencyCode, command.CurrencyCode, StringComparison.Ordinal) ||
            !string.Equals(cashState.CurrencyCode, command.CurrencyCode, StringComparison.Ordinal))
            return (false, "cash-fence-binding-mismatch");
        // The register is identified by the lease's cloud bridge device id. Both the fence's
        // register id and the claim's must equal it, which ties the fence to the device named in
        // the lease.
        if (!string.Equals(fence.AuthorizationLeaseId, authorizationLease.LeaseId, StringComparison.Ordinal) ||
            !string.Equals(fence.AuthorizationCloudBridgeDeviceId, authorizationLease.CloudBridgeDeviceId, StringComparison.Ordinal) ||
            !string.Equals(fence.AuthorizationBridgeTokenId, authorizationLease.BridgeTokenId, StringComparison.Ordinal) ||
            fence.AuthorizationFencingEpoch != authorizationLease.FencingEpoch ||
            !string.Equals(fence.RegisterStableSyncId, authorizationLease.CloudBridgeDeviceId, StringComparison.Ordinal) ||
            !string.Equals(claim.RegisterStableSyncId, authorizationLease.CloudBridgeDeviceId, StringComparison.Ordinal))
            return (false, "cash-fence-authorization-mismatch");
        // Open state is checked after the bindings, so a closed fence for the wrong device reports
        // the binding mismatch first.
        if (!fence.IsOpen)
            return (false, "cash-fence-closed");
        if (!cashState.IsOpen)
            return (false, "cash-shift-closed");
        // The claim and the cash state must each name the fence's register, shift and epoch.
        if (!string.Equals(claim.RegisterStableSyncId, fence.RegisterStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(claim.CashShiftStableSyncId, fence.CashShiftStableSyncId, StringComparison.Ordinal) ||
            claim.RegisterEpoch != fence.RegisterEpoch ||
            !string.Equals(cashState.RegisterStableSyncId, fence.RegisterStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(cashState.CashShiftStableSyncId, fence.CashShiftStableSyncId, StringComparison.Ordinal) ||
            cashState.RegisterEpoch != fence.RegisterEpoch)
            return (false, "cash-claim-binding-mismatch");
        // Shift version and expected amount are compared between claim and state. A drawer change
        // since the client read the state fails here even when the fence matches.
        if (!string.Equals(claim.RegisterStableSyncId, cashState.RegisterStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(claim.CashShiftStableSyncId, cashState.CashShiftStableSyncId, StringComparison.Ordinal) ||
            claim.RegisterEpoch != cashState.RegisterEpoch ||
            claim.CashShiftVersion != cashState.CashShiftVersion ||
            claim.ExpectedClosingAmount != cashState.ExpectedClosingAmount)
            return (false, "cash-claim-state-mismatch");
        // The window is half-open. A request stamped exactly at ExpiresAtUtc has expired, while
        // one at IssuedAtUtc is still valid.
        if (context.CreatedAtUtc < fence.IssuedAtUtc || context.CreatedAtUtc >= fence.ExpiresAtUtc)
            return (false, "cash-fence-expired");
        return (true, string.Empty);
    }

    /// <summary>
    /// The lease must match the context, the command, the envelope and the profile field by field.
    /// It must not be revoked, and its epoch must be at least the minimum valid epoch. NotBefore
    /// must equal Issued, and the request time must fall in the window [Issued, Expires).
    /// </summary>
    private static bool HasValidAuthorizationLease(
        PosKernelExecutionContext context,
        PosPaymentCreateCommand command,
        PosPaymentCreateSnapshot snapshot,
        PosPaymentCreateTransportProfile profile)
    {
        // The lease id must match both the command's PermissionLeaseId and the envelope's. Its
        // fencing epoch must likewise equal the command's and the envelope's, so the three sources
        // cannot disagree.
        var lease = snapshot.AuthorizationLease;
        // NodeId, LocalDeviceId and UserId are compared with == on strings, which is ordinal, like
        // the string.Equals calls. A lease at exactly its minimum valid epoch passes, and one
        // below it fails.
        return IsLowercaseSha256(lease.SnapshotSha256) &&
               IsCanonicalStableId(lease.LeaseId) &&
               string.Equals(lease.LeaseId, command.PermissionLeaseId, StringComparison.Ordinal) &&
               string.Equals(lease.LeaseId, snapshot.EnvelopePermissionLeaseId, StringComparison.Ordinal) &&
               lease.BusinessId == context.BusinessId &&
               lease.BranchId == null &&
               lease.NodeId == context.NodeId &&
               lease.LocalDeviceId == context.DeviceId &&
               IsCanonicalStableId(lease.CloudBridgeDeviceId) &&
               IsCanonicalStableId(lease.BridgeTokenId) &&
               string.Equals(lease.CloudBridgeDeviceId, snapshot.AuthorizationCloudBridgeDeviceId, StringComparison.Ordinal) &&
               string.Equals(lease.BridgeTokenId, snapshot.AuthorizationBridgeTokenId, StringComparison.Ordinal) &&
               lease.UserId == context.UserId &&
               IsCanonicalStableId(lease.ParentPrincipalLeaseId) &&
               string.Equals(lease.ParentPrincipalLeaseId, snapshot.AuthorizationParentPrincipalLeaseId, StringComparison.Ordinal) &&
               lease.RoleVersion > 0 &&
               IsLowercaseSha256(lease.UserScopeSha256) &&
               lease.IsUserScopeVerified &&
               lease.IsRequiredPermissionVerified &&
               string.Equals(lease.Capability, profile.Capability, StringComparison.Ordinal) &&
               string.Equals(lease.RequiredUserPermission, profile.RequiredUserPermission, StringComparison.Ordinal) &&
               string.Equals(lease.Permission, profile.LeasePermission, StringComparison.Ordinal) &&
               string.Equals(lease.ScopeKey, profile.ScopeKey, StringComparison.Ordinal) &&
               string.Equals(lease.CommandType, profile.CommandType, StringComparison.Ordinal) &&
               lease.CommandContractVersion == profile.CommandContractVersion &&
               string.Equals(lease.EngineVersion, profile.EngineVersion, StringComparison.Ordinal) &&
               !lease.IsRevoked &&
               lease.FencingEpoch >= lease.MinimumValidFencingEpoch &&
               command.AuthorizationFencingEpoch == lease.FencingEpoch &&
               snapshot.EnvelopeAuthorizationFencingEpoch == lease.FencingEpoch &&
               IsLowercaseSha256(lease.TokenSha256) &&
               lease.IssuedAtUtc != default && lease.IssuedAtUtc.Offset == TimeSpan.Zero &&
               lease.NotBeforeUtc.Offset == TimeSpan.Zero && lease.ExpiresAtUtc.Offset == TimeSpan.Zero &&
               lease.NotBeforeUtc == lease.IssuedAtUtc && lease.ExpiresAtUtc > lease.IssuedAtUtc &&
               lease.ExpiresAtUtc - lease.IssuedAtUtc <= MaximumAuthorizationLeaseLifetime &&
               context.CreatedAtUtc >= lease.NotBeforeUtc && context.CreatedAtUtc < lease.ExpiresAtUtc;
    }

    /// <summary>
    /// These are range checks only. Equality between the epochs is checked by
    /// HasValidAuthorizationLease.
    /// </summary>
    private static bool HasValidAuthorizationFencingEpochBounds(
        PosPaymentCreateCommand command,
        PosPaymentCreateSnapshot snapshot) =>
        IsValidAuthorizationFencingEpoch(snapshot.AuthorizationLease.FencingEpoch) &&
        IsValidAuthorizationFencingEpoch(snapshot.AuthorizationLease.MinimumValidFencingEpoch) &&
        IsValidAuthorizationFencingEpoch(command.AuthorizationFencingEpoch) &&
        IsValidAuthorizationFencingEpoch(snapshot.EnvelopeAuthorizationFencingEpoch);

    /// <summary>
    /// The range is the same as for any advanceable epoch, 1 through long.MaxValue - 1.
    /// </summary>
    private static bool IsValidAuthorizationFencingEpoch(long value) =>
        IsValidAdvanceableEpoch(value);

    /// <summary>
    /// long.MaxValue is excluded so the value can always be incremented once without overflowing.
    /// </summary>
    private static bool IsValidAdvanceableEpoch(long value) =>
        value is > 0L and < long.MaxValue;

    /// <summary>
    /// Cancelled and zero-quantity lines are ignored. An order with no live lines counts as
    /// complete.
    /// </summary>
    private static bool IsOperationallyComplete(PosOpenOrderSnapshot order)
    {
        // HasValidOrderShape lets zero-quantity lines through only as cancelled lines. Here,
        // either a zero quantity or the Cancelled status alone removes a line.
        var operationalItems = order.Items.Where(item => item.Quantity > 0m &&
                                                        !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal)).ToImmutableArray();
        // Each live line must be Delivered in preparation and fired according to PosHeldLineRule.
        // A single line still in preparation keeps a fully paid order at Paid.
        return operationalItems.Length == 0 || operationalItems.All(item =>
            string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal) &&
            PosHeldLineRule.IsFired(item));
    }

    /// <summary>
    /// Only lowercase hyphenated GUIDs that are not all zeros pass. Uppercase or braced forms are
    /// refused.
    /// </summary>
    private static bool IsCanonicalStableId(string? value) =>
        value != null && Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty &&
        string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    private static bool IsOptionalCanonicalStableId(string? value) =>
        value == null || IsCanonicalStableId(value);

    /// <summary>
    /// Uppercase hex fails, so a digest in capitals never passes as a valid digest.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value != null && value.Length == 64 &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Node identities allow any characters other than control characters, unlike device
    /// identities.
    /// </summary>
    private static bool HasCanonicalNodeIdentity(string? value) =>
        value is { Length: > 0 and <= 128 } && !string.IsNullOrWhiteSpace(value) &&
        value == value.Trim() && value.All(character => !char.IsControl(character));

    /// <summary>
    /// A value that is only whitespace, or that has leading or trailing spaces, fails.
    /// </summary>
    private static bool HasCanonicalBoundedIdentity(string? value, int maximumLength) =>
        value is { Length: > 0 } && value.Length <= maximumLength && !string.IsNullOrWhiteSpace(value) &&
        value == value.Trim() && value.All(character => !char.IsControl(character));

    /// <summary>
    /// Device identities are limited to ASCII letters and digits plus - . _ ~, so a space or a
    /// non-ASCII letter fails.
    /// </summary>
    private static bool HasCanonicalDeviceIdentity(string? value) =>
        value is { Length: > 0 and <= 128 } && value == value.Trim() &&
        value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' or '~');

    /// <summary>
    /// The key must begin with an ASCII letter or digit. After that, the characters - . _ ~ : are
    /// also allowed.
    /// </summary>
    private static bool HasCanonicalIdempotencyKey(string? value) =>
        value is { Length: > 0 and <= 160 } && char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) ||
                               character is '-' or '.' or '_' or '~' or ':');

    /// <summary>
    /// A null value passes. Whether a value must be present is decided elsewhere.
    /// </summary>
    private static bool HasBoundedOptionalText(string? value, int maximumLength) =>
        value is null || value.Length <= maximumLength;

    /// <summary>
    /// Zero passes here. EvaluateBusiness refuses zero payments separately.
    /// </summary>
    private static bool HasValidMoney(decimal value) =>
        value >= 0m && value <= MaximumPaymentAmount && HasValidScale(value);

    /// <summary>
    /// Drawer balances may exceed the single-payment cap, up to 9999999.99.
    /// </summary>
    private static bool IsValidCashShiftAmount(decimal value) =>
        value >= 0m && value <= 9999999.99m && HasValidScale(value);

    /// <summary>
    /// Scale counts stored digits, so 1.000 has scale 3 and fails even though it equals 1.
    /// </summary>
    private static bool HasValidScale(decimal value) =>
        GetScale(value) <= 2;

    /// <summary>
    /// Bits 16 to 22 of the flags word hold the decimal scale. The sign bit sits above the mask and
    /// is dropped.
    /// </summary>
    private static int GetScale(decimal value) =>
        decimal.GetBits(value)[3] >> 16 & 0x7F;

    /// <summary>
    /// Null fails, and so does any case variant such as "try".
    /// </summary>
    private static bool IsTry(string? currencyCode) =>
        string.Equals(currencyCode, "TRY", StringComparison.Ordinal);
}
