/*
 * Decides one inventory lifecycle transition for a single order item against a snapshot the caller
 * supplies, and returns either an accepted result or a non-accepted one with a code. Evaluate runs
 * its gates in a fixed order: null structure, exact version strings, field and hash validation,
 * policy, tenant and authority binding, catalog and reservation binding, replay of a recorded
 * operation, the lifecycle version, then the waste receipt. It then sends the command to one
 * action handler. Each handler builds new component records and per-component delta intents, then
 * finishes in Accept, which raises the version by one and hashes the whole outcome. Every member
 * is static and keeps no state between calls.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Collections.Immutable;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Inventory;

/// <summary>
/// Pure authenticated inventory lifecycle authority. The caller supplies exact signed snapshots; the kernel never performs I/O and never returns partial mutations.
/// </summary>
public static class PosInventoryOrderLifecycleKernelV2
{
    /// <summary>
    /// Evaluate compares this and ContractVersion ordinally against the context, so a caller built
    /// for any other string gets kernel-version-mismatch before any hashing.
    /// </summary>
    public const string EngineVersion = "pos-inventory-order-lifecycle-kernel-v2";
    public const string ContractVersion = "pos-inventory-order-lifecycle-v2";

    /// <summary>
    /// Upper length for strings checked by IsBoundedIdentity, such as branch, node, idempotency key
    /// and snapshot version.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// HasValidCatalog rejects a catalog that lists more selected options than this.
    /// </summary>
    private const int MaximumSelectedOptions = 64;
    /// <summary>
    /// HasValidCatalog rejects a catalog with more components than this, whether or not they track
    /// stock.
    /// </summary>
    private const int MaximumSelectedCatalogComponents = 1024;
    /// <summary>
    /// Upper bound for DesiredOrderItemQuantity and TransitionOrderItemQuantity in
    /// IsCanonicalQuantity, and for a reservation's desired order item quantity.
    /// </summary>
    private const decimal MaximumOrderItemQuantity = 1000m;
    /// <summary>
    /// Bound on every persisted component quantity and on the absolute value of on-hand and
    /// other-reserved availability figures.
    /// </summary>
    private const decimal MaximumBaseQuantity = 999999999.999999m;
    /// <summary>
    /// Multiplying MaximumOrderItemQuantity, 1000, by this factor gives 999999999.999999, the same
    /// value as MaximumBaseQuantity.
    /// </summary>
    private const decimal MaximumBaseQuantityPerOrderUnit = 999999.999999999m;
    /// <summary>
    /// HasValidWasteAuthority compares a waste receipt's Permission ordinally against this exact
    /// string.
    /// </summary>
    private const string WastePermission = "inventory.order-item.cancel-after-prep";

    /// <summary>
    /// Results from the gates that run before the command and pre-state hashes exist carry null
    /// hashes and a null result hash; results from later gates carry both hashes and the current
    /// reservation, so a caller can tell which stage refused the input.
    /// </summary>
    public static PosInventoryOrderLifecycleResultV2 Evaluate(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryOrderLifecycleSnapshotV2 snapshot)
    {
        // Runs before any member access, so a null context, policy, authority, catalog or product,
        // or a default ImmutableArray, returns invalid-kernel-input instead of throwing.
        if (!HasStructuralInput(context, command, snapshot))
        {
            return NonAccepted(
                PosInventoryOrderLifecycleDispositionV2.Rejected,
                null,
                null,
                "invalid-kernel-input",
                "Inventory lifecycle input is incomplete.");
        }

        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal) ||
            !string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return Reject(null, null, "kernel-version-mismatch", "Inventory lifecycle kernel version is not exact.");

        // The validators recompute the authority, catalog, component-key and whole-snapshot
        // hashes, so a snapshot whose fields no longer match its stored hashes fails here with a
        // single generic code.
        if (!HasValidContext(context) || !HasValidCommand(command) || !HasValidSnapshot(snapshot))
            return Reject(null, null, "invalid-lifecycle-snapshot", "Inventory lifecycle command or signed snapshot is invalid.");

        // The command hash covers every field of the command. The pre-state hash covers the full
        // context plus the snapshot hash. Both feed into every later result hash, so the same
        // command on a different state yields a different result hash.
        var commandSha256 = ComputeCommandSha256(command);
        var preStateSha256 = Hash(new
        {
            context,
            accountSnapshotSha256 = snapshot.SnapshotSha256
        });

        // Either module being off blocks all actions, including release and refund, not only new
        // reservations.
        if (!context.Policy.PosModuleEnabled || !context.Policy.StockModuleEnabled)
            return Reject(commandSha256, preStateSha256, "stock-module-disabled", "The signed business policy disables inventory lifecycle writes.");

        // The catalog and the authority must both name the context's business and branch.
        // HasExactAuthorityBinding also requires the same user, scope hash, role version and
        // CanOperatePosInventory set to true.
        if (snapshot.Catalog.BusinessId != context.BusinessId ||
            snapshot.Authority.BusinessId != context.BusinessId ||
            !string.Equals(snapshot.Catalog.BranchId, context.BranchId, StringComparison.Ordinal) ||
            !HasExactAuthorityBinding(context, snapshot.Authority))
            return Reject(commandSha256, preStateSha256, "inventory-authority-binding-mismatch", "Inventory authority is not bound to this tenant and branch.");

        // Binds the command's product, variant, option list and expected revision hash to the
        // catalog before any quantity is touched.
        if (!IsCatalogBoundToCommand(command, snapshot.Catalog))
            return Reject(commandSha256, preStateSha256, "catalog-revision-binding-mismatch", "Order item selection is not bound to the signed catalog revision.");

        // A first command for an order item has no reservation, so this check and the next two
        // apply only once one has been persisted.
        if (snapshot.Reservation != null && !HasExactReservationBinding(context, command, snapshot.Reservation))
            return Reject(commandSha256, preStateSha256, "reservation-binding-mismatch", "Reservation belongs to a different tenant, order, or order item.");

        // ReconcileReservation is exempt because it writes the catalog's revision into the new
        // reservation. Every other action requires the persisted reservation to already sit on the
        // catalog's revision.
        if (snapshot.Reservation != null && command.Action != PosInventoryOrderLifecycleActionV2.ReconcileReservation &&
            !string.Equals(snapshot.Reservation.CatalogRevisionSha256, snapshot.Catalog.CatalogRevisionSha256, StringComparison.Ordinal))
            return Reject(commandSha256, preStateSha256, "reservation-catalog-revision-mismatch", "The inventory transition is not bound to the order item's persisted catalog revision.", snapshot.Reservation.LifecycleVersion, snapshot.Reservation);

        // This check has no exemption for reconcile: the recipe ingredient keys must match even
        // when the reservation moves to a new catalog revision.
        if (snapshot.Reservation is not null && !HasExactRecipeComponentRevisionBinding(snapshot.Reservation, snapshot.Catalog))
            return Reject(commandSha256, preStateSha256, "recipe-revision-snapshot-mismatch", "The order item's persisted recipe component revision changed.", snapshot.Reservation.LifecycleVersion, snapshot.Reservation);

        // Replay runs before the lifecycle version check. A retried operation whose reservation
        // has since advanced still returns its recorded outcome instead of a stale-version
        // rejection.
        if (snapshot.ExistingOperation is not null)
            return ReplayExistingOperation(context, command, snapshot, commandSha256, preStateSha256);

        // A missing reservation counts as version 0, so the first accepted command must expect 0
        // and produces version 1. The next command must then expect 1.
        var previousLifecycleVersion = snapshot.Reservation?.LifecycleVersion ?? 0L;
        if (command.ExpectedOrderItemLifecycleVersion != previousLifecycleVersion)
            return Reject(
                commandSha256,
                preStateSha256,
                "stale-order-item-lifecycle-version",
                "Order item inventory lifecycle version is stale.",
                previousLifecycleVersion,
                snapshot.Reservation);

        // A waste command must carry a receipt that equals the snapshot's verified receipt and is
        // bound to this user, order item, operation and time.
        if (command.Action == PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste &&
            !HasExactWasteAuthorityBinding(context, command, snapshot.VerifiedWasteAuthority))
            return Reject(
                commandSha256,
                preStateSha256,
                "authorized-waste-receipt-required",
                "Post-preparation cancellation requires an exact actor authority receipt.",
                previousLifecycleVersion,
                snapshot.Reservation);

        // HasValidCommand has already checked that the transition quantity and the waste receipt
        // fit each action, so each handler starts from a well-formed command.
        return command.Action switch
        {
            PosInventoryOrderLifecycleActionV2.ReconcileReservation =>
                ReconcileReservation(context, command, snapshot, commandSha256, preStateSha256),
            PosInventoryOrderLifecycleActionV2.Consume =>
                ConsumeReservation(context, command, snapshot, commandSha256, preStateSha256),
            PosInventoryOrderLifecycleActionV2.Release =>
                ReleaseReservation(context, command, snapshot, commandSha256, preStateSha256),
            PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste =>
                RecordAuthorizedWaste(context, command, snapshot, commandSha256, preStateSha256),
            PosInventoryOrderLifecycleActionV2.RestoreRefunded =>
                RestoreRefunded(context, command, snapshot, commandSha256, preStateSha256),
            _ => Reject(commandSha256, preStateSha256, "unsupported-inventory-lifecycle-action", "Inventory lifecycle action is unsupported.", previousLifecycleVersion, snapshot.Reservation)
        };
    }

    /// <summary>
    /// Recomputes each component's desired base quantity from the catalog for the command's new
    /// item quantity. It works over the union of persisted keys and current stock-tracked keys:
    /// keys found only in the reservation fall to zero and release their reserve, and keys found
    /// only in the catalog start from zero quantities.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 ReconcileReservation(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryOrderLifecycleSnapshotV2 snapshot,
        string commandSha256,
        string preStateSha256)
    {
        // With no reservation the previous map is empty, so every current component begins from
        // EmptyComponent.
        var previous = snapshot.Reservation?.Components
            .ToDictionary(value => value.ComponentKeySha256, StringComparer.Ordinal)
            ?? new Dictionary<string, PosInventoryReservationComponentSnapshotV2>(StringComparer.Ordinal);
        // Components with stock tracking disabled never take part in reservations, so they are
        // filtered out before keys are merged.
        var current = snapshot.Catalog.Components
            .Where(value => value.StockTrackingEnabled)
            .ToDictionary(value => value.ComponentKeySha256, StringComparer.Ordinal);
        // The union is ordered ordinally so components and intents are built in a deterministic
        // order, and the same inputs give the same result hash.
        var keys = previous.Keys.Concat(current.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToImmutableArray();
        var components = ImmutableArray<PosInventoryReservationComponentSnapshotV2>.Empty;
        var intents = ImmutableArray<PosInventoryReservationComponentDeltaIntentV2>.Empty;

        foreach (var key in keys)
        {
            previous.TryGetValue(key, out var before);
            current.TryGetValue(key, out var currentComponent);
            // Each key came from one of the two maps, so when there is no persisted component the
            // catalog component exists and provides the zeroed starting record.
            var before_ = before ?? EmptyComponent(currentComponent!);
            // Example: a factor of 0.25 base units per order unit with a desired quantity of 3
            // gives a desired base quantity of 0.75. A key no longer in the catalog gets 0.
            var desired = currentComponent is null
                ? 0m
                : CanonicalMultiply(currentComponent.BaseQuantityPerOrderUnit, command.DesiredOrderItemQuantity);
            // Committed is consumed minus wasted, the part already prepared and still counted
            // against this line.
            var committed = before_.ConsumedBaseQuantity - before_.WasteBaseQuantity;
            // Reconcile cannot shrink a component below what has been prepared. Removing prepared
            // stock must go through RecordAuthorizedWaste instead.
            if (desired < committed)
                return Reject(
                    commandSha256,
                    preStateSha256,
                    "prepared-component-waste-required",
                    "A prepared component cannot be removed without authorized waste.",
                    command.ExpectedOrderItemLifecycleVersion,
                    snapshot.Reservation);

            // Example: previous desired 0.5, reserved 0.25, consumed 0.25. A new desired of 0.75
            // gives a reserved target of 0.5 and a delta of +0.25.
            var reservedTarget = desired - committed;
            var delta = reservedTarget - before_.ReservedBaseQuantity;
            // Only growth is blocked: a sold-out component or selection, or a component that has
            // left the catalog, may still shrink or stay the same.
            if (delta > 0m && (currentComponent is null || currentComponent.IsExplicitlySoldOut ||
                               HasExplicitSoldOutSelection(snapshot.Catalog)))
                return Reject(commandSha256, preStateSha256, "explicit-sold-out", "An explicitly sold-out selection cannot reserve new quantity.", command.ExpectedOrderItemLifecycleVersion, snapshot.Reservation);
            // As with sold-out, an inactive product, variant, option or recipe blocks only new
            // reserve; reductions still pass.
            if (delta > 0m && HasInactiveSelection(snapshot.Catalog))
                return Reject(commandSha256, preStateSha256, "inactive-catalog-selection", "An inactive catalog selection cannot reserve new quantity.", command.ExpectedOrderItemLifecycleVersion, snapshot.Reservation);

            // Only shrinkage adds to the released total; growth leaves ReleasedBaseQuantity as it
            // was.
            var releasedDelta = Math.Max(0m, -delta);
            // Consumed, waste and the revision fields come from the persisted record. The
            // component key hashes the factor and revision fields, so when both records exist they
            // hold the same values.
            var after = before_ with
            {
                DesiredBaseQuantity = desired,
                ReservedBaseQuantity = reservedTarget,
                ReleasedBaseQuantity = before_.ReleasedBaseQuantity + releasedDelta
            };
            components = components.Add(after);
            // Reconcile moves no physical stock, so the on-hand delta takes its default of zero.
            intents = AddDeltaIntentIfChanged(intents, context, command, before_, after);
        }

        // Unlike the other actions, the result takes the catalog's revision and the command's
        // desired quantity, which moves the reservation onto the new revision.
        return Accept(context, command, snapshot, commandSha256, preStateSha256, snapshot.Catalog.CatalogRevisionSha256, command.DesiredOrderItemQuantity, components, intents);
    }

    /// <summary>
    /// Brings every persisted component to fully consumed by moving its remaining reserve into
    /// consumed and recording an equal drop in on-hand stock.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 ConsumeReservation(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryOrderLifecycleSnapshotV2 snapshot,
        string commandSha256,
        string preStateSha256)
    {
        var reservation = snapshot.Reservation;
        // Lets the first preparation of an item whose catalog lists no components at all, tracked
        // or not, be accepted without a reservation, as long as it covers the whole quantity. The
        // result holds no components and no intents.
        if (reservation is null && command.ExpectedOrderItemLifecycleVersion == 0L && snapshot.Catalog.Components.IsEmpty &&
            command.TransitionOrderItemQuantity == command.DesiredOrderItemQuantity)
            return Accept(context, command, snapshot, commandSha256, preStateSha256, snapshot.Catalog.CatalogRevisionSha256,
                command.DesiredOrderItemQuantity, ImmutableArray<PosInventoryReservationComponentSnapshotV2>.Empty,
                ImmutableArray<PosInventoryReservationComponentDeltaIntentV2>.Empty);
        // Consume does not change the item quantity, so the command's desired quantity must equal
        // the reservation's.
        var validationError = ValidateExistingReservationAction(command, reservation, requireReducedDesiredQuantity: false);
        if (validationError is not null)
            return Reject(commandSha256, preStateSha256, validationError.Value.Code, validationError.Value.Message, command.ExpectedOrderItemLifecycleVersion, reservation);

        var components = ImmutableArray<PosInventoryReservationComponentSnapshotV2>.Empty;
        var intents = ImmutableArray<PosInventoryReservationComponentDeltaIntentV2>.Empty;
        foreach (var component in reservation!.Components)
        {
            // Example: desired 0.75, consumed 0.25, waste 0 gives a consume amount of 0.5. A
            // validated component keeps desired equal to reserved plus committed, so this equals
            // its reserve.
            var desired = component.DesiredBaseQuantity;
            var committed = component.ConsumedBaseQuantity - component.WasteBaseQuantity;
            var consume = Math.Max(0m, desired - committed);
            // Guards the subtraction below so that a reserved quantity never goes negative.
            if (consume > component.ReservedBaseQuantity)
                return Reject(commandSha256, preStateSha256, "consume-exceeds-reserved-quantity", "Preparation cannot consume more than the reserved component quantity.", reservation.LifecycleVersion, reservation);

            var after = component with
            {
                ReservedBaseQuantity = component.ReservedBaseQuantity - consume,
                ConsumedBaseQuantity = component.ConsumedBaseQuantity + consume
            };
            components = components.Add(after);
            // The negative on-hand delta records stock leaving the shelf at preparation; later
            // waste does not move on-hand again.
            intents = AddDeltaIntentIfChanged(intents, context, command, component, after, -consume);
        }

        // The revision and item quantity stay as persisted. TransitionOrderItemQuantity takes part
        // only in the validation above.
        return Accept(context, command, snapshot, commandSha256, preStateSha256, reservation.CatalogRevisionSha256, reservation.DesiredOrderItemQuantity, components, intents);
    }

    /// <summary>
    /// Cancels TransitionOrderItemQuantity order units before preparation by returning their base
    /// quantity from reserve to released, and lowers desired by the same amount.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 ReleaseReservation(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryOrderLifecycleSnapshotV2 snapshot,
        string commandSha256,
        string preStateSha256)
    {
        var reservation = snapshot.Reservation;
        // Requires the command's desired quantity to equal the reservation's quantity minus the
        // transition quantity.
        var validationError = ValidateExistingReservationAction(command, reservation, requireReducedDesiredQuantity: true);
        if (validationError is not null)
            return Reject(commandSha256, preStateSha256, validationError.Value.Code, validationError.Value.Message, command.ExpectedOrderItemLifecycleVersion, reservation);

        var components = ImmutableArray<PosInventoryReservationComponentSnapshotV2>.Empty;
        var intents = ImmutableArray<PosInventoryReservationComponentDeltaIntentV2>.Empty;
        foreach (var component in reservation!.Components)
        {
            // Components already at zero desired, such as keys dropped by reconcile, release
            // nothing. Example: a factor of 0.25 and a transition of 2 release 0.5.
            var releaseQuantity = component.DesiredBaseQuantity == 0m
                ? 0m : CanonicalMultiply(component.BaseQuantityPerOrderUnit, command.TransitionOrderItemQuantity);
            // A prepared portion is not in reserve, so cancelling it fails here and needs the
            // waste action instead.
            if (releaseQuantity > component.ReservedBaseQuantity ||
                releaseQuantity > component.DesiredBaseQuantity)
                return Reject(commandSha256, preStateSha256, "release-exceeds-reserved-quantity", "Cancellation cannot release more than the reserved component quantity.", reservation.LifecycleVersion, reservation);

            var after = component with
            {
                DesiredBaseQuantity = component.DesiredBaseQuantity - releaseQuantity,
                ReservedBaseQuantity = component.ReservedBaseQuantity - releaseQuantity,
                ReleasedBaseQuantity = component.ReleasedBaseQuantity + releaseQuantity
            };
            components = components.Add(after);
            intents = AddDeltaIntentIfChanged(intents, context, command, component, after);
        }

        // Release moves no physical stock, so its intents carry a zero on-hand delta.
        return Accept(context, command, snapshot, commandSha256, preStateSha256, reservation.CatalogRevisionSha256, command.DesiredOrderItemQuantity, components, intents);
    }

    /// <summary>
    /// Cancels units after preparation: the prepared share of the cancelled quantity is recorded as
    /// waste, and any unprepared share is released from reserve.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 RecordAuthorizedWaste(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryOrderLifecycleSnapshotV2 snapshot,
        string commandSha256,
        string preStateSha256)
    {
        var reservation = snapshot.Reservation;
        // Uses the same reduced-quantity rule as release. The waste receipt has already been
        // checked in Evaluate.
        var validationError = ValidateExistingReservationAction(command, reservation, requireReducedDesiredQuantity: true);
        if (validationError is not null)
            return Reject(commandSha256, preStateSha256, validationError.Value.Code, validationError.Value.Message, command.ExpectedOrderItemLifecycleVersion, reservation);

        var components = ImmutableArray<PosInventoryReservationComponentSnapshotV2>.Empty;
        var intents = ImmutableArray<PosInventoryReservationComponentDeltaIntentV2>.Empty;
        foreach (var component in reservation!.Components)
        {
            var quantity = component.DesiredBaseQuantity == 0m
                ? 0m : CanonicalMultiply(component.BaseQuantityPerOrderUnit, command.TransitionOrderItemQuantity);
            // Waste takes the committed share first. Example: quantity 0.5, consumed 0.25, waste
            // 0, reserved 0.5 gives 0.25 of waste and 0.25 released from reserve.
            var committedWaste = Math.Min(
                component.ConsumedBaseQuantity - component.WasteBaseQuantity,
                quantity);
            var reservedRelease = quantity - committedWaste;
            // Fails when the cancelled base quantity exceeds the line's desired quantity or when
            // the unprepared remainder exceeds the reserve.
            if (quantity > component.DesiredBaseQuantity ||
                reservedRelease > component.ReservedBaseQuantity)
                return Reject(commandSha256, preStateSha256, "waste-cancel-exceeds-active-quantity", "Post-preparation cancellation exceeds active inventory quantity.", reservation.LifecycleVersion, reservation);

            // Consumed stays the same while waste grows, so committed drops by the wasted amount
            // and desired stays equal to reserved plus committed.
            var after = component with
            {
                DesiredBaseQuantity = component.DesiredBaseQuantity - quantity,
                ReservedBaseQuantity = component.ReservedBaseQuantity - reservedRelease,
                ReleasedBaseQuantity = component.ReleasedBaseQuantity + reservedRelease,
                WasteBaseQuantity = component.WasteBaseQuantity + committedWaste
            };
            components = components.Add(after);
            // No on-hand delta is passed: wasted stock already left on-hand when it was consumed.
            intents = AddDeltaIntentIfChanged(intents, context, command, component, after);
        }

        return Accept(context, command, snapshot, commandSha256, preStateSha256, reservation.CatalogRevisionSha256, command.DesiredOrderItemQuantity, components, intents);
    }

    /// <summary>
    /// Reverses the refunded units: the prepared share is taken out of consumed and put back
    /// on-hand, and the unprepared share is released from reserve.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 RestoreRefunded(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryOrderLifecycleSnapshotV2 snapshot,
        string commandSha256,
        string preStateSha256)
    {
        var reservation = snapshot.Reservation;
        var validationError = ValidateExistingReservationAction(command, reservation, requireReducedDesiredQuantity: true);
        if (validationError is not null)
            return Reject(commandSha256, preStateSha256, validationError.Value.Code, validationError.Value.Message, command.ExpectedOrderItemLifecycleVersion, reservation);

        var components = ImmutableArray<PosInventoryReservationComponentSnapshotV2>.Empty;
        var intents = ImmutableArray<PosInventoryReservationComponentDeltaIntentV2>.Empty;
        foreach (var component in reservation!.Components)
        {
            var quantity = component.DesiredBaseQuantity == 0m
                ? 0m : CanonicalMultiply(component.BaseQuantityPerOrderUnit, command.TransitionOrderItemQuantity);
            // Example: quantity 0.5, consumed 0.25, waste 0, reserved 0.5 gives committed 0.25 and
            // reserved 0.25. Consumed drops to 0, reserved to 0.25 and desired to 0.25.
            var committed = Math.Min(component.ConsumedBaseQuantity - component.WasteBaseQuantity, quantity);
            var reserved = quantity - committed;
            if (quantity > component.DesiredBaseQuantity || reserved > component.ReservedBaseQuantity)
                return Reject(commandSha256, preStateSha256, "refund-restock-exceeds-active-quantity", "The refunded quantity exceeds the line's active inventory quantity.", reservation.LifecycleVersion, reservation);

            var after = component with
            {
                DesiredBaseQuantity = component.DesiredBaseQuantity - quantity,
                ReservedBaseQuantity = component.ReservedBaseQuantity - reserved,
                ConsumedBaseQuantity = component.ConsumedBaseQuantity - committed,
                ReleasedBaseQuantity = component.ReleasedBaseQuantity + reserved
            };
            components = components.Add(after);
            // The positive on-hand delta equal to the restored committed amount returns that stock
            // to the shelf.
            intents = AddDeltaIntentIfChanged(intents, context, command, component, after, committed);
        }

        return Accept(context, command, snapshot, commandSha256, preStateSha256, reservation.CatalogRevisionSha256, command.DesiredOrderItemQuantity, components, intents);
    }

    /// <summary>
    /// Shared precondition for the actions that need a reservation. It returns null when the
    /// command passes, or the first failing code and message.
    /// </summary>
    private static (string Code, string Message)? ValidateExistingReservationAction(
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryReservationSnapshotV2? reservation,
        bool requireReducedDesiredQuantity)
    {
        if (reservation is null)
            return ("reservation-required", "Inventory lifecycle transition requires an existing reservation.");
        // Together with the catalog binding in Evaluate, this keeps the command, the catalog and
        // the reservation on one revision. A changed catalog needs ReconcileReservation first.
        if (!string.Equals(command.ExpectedCatalogRevisionSha256, reservation.CatalogRevisionSha256, StringComparison.Ordinal))
            return ("reservation-catalog-reconcile-required", "Reservation must reconcile to the selected catalog revision first.");
        // The transition may cover at most the item's remaining active quantity.
        if (command.TransitionOrderItemQuantity > reservation.DesiredOrderItemQuantity)
            return ("transition-exceeds-order-item-quantity", "Transition quantity exceeds the active order item quantity.");
        // Example: a reservation at 5 units with a transition of 2 needs a desired quantity of 3
        // when reduction is required, and 5 for consume.
        var expectedDesired = requireReducedDesiredQuantity
            ? reservation.DesiredOrderItemQuantity - command.TransitionOrderItemQuantity
            : reservation.DesiredOrderItemQuantity;
        return command.DesiredOrderItemQuantity == expectedDesired
            ? null
            : ("desired-order-item-quantity-mismatch", "Desired order item quantity is not the exact lifecycle result.");
    }

    /// <summary>
    /// Appends one intent per component that changed, holding the signed change in each of the five
    /// quantities plus the on-hand delta. A component with no change at all adds nothing.
    /// </summary>
    private static ImmutableArray<PosInventoryReservationComponentDeltaIntentV2> AddDeltaIntentIfChanged(
        ImmutableArray<PosInventoryReservationComponentDeltaIntentV2> intents,
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryReservationComponentSnapshotV2 before,
        PosInventoryReservationComponentSnapshotV2 after,
        decimal onHandDelta = 0m)
    {
        var desiredDelta = after.DesiredBaseQuantity - before.DesiredBaseQuantity;
        var reservedDelta = after.ReservedBaseQuantity - before.ReservedBaseQuantity;
        var consumedDelta = after.ConsumedBaseQuantity - before.ConsumedBaseQuantity;
        var releasedDelta = after.ReleasedBaseQuantity - before.ReleasedBaseQuantity;
        var wasteDelta = after.WasteBaseQuantity - before.WasteBaseQuantity;
        if (desiredDelta == 0m && reservedDelta == 0m && consumedDelta == 0m && releasedDelta == 0m && wasteDelta == 0m && onHandDelta == 0m)
            return intents;
        // The intent id joins the operation id with the component key prefix, and the target
        // version is the expected version plus one, the same version Accept assigns.
        return intents.Add(new PosInventoryReservationComponentDeltaIntentV2(
            ComponentOperationId(context.OperationId, before.ComponentKeySha256),
            command.OrderStableSyncId, command.OrderItemStableSyncId, before.ComponentKeySha256, before.InventoryItemKind,
            before.InventoryItemStableSyncId, before.BaseUnitStableSyncId,
            desiredDelta, reservedDelta, consumedDelta, releasedDelta, wasteDelta, onHandDelta,
            command.ExpectedOrderItemLifecycleVersion + 1L));
    }

    /// <summary>
    /// Builds the accepted reservation at the next lifecycle version, derives its state, adds
    /// warnings and a single event, and hashes everything into the result hash with the replay flag
    /// set to false.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 Accept(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryOrderLifecycleSnapshotV2 snapshot,
        string commandSha256,
        string preStateSha256,
        string catalogRevisionSha256,
        decimal desiredOrderItemQuantity,
        ImmutableArray<PosInventoryReservationComponentSnapshotV2> components,
        ImmutableArray<PosInventoryReservationComponentDeltaIntentV2> intents)
    {
        var resultingVersion = command.ExpectedOrderItemLifecycleVersion + 1L;
        // Sorting by key matters: HasValidReservation requires sorted unique keys, so a stored
        // result must stay valid input for the next call.
        var sortedComponents = components.OrderBy(value => value.ComponentKeySha256, StringComparer.Ordinal).ToImmutableArray();
        var reservation = new PosInventoryReservationSnapshotV2(
            context.BusinessId, context.BranchId, command.OrderStableSyncId, command.OrderItemStableSyncId, resultingVersion,
            catalogRevisionSha256, desiredOrderItemQuantity, DeriveState(sortedComponents), sortedComponents);
        var warnings = BuildWarnings(snapshot, reservation, intents);
        // The event carries the waste receipt hash only when the command holds a receipt;
        // otherwise that field is null.
        var events = ImmutableArray.Create(new PosInventoryLifecycleEventIntentV2(
            context.OperationId, context.BusinessId, context.BranchId, command.OrderStableSyncId, command.OrderItemStableSyncId,
            command.Action, command.ExpectedOrderItemLifecycleVersion, resultingVersion, commandSha256,
            command.AuthorizedWaste?.AuthorityReceiptSha256, context.UserId, context.CreatedAtUtc));
        // The hash covers the reservation, intents, events and warnings, so a replayed operation
        // can be matched against this value later.
        var resultSha256 = Hash(new
        {
            commandSha256, preStateSha256,
            previousLifecycleVersion = command.ExpectedOrderItemLifecycleVersion,
            resultingLifecycleVersion = resultingVersion,
            reservation, intents, events, warnings
        });
        return new PosInventoryOrderLifecycleResultV2(
            PosInventoryOrderLifecycleDispositionV2.Accepted, null, null, commandSha256, preStateSha256, resultSha256, false,
            command.ExpectedOrderItemLifecycleVersion, resultingVersion, reservation, intents, events, warnings);
    }

    /// <summary>
    /// Warnings never block acceptance. For each inventory item and unit still desired by this
    /// line, it projects availability after this result: on-hand plus the on-hand deltas, minus
    /// other reservations, minus this line's reserve.
    /// </summary>
    private static ImmutableArray<PosInventoryAvailabilityWarningV2> BuildWarnings(
        PosInventoryOrderLifecycleSnapshotV2 snapshot,
        PosInventoryReservationSnapshotV2 reservation,
        ImmutableArray<PosInventoryReservationComponentDeltaIntentV2> intents)
    {
        // HasValidAvailability guarantees unique keys, so building the dictionary cannot fail on a
        // duplicate.
        var availability = snapshot.Availability.ToDictionary(value => value.ComponentKeySha256, StringComparer.Ordinal);
        // On-hand deltas are summed over all intents that touch the same item kind, item and base
        // unit.
        var deltas = intents
            .GroupBy(value => new { value.InventoryItemKind, value.InventoryItemStableSyncId, value.BaseUnitStableSyncId })
            .ToDictionary(group => group.Key, group => group.Sum(value => value.OnHandDelta));
        var warnings = ImmutableArray<PosInventoryAvailabilityWarningV2>.Empty;
        // Components with zero desired quantity are left out, so fully cancelled or refunded lines
        // produce no warning.
        foreach (var group in reservation.Components.Where(component => component.DesiredBaseQuantity > 0m).GroupBy(component => new
                 { component.InventoryItemKind, component.InventoryItemStableSyncId, component.BaseUnitStableSyncId }))
        {
            // Only the availability row of the group's lowest-keyed component is read, and a group
            // without that row is skipped.
            var sample = group.OrderBy(value => value.ComponentKeySha256, StringComparer.Ordinal).First();
            if (!availability.TryGetValue(sample.ComponentKeySha256, out var availabilityValue))
                continue;
            deltas.TryGetValue(group.Key, out var onHandDelta);
            var physicalAfter = availabilityValue.OnHandBaseQuantity + onHandDelta;
            // Example: on-hand 1.0, delta 0, other reserved 0.6, this line reserved 0.4 gives 0
            // and the zero warning. With 0.5 reserved it gives -0.1 and the negative warning.
            var available = physicalAfter - availabilityValue.OtherReservedBaseQuantity - group.Sum(value => value.ReservedBaseQuantity);
            if (available <= 0m)
                warnings = warnings.Add(new PosInventoryAvailabilityWarningV2(
                    available == 0m ? "inventory-available-zero" : "inventory-available-negative",
                    sample.ComponentKeySha256, sample.InventoryItemStableSyncId, available));
        }
        return warnings;
    }

    /// <summary>
    /// Handles a snapshot that already holds a recorded operation. A matching operation returns its
    /// recorded result hash and versions with the replay flag set and no intents, events or
    /// warnings, so the caller applies nothing twice.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 ReplayExistingOperation(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryOrderLifecycleSnapshotV2 snapshot,
        string commandSha256,
        string preStateSha256)
    {
        var existing = snapshot.ExistingOperation!;
        // A receipt for a different operation id yields RequiresOnline rather than Rejected, and
        // the result carries the current reservation version.
        if (!string.Equals(existing.OperationStableSyncId, context.OperationId, StringComparison.Ordinal))
            return RequiresOnline(commandSha256, preStateSha256, "foreign-operation-receipt", "Existing inventory receipt belongs to another operation.", snapshot.Reservation?.LifecycleVersion ?? 0L, snapshot.Reservation);
        // The same operation id with a different command hash or action counts as a reuse of the
        // id and is rejected.
        if (!string.Equals(existing.CommandSha256, commandSha256, StringComparison.Ordinal) ||
            existing.Action != command.Action)
            return Reject(commandSha256, preStateSha256, "operation-id-collision", "Operation id was already used with a different inventory payload.", snapshot.Reservation?.LifecycleVersion ?? 0L, snapshot.Reservation);

        return new PosInventoryOrderLifecycleResultV2(
            PosInventoryOrderLifecycleDispositionV2.Accepted, null, null, commandSha256, preStateSha256,
            existing.ResultSha256, true, existing.PreviousLifecycleVersion,
            existing.ResultingLifecycleVersion, snapshot.Reservation,
            ImmutableArray<PosInventoryReservationComponentDeltaIntentV2>.Empty,
            ImmutableArray<PosInventoryLifecycleEventIntentV2>.Empty,
            ImmutableArray<PosInventoryAvailabilityWarningV2>.Empty);
    }

    /// <summary>
    /// All four identifiers must match exactly: business, branch, order and order item.
    /// </summary>
    private static bool HasExactReservationBinding(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryReservationSnapshotV2 reservation) =>
        reservation.BusinessId == context.BusinessId &&
        string.Equals(reservation.BranchId, context.BranchId, StringComparison.Ordinal) &&
        string.Equals(reservation.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal) &&
        string.Equals(reservation.OrderItemStableSyncId, command.OrderItemStableSyncId, StringComparison.Ordinal);

    /// <summary>
    /// Both sequences come from lists validated as sorted by key, so SequenceEqual over the
    /// filtered recipe keys compares them as sets. If both have no recipe ingredients, the result
    /// is true.
    /// </summary>
    private static bool HasExactRecipeComponentRevisionBinding(
        PosInventoryReservationSnapshotV2 reservation,
        PosInventoryCatalogRevisionSnapshotV2 catalog)
    {
        // Recipe ingredient quantity/unit/inventory item fields are part of
        // ComponentKeySha256, so exact key parity proves digest and revision parity.
        var persistedRecipeKeys = reservation.Components
            .Where(component => component.Source == PosInventoryCatalogComponentSourceV2.RecipeIngredient)
            .Select(component => component.ComponentKeySha256);
        var activeRecipeKeys = catalog.Components
            .Where(component => component.StockTrackingEnabled &&
                component.Source == PosInventoryCatalogComponentSourceV2.RecipeIngredient)
            .Select(component => component.ComponentKeySha256);
        return persistedRecipeKeys.SequenceEqual(activeRecipeKeys, StringComparer.Ordinal);
    }

    /// <summary>
    /// Rejected result that keeps the caller's version and reservation, with no intents or events.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 Reject(
        string? commandSha256, string? preStateSha256, string code, string message, long previousLifecycleVersion = 0L,
        PosInventoryReservationSnapshotV2? reservation = null) =>
        NonAccepted(PosInventoryOrderLifecycleDispositionV2.Rejected, commandSha256, preStateSha256, code, message,
            previousLifecycleVersion, reservation);

    /// <summary>
    /// Same shape as Reject but with the RequiresOnline disposition. Replay uses it for a receipt
    /// that belongs to another operation.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 RequiresOnline(
        string? commandSha256, string? preStateSha256, string code, string message, long previousLifecycleVersion = 0L,
        PosInventoryReservationSnapshotV2? reservation = null) =>
        NonAccepted(PosInventoryOrderLifecycleDispositionV2.RequiresOnline, commandSha256, preStateSha256, code, message,
            previousLifecycleVersion, reservation);

    /// <summary>
    /// The result hash exists only once both input hashes do, so early gate failures have a null
    /// result hash. The previous and resulting versions are equal because nothing advances.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 NonAccepted(
        PosInventoryOrderLifecycleDispositionV2 disposition,
        string? commandSha256,
        string? preStateSha256,
        string code,
        string message,
        long previousLifecycleVersion = 0L,
        PosInventoryReservationSnapshotV2? reservation = null)
    {
        var resultSha256 = commandSha256 is not null && preStateSha256 is not null
            ? Hash(new { commandSha256, preStateSha256, disposition, code, previousLifecycleVersion })
            : null;
        return new PosInventoryOrderLifecycleResultV2(
            disposition, code, message, commandSha256, preStateSha256, resultSha256, false,
            previousLifecycleVersion, previousLifecycleVersion, reservation,
            ImmutableArray<PosInventoryReservationComponentDeltaIntentV2>.Empty,
            ImmutableArray<PosInventoryLifecycleEventIntentV2>.Empty,
            ImmutableArray<PosInventoryAvailabilityWarningV2>.Empty);
    }

    /// <summary>
    /// Covers every catalog field except the stored revision hash itself. HasValidCatalog compares
    /// the stored value against this.
    /// </summary>
    public static string ComputeCatalogRevisionSha256(PosInventoryCatalogRevisionSnapshotV2 catalog) =>
        Hash(new
        {
            catalog.BusinessId,
            catalog.BranchId,
            catalog.Product,
            catalog.Variant,
            catalog.SelectedOptions,
            catalog.Recipe,
            catalog.Components
        });

    /// <summary>
    /// The key covers the source, selectors, revisions, digests, inventory item, unit and per-unit
    /// factor. Changing any of them produces a different key, which reconcile then treats as a
    /// separate component.
    /// </summary>
    public static string ComputeComponentKeySha256(PosInventoryCatalogComponentRevisionV2 component) =>
        Hash(new
        {
            component.ComponentStableSyncId,
            component.Source,
            component.SourceStableSyncId,
            component.ApplicableProductStableSyncId,
            component.VariantStableSyncId,
            component.OptionStableSyncId,
            component.RecipeStableSyncId,
            component.SourceRevision,
            component.SourceCanonicalDigestSha256,
            component.InventoryItemKind,
            component.InventoryItemStableSyncId,
            component.BaseUnitStableSyncId,
            component.BaseQuantityPerOrderUnit,
            component.UnitConversionRevision,
            component.UnitConversionCanonicalDigestSha256
        });

    /// <summary>
    /// Hashes the whole command record, including the waste receipt when present. Replay compares
    /// this value against the recorded one.
    /// </summary>
    public static string ComputeCommandSha256(PosInventoryOrderLifecycleCommandV2 command) => Hash(command);

    /// <summary>
    /// Builds an authority snapshot whose stored hash is computed from its own fields, so
    /// HasValidAuthority accepts it as long as the other field rules hold.
    /// </summary>
    public static PosInventoryOperationalAuthoritySnapshotV2 CreateOperationalAuthoritySnapshot(
        int businessId,
        string branchId,
        string userStableSyncId,
        string userScopeSha256,
        long roleVersion,
        bool canOperatePosInventory)
    {
        var sha256 = ComputeOperationalAuthoritySha256(
            businessId, branchId, userStableSyncId, userScopeSha256, roleVersion, canOperatePosInventory);
        return new PosInventoryOperationalAuthoritySnapshotV2(
            sha256, businessId, branchId, userStableSyncId, userScopeSha256, roleVersion, canOperatePosInventory);
    }

    /// <summary>
    /// The same field set and order that HasValidAuthority recomputes.
    /// </summary>
    public static string ComputeOperationalAuthoritySha256(
        int businessId,
        string branchId,
        string userStableSyncId,
        string userScopeSha256,
        long roleVersion,
        bool canOperatePosInventory) => Hash(new
        {
            businessId,
            branchId,
            userStableSyncId,
            userScopeSha256,
            roleVersion,
            canOperatePosInventory
        });

    /// <summary>
    /// Only five availability fields take part in the snapshot hash. The reservation, existing
    /// operation and waste reference are hashed whole, null values included.
    /// </summary>
    public static string ComputeSnapshotSha256(
        PosInventoryOperationalAuthoritySnapshotV2 authority,
        PosInventoryCatalogRevisionSnapshotV2 catalog,
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> availability,
        PosInventoryReservationSnapshotV2? reservation,
        PosInventoryExistingLifecycleOperationSnapshotV2? existingOperation,
        PosInventoryAuthorizedWasteReferenceV2? verifiedWasteAuthority) => Hash(new
        {
            authority,
            catalog,
            availability = availability.Select(value => new
            {
                value.ComponentKeySha256,
                value.OnHandBaseQuantity,
                value.OtherReservedBaseQuantity,
                value.LedgerRevision,
                value.LedgerDigestSha256
            }),
            reservation,
            existingOperation,
            verifiedWasteAuthority
        });

    /// <summary>
    /// Null-conditional access lets a null context, snapshot or catalog fail cleanly. The IsDefault
    /// checks matter because enumerating a default ImmutableArray throws.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryOrderLifecycleSnapshotV2 snapshot) =>
        context?.Policy is not null && command is not null && snapshot?.Authority is not null &&
        snapshot.Catalog?.Product is not null && !snapshot.Availability.IsDefault &&
        !snapshot.Catalog.SelectedOptions.IsDefault && !snapshot.Catalog.Components.IsDefault;

    /// <summary>
    /// The branch may be null. The creation time must be set and carry a zero offset, which the
    /// waste time-window comparison relies on.
    /// </summary>
    private static bool HasValidContext(PosKernelExecutionContext context) =>
        context.BusinessId > 0 && IsBoundedIdentity(context.BranchId, true) && IsBoundedIdentity(context.NodeId) &&
        IsCanonicalGuid(context.DeviceId) && IsCanonicalGuid(context.UserId) && IsCanonicalGuid(context.OperationId) &&
        IsBoundedIdentity(context.IdempotencyKey) && IsBoundedIdentity(context.SnapshotVersion) &&
        context.CreatedAtUtc != default && context.CreatedAtUtc.Offset == TimeSpan.Zero &&
        IsSha(context.UserScopeSha256) && context.RoleVersion > 0L;

    /// <summary>
    /// The version may not be long.MaxValue, so the expected version plus one used by Accept and
    /// the intents cannot overflow.
    /// </summary>
    private static bool HasValidCommand(PosInventoryOrderLifecycleCommandV2 command)
    {
        if (!IsCanonicalGuid(command.OrderStableSyncId) || !IsCanonicalGuid(command.OrderItemStableSyncId) ||
            !IsCanonicalGuid(command.ProductStableSyncId) || !IsOptionalCanonicalGuid(command.VariantStableSyncId) ||
            command.ExpectedOrderItemLifecycleVersion < 0L || command.ExpectedOrderItemLifecycleVersion == long.MaxValue ||
            !IsSha(command.ExpectedCatalogRevisionSha256) || !IsCanonicalQuantity(command.DesiredOrderItemQuantity, true) ||
            !IsCanonicalQuantity(command.TransitionOrderItemQuantity, true) ||
            !IsSortedUniqueStableIds(command.SelectedOptionStableSyncIds))
            return false;

        // Reconcile carries a zero transition quantity. Every other action needs a positive one,
        // and only the waste action may carry a receipt.
        return command.Action switch
        {
            PosInventoryOrderLifecycleActionV2.ReconcileReservation =>
                command.TransitionOrderItemQuantity == 0m && command.AuthorizedWaste is null,
            PosInventoryOrderLifecycleActionV2.Consume =>
                command.TransitionOrderItemQuantity > 0m && command.AuthorizedWaste is null,
            PosInventoryOrderLifecycleActionV2.Release =>
                command.TransitionOrderItemQuantity > 0m && command.AuthorizedWaste is null,
            PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste =>
                command.TransitionOrderItemQuantity > 0m && command.AuthorizedWaste is not null,
            PosInventoryOrderLifecycleActionV2.RestoreRefunded =>
                command.TransitionOrderItemQuantity > 0m && command.AuthorizedWaste is null,
            _ => false
        };
    }

    /// <summary>
    /// After field checks and the recomputed snapshot hash, it requires an availability row for
    /// every current stock-tracked catalog key and every persisted reservation key.
    /// </summary>
    private static bool HasValidSnapshot(PosInventoryOrderLifecycleSnapshotV2 snapshot)
    {
        if (!IsSha(snapshot.SnapshotSha256) || !HasValidAuthority(snapshot.Authority) ||
            !HasValidCatalog(snapshot.Catalog) || !HasValidAvailability(snapshot.Availability) ||
            (snapshot.Reservation is not null && !HasValidReservation(snapshot.Reservation)) ||
            (snapshot.ExistingOperation is not null && !HasValidExistingOperation(snapshot.ExistingOperation)) ||
            (snapshot.VerifiedWasteAuthority is not null && !HasValidWasteAuthority(snapshot.VerifiedWasteAuthority)) ||
            !string.Equals(
                snapshot.SnapshotSha256,
                ComputeSnapshotSha256(
                    snapshot.Authority,
                    snapshot.Catalog,
                    snapshot.Availability,
                    snapshot.Reservation,
                    snapshot.ExistingOperation,
                    snapshot.VerifiedWasteAuthority),
                StringComparison.Ordinal))
            return false;

        var currentComponentKeys = snapshot.Catalog.Components
            .Where(component => component.StockTrackingEnabled)
            .Select(component => component.ComponentKeySha256);
        // With no reservation the persisted keys are an empty collection, so only catalog keys are
        // required.
        var persistedComponentKeys = snapshot.Reservation?.Components
            .Select(component => component.ComponentKeySha256) ?? [];
        var requiredAvailabilityKeys = currentComponentKeys
            .Concat(persistedComponentKeys)
            .Distinct(StringComparer.Ordinal);
        var availabilityKeys = snapshot.Availability
            .Select(value => value.ComponentKeySha256)
            .ToHashSet(StringComparer.Ordinal);
        return requiredAvailabilityKeys.All(availabilityKeys.Contains);
    }

    /// <summary>
    /// Recomputes the authority hash from the fields, so changing any field without re-hashing
    /// fails.
    /// </summary>
    private static bool HasValidAuthority(PosInventoryOperationalAuthoritySnapshotV2 authority) =>
        IsSha(authority.AuthoritySha256) && authority.BusinessId > 0 && IsBoundedIdentity(authority.BranchId, true) &&
        IsCanonicalGuid(authority.UserStableSyncId) && IsSha(authority.UserScopeSha256) && authority.RoleVersion > 0L &&
        string.Equals(authority.AuthoritySha256, ComputeOperationalAuthoritySha256(
            authority.BusinessId, authority.BranchId, authority.UserStableSyncId, authority.UserScopeSha256,
            authority.RoleVersion, authority.CanOperatePosInventory), StringComparison.Ordinal);

    /// <summary>
    /// Variant and recipe are optional; the product is required. Options and components must be
    /// sorted, unique and within their caps before each component is checked.
    /// </summary>
    private static bool HasValidCatalog(PosInventoryCatalogRevisionSnapshotV2 catalog)
    {
        if (catalog.BusinessId <= 0 || !IsBoundedIdentity(catalog.BranchId, true) || !HasValidEntityRevision(catalog.Product) ||
            (catalog.Variant is not null && !HasValidEntityRevision(catalog.Variant)) ||
            (catalog.Recipe is not null && !HasValidEntityRevision(catalog.Recipe)) ||
            catalog.SelectedOptions.Length > MaximumSelectedOptions ||
            catalog.Components.Length > MaximumSelectedCatalogComponents ||
            !IsSortedUniqueEntityRevisions(catalog.SelectedOptions) ||
            !IsSortedUniqueComponents(catalog.Components) ||
            !string.Equals(catalog.CatalogRevisionSha256, ComputeCatalogRevisionSha256(catalog), StringComparison.Ordinal))
            return false;

        return catalog.Components.All(HasValidComponent);
    }

    /// <summary>
    /// Public check that treats null as invalid and otherwise applies the same catalog rules used
    /// inside Evaluate.
    /// </summary>
    public static bool IsValidCatalogSnapshot(PosInventoryCatalogRevisionSnapshotV2? catalog) =>
        catalog is not null && HasValidCatalog(catalog);

    /// <summary>
    /// Public wrapper over the availability rules; a default array fails.
    /// </summary>
    public static bool IsValidAvailabilitySnapshot(
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> values) =>
        HasValidAvailability(values);

    /// <summary>
    /// Entity revisions need a canonical id, a positive revision number and a digest.
    /// </summary>
    private static bool HasValidEntityRevision(PosInventoryCatalogEntityRevisionV2 revision) =>
        IsCanonicalGuid(revision.StableSyncId) && revision.Revision > 0L && IsSha(revision.CanonicalDigestSha256);

    /// <summary>
    /// The per-unit factor must be positive, within its cap and at most six decimal places, and the
    /// stored key must equal the recomputed ComponentKeySha256.
    /// </summary>
    private static bool HasValidComponent(PosInventoryCatalogComponentRevisionV2 component) =>
        IsSha(component.ComponentKeySha256) && IsCanonicalGuid(component.ComponentStableSyncId) &&
        IsCanonicalGuid(component.SourceStableSyncId) && IsCanonicalGuid(component.ApplicableProductStableSyncId) &&
        HasValidComponentSelectorBinding(component) && component.SourceRevision > 0L && IsSha(component.SourceCanonicalDigestSha256) &&
        IsCanonicalGuid(component.InventoryItemStableSyncId) && IsCanonicalGuid(component.BaseUnitStableSyncId) &&
        component.BaseQuantityPerOrderUnit > 0m && component.BaseQuantityPerOrderUnit <= MaximumBaseQuantityPerOrderUnit &&
        HasMaximumScale(component.BaseQuantityPerOrderUnit, 6) && component.UnitConversionRevision > 0L &&
        IsSha(component.UnitConversionCanonicalDigestSha256) &&
        string.Equals(component.ComponentKeySha256, ComputeComponentKeySha256(component), StringComparison.Ordinal);

    /// <summary>
    /// Each source kind allows exactly its own selector. A RecipeIngredient needs a recipe id and
    /// no variant or option, and a plain Product component needs none of the three.
    /// </summary>
    private static bool HasValidComponentSelectorBinding(PosInventoryCatalogComponentRevisionV2 component) =>
        component.Source switch
        {
            PosInventoryCatalogComponentSourceV2.Product =>
                component.VariantStableSyncId is null && component.OptionStableSyncId is null && component.RecipeStableSyncId is null,
            PosInventoryCatalogComponentSourceV2.ProductVariant =>
                IsCanonicalGuid(component.VariantStableSyncId) && component.OptionStableSyncId is null && component.RecipeStableSyncId is null,
            PosInventoryCatalogComponentSourceV2.RecipeIngredient =>
                component.VariantStableSyncId is null && component.OptionStableSyncId is null && IsCanonicalGuid(component.RecipeStableSyncId),
            PosInventoryCatalogComponentSourceV2.ProductOptionIngredient =>
                component.VariantStableSyncId is null && IsCanonicalGuid(component.OptionStableSyncId) && component.RecipeStableSyncId is null,
            _ => false
        };

    /// <summary>
    /// On-hand may be negative within the bound, but other-reserved must be non-negative. Both are
    /// limited to six decimal places.
    /// </summary>
    private static bool HasValidAvailability(
        ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> values)
    {
        if (values.IsDefault || !IsSortedUnique(values, value => value.ComponentKeySha256))
            return false;
        return values.All(value =>
            IsSha(value.ComponentKeySha256) &&
            Math.Abs(value.OnHandBaseQuantity) <= MaximumBaseQuantity &&
            value.OtherReservedBaseQuantity >= 0m && value.OtherReservedBaseQuantity <= MaximumBaseQuantity &&
            HasMaximumScale(value.OnHandBaseQuantity, 6) && HasMaximumScale(value.OtherReservedBaseQuantity, 6) &&
            value.LedgerRevision >= 0L && IsSha(value.LedgerDigestSha256));
    }

    /// <summary>
    /// The version starts at 1 because 0 stands for no reservation. The stored state must equal the
    /// one DeriveState computes from the components.
    /// </summary>
    private static bool HasValidReservation(PosInventoryReservationSnapshotV2 reservation)
    {
        if (reservation.BusinessId <= 0 || !IsBoundedIdentity(reservation.BranchId, true) ||
            !IsCanonicalGuid(reservation.OrderStableSyncId) || !IsCanonicalGuid(reservation.OrderItemStableSyncId) ||
            reservation.LifecycleVersion <= 0L || !IsSha(reservation.CatalogRevisionSha256) ||
            !IsCanonicalQuantity(reservation.DesiredOrderItemQuantity, true) || reservation.Components.IsDefault ||
            !IsSortedUnique(reservation.Components, component => component.ComponentKeySha256) ||
            reservation.Components.Any(component => !HasValidReservationComponent(component)))
            return false;
        return reservation.State == DeriveState(reservation.Components);
    }

    /// <summary>
    /// Enforces the component invariant: desired equals reserved plus consumed minus waste, and
    /// waste never exceeds consumed. Example: reserved 0.5, consumed 0.25, waste 0 requires a
    /// desired quantity of 0.75.
    /// </summary>
    private static bool HasValidReservationComponent(PosInventoryReservationComponentSnapshotV2 component)
    {
        var quantities = new[]
        {
            component.BaseQuantityPerOrderUnit,
            component.DesiredBaseQuantity,
            component.ReservedBaseQuantity,
            component.ConsumedBaseQuantity,
            component.ReleasedBaseQuantity,
            component.WasteBaseQuantity
        };
        return IsSha(component.ComponentKeySha256) &&
            IsCanonicalGuid(component.ComponentStableSyncId) &&
            IsCanonicalGuid(component.ApplicableProductStableSyncId) &&
            IsCanonicalGuid(component.InventoryItemStableSyncId) && IsCanonicalGuid(component.BaseUnitStableSyncId) &&
            quantities.All(value => value >= 0m && value <= MaximumBaseQuantity && HasMaximumScale(value, 6)) &&
            component.BaseQuantityPerOrderUnit > 0m && component.WasteBaseQuantity <= component.ConsumedBaseQuantity &&
            component.DesiredBaseQuantity == component.ReservedBaseQuantity + component.ConsumedBaseQuantity - component.WasteBaseQuantity &&
            component.SourceRevision > 0L && IsSha(component.SourceCanonicalDigestSha256) &&
            component.UnitConversionRevision > 0L && IsSha(component.UnitConversionCanonicalDigestSha256);
    }

    /// <summary>
    /// A recorded operation must have advanced the version by exactly one.
    /// </summary>
    private static bool HasValidExistingOperation(PosInventoryExistingLifecycleOperationSnapshotV2 operation) =>
        IsCanonicalGuid(operation.OperationStableSyncId) && IsSha(operation.CommandSha256) && IsSha(operation.ResultSha256) &&
        operation.PreviousLifecycleVersion >= 0L && operation.ResultingLifecycleVersion == operation.PreviousLifecycleVersion + 1L;

    /// <summary>
    /// Besides the format checks, both timestamps must be in UTC and the expiry must come strictly
    /// after the issue time.
    /// </summary>
    private static bool HasValidWasteAuthority(PosInventoryAuthorizedWasteReferenceV2 authority)
    {
        if (!IsCanonicalGuid(authority.AuthorityReceiptStableSyncId) || !IsSha(authority.AuthorityReceiptSha256) ||
            !IsCanonicalGuid(authority.ActorUserStableSyncId) ||
            !string.Equals(authority.Permission, WastePermission, StringComparison.Ordinal) ||
            authority.BusinessId <= 0 || !IsBoundedIdentity(authority.BranchId, true) ||
            !IsCanonicalGuid(authority.OrderStableSyncId) || !IsCanonicalGuid(authority.OrderItemStableSyncId) ||
            !IsCanonicalGuid(authority.SourceOperationStableSyncId) ||
            authority.IssuedAtUtc.Offset != TimeSpan.Zero || authority.ExpiresAtUtc.Offset != TimeSpan.Zero)
            return false;
        return authority.ExpiresAtUtc > authority.IssuedAtUtc;
    }

    /// <summary>
    /// A null variant on both the command and the catalog compares equal. Every catalog component,
    /// tracked or not, must apply to the command's product.
    /// </summary>
    private static bool IsCatalogBoundToCommand(
        PosInventoryOrderLifecycleCommandV2 command, PosInventoryCatalogRevisionSnapshotV2 catalog) =>
        string.Equals(command.ExpectedCatalogRevisionSha256, catalog.CatalogRevisionSha256, StringComparison.Ordinal) &&
        string.Equals(command.ProductStableSyncId, catalog.Product.StableSyncId, StringComparison.Ordinal) &&
        string.Equals(command.VariantStableSyncId, catalog.Variant?.StableSyncId, StringComparison.Ordinal) &&
        command.SelectedOptionStableSyncIds.SequenceEqual(catalog.SelectedOptions.Select(option => option.StableSyncId), StringComparer.Ordinal) &&
        catalog.Components.All(component => string.Equals(
            component.ApplicableProductStableSyncId, command.ProductStableSyncId, StringComparison.Ordinal));

    /// <summary>
    /// The authority must name the same user, scope hash and role version as the context, and must
    /// allow operating POS inventory.
    /// </summary>
    private static bool HasExactAuthorityBinding(
        PosKernelExecutionContext context, PosInventoryOperationalAuthoritySnapshotV2 authority) =>
        authority.BusinessId == context.BusinessId &&
        string.Equals(authority.BranchId, context.BranchId, StringComparison.Ordinal) &&
        string.Equals(authority.UserStableSyncId, context.UserId, StringComparison.Ordinal) &&
        string.Equals(authority.UserScopeSha256, context.UserScopeSha256, StringComparison.Ordinal) &&
        authority.RoleVersion == context.RoleVersion && authority.CanOperatePosInventory;

    /// <summary>
    /// The command's receipt must equal the verified one under ==. It must also bind to this user,
    /// order item and operation, and be valid at the context time: issued at or before it, expiring
    /// strictly after.
    /// </summary>
    private static bool HasExactWasteAuthorityBinding(
        PosKernelExecutionContext context,
        PosInventoryOrderLifecycleCommandV2 command,
        PosInventoryAuthorizedWasteReferenceV2? verifiedAuthority) =>
        command.AuthorizedWaste is { } authority &&
        verifiedAuthority is not null &&
        authority == verifiedAuthority &&
        authority.BusinessId == context.BusinessId &&
        string.Equals(authority.BranchId, context.BranchId, StringComparison.Ordinal) &&
        string.Equals(authority.ActorUserStableSyncId, context.UserId, StringComparison.Ordinal) &&
        string.Equals(authority.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal) &&
        string.Equals(authority.OrderItemStableSyncId, command.OrderItemStableSyncId, StringComparison.Ordinal) &&
        string.Equals(authority.SourceOperationStableSyncId, context.OperationId, StringComparison.Ordinal) &&
        authority.IssuedAtUtc <= context.CreatedAtUtc && authority.ExpiresAtUtc > context.CreatedAtUtc;

    /// <summary>
    /// Checks run in precedence order. Any waste makes the state WasteRecorded. Example: total
    /// reserved 0.5 and committed 0.25 give PartiallyConsumed. With nothing left, any released
    /// quantity gives Released; otherwise None.
    /// </summary>
    private static PosInventoryReservationStateV2 DeriveState(
        ImmutableArray<PosInventoryReservationComponentSnapshotV2> components)
    {
        if (components.Any(component => component.WasteBaseQuantity > 0m)) return PosInventoryReservationStateV2.WasteRecorded;
        var reserved = components.Sum(component => component.ReservedBaseQuantity);
        var committed = components.Sum(component => component.ConsumedBaseQuantity - component.WasteBaseQuantity);
        if (reserved > 0m && committed > 0m) return PosInventoryReservationStateV2.PartiallyConsumed;
        if (committed > 0m) return PosInventoryReservationStateV2.Consumed;
        if (reserved > 0m) return PosInventoryReservationStateV2.Reserved;
        return components.Any(component => component.ReleasedBaseQuantity > 0m)
            ? PosInventoryReservationStateV2.Released : PosInventoryReservationStateV2.None;
    }

    /// <summary>
    /// Sold-out on the product, the variant or any selected option blocks growth for all
    /// components.
    /// </summary>
    private static bool HasExplicitSoldOutSelection(PosInventoryCatalogRevisionSnapshotV2 catalog) =>
        catalog.Product.IsExplicitlySoldOut || catalog.Variant?.IsExplicitlySoldOut == true ||
        catalog.SelectedOptions.Any(option => option.IsExplicitlySoldOut);

    /// <summary>
    /// Unlike sold-out, this check also looks at the recipe.
    /// </summary>
    private static bool HasInactiveSelection(PosInventoryCatalogRevisionSnapshotV2 catalog) =>
        !catalog.Product.IsActive || catalog.Variant?.IsActive == false ||
        catalog.SelectedOptions.Any(option => !option.IsActive) || catalog.Recipe?.IsActive == false;

    /// <summary>
    /// Starts a component with all five quantities at zero, copying identity, factor and revision
    /// fields from the catalog component.
    /// </summary>
    private static PosInventoryReservationComponentSnapshotV2 EmptyComponent(
        PosInventoryCatalogComponentRevisionV2 component) =>
        new(component.ComponentKeySha256, component.ComponentStableSyncId, component.Source, component.ApplicableProductStableSyncId,
            component.InventoryItemKind, component.InventoryItemStableSyncId, component.BaseUnitStableSyncId,
            component.BaseQuantityPerOrderUnit, 0m, 0m, 0m, 0m, 0m, component.SourceRevision,
            component.SourceCanonicalDigestSha256, component.UnitConversionRevision, component.UnitConversionCanonicalDigestSha256);

    /// <summary>
    /// Options must be sorted by stable id and each must be a valid entity revision.
    /// </summary>
    private static bool IsSortedUniqueEntityRevisions(
        ImmutableArray<PosInventoryCatalogEntityRevisionV2> values) =>
        !values.IsDefault && IsSortedUnique(values, value => value.StableSyncId) &&
        values.All(HasValidEntityRevision);

    private static bool IsSortedUniqueComponents(
        ImmutableArray<PosInventoryCatalogComponentRevisionV2> values) =>
        !values.IsDefault && IsSortedUnique(values, value => value.ComponentKeySha256);

    private static bool IsSortedUniqueStableIds(ImmutableArray<string> values) =>
        !values.IsDefault && IsSortedUnique(values, static value => value) &&
        values.All(IsCanonicalGuid);

    /// <summary>
    /// Requires strictly increasing ordinal keys, so both duplicates and disorder fail. Empty and
    /// single-element arrays pass.
    /// </summary>
    private static bool IsSortedUnique<T>(ImmutableArray<T> values, Func<T, string> keySelector)
    {
        string? previous = null;
        foreach (var value in values)
        {
            var key = keySelector(value);
            if (previous is not null && string.CompareOrdinal(previous, key) >= 0) return false;
            previous = key;
        }
        return true;
    }

    /// <summary>
    /// Quantities must lie within the range and have at most six decimal places.
    /// </summary>
    private static bool IsCanonicalQuantity(decimal value, bool allowZero) =>
        value >= (allowZero ? 0m : 1m) && value <= MaximumOrderItemQuantity && HasMaximumScale(value, 6);

    /// <summary>
    /// decimal.GetBits holds the scale in bits 16 to 23 of its fourth element. Trailing zeros
    /// count, so 1.5000000m fails at a limit of 6 even though it equals 1.5.
    /// </summary>
    private static bool HasMaximumScale(decimal value, int maximumScale)
    {
        var scale = (decimal.GetBits(value)[3] >> 16) & 0x7f;
        return scale <= maximumScale;
    }

    /// <summary>
    /// Only the lowercase hyphenated D form survives the round trip, so uppercase or braced GUIDs
    /// fail, and the empty GUID is refused.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty &&
        string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);

    private static bool IsOptionalCanonicalGuid(string? value) => value is null || IsCanonicalGuid(value);

    /// <summary>
    /// Exactly 64 lowercase hexadecimal characters; uppercase hex fails.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is not null && value.Length == 64 && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Non-empty, at most MaximumIdentityLength characters, with no leading or trailing whitespace
    /// and no control characters. Null passes only when optional.
    /// </summary>
    private static bool IsBoundedIdentity(string? value, bool optional = false)
    {
        if (optional && value is null) return true;
        if (value is null) return false;
        var length = value.Length;
        return length is > 0 && length <= MaximumIdentityLength &&
            string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
            !value.Any(char.IsControl);
    }

    /// <summary>
    /// Rounds products to six decimal places with banker's rounding. Example: 0.000001 × 0.5 gives
    /// 0.0000005, which rounds to 0.000000.
    /// </summary>
    private static decimal CanonicalMultiply(decimal left, decimal right)
        => decimal.Round(left * right, 6, MidpointRounding.ToEven);

    /// <summary>
    /// Joins the operation id, a colon and the first 32 characters of the component key, giving
    /// each component its own id within one operation.
    /// </summary>
    private static string ComponentOperationId(string operationId, string componentKeySha256) =>
        operationId + ":" + componentKeySha256[..32];

    /// <summary>
    /// Serializes with System.Text.Json default options and takes the SHA-256 hex digest that
    /// DeterministicPayloadV1 produces. Field order in the serialized anonymous objects therefore
    /// affects every hash above.
    /// </summary>
    private static string Hash(object value) =>
        DeterministicPayloadV1.Create(System.Text.Json.JsonSerializer.Serialize(value)).Sha256Hex;
}
