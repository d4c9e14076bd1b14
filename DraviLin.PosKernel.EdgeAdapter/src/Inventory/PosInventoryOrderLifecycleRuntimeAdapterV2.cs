/*
 * Turns an edge inventory order-lifecycle request into one POS kernel evaluation. Execute first
 * checks that the bootstrap and catalog snapshots carry the expected generation prefixes and share
 * one business, role version and user scope. It then maps the transport payload into a kernel
 * command and picks the catalog revision the command must run against. Next it resolves
 * availability for each component and removes this item's own reservation from the "other
 * reserved" quantities. It hashes all of this into a snapshot for
 * PosInventoryOrderLifecycleKernelV2.Evaluate. Expected failures along that path come back as a
 * Rejected result, not as exceptions.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Inventory;

namespace DraviLin.PosKernel.EdgeAdapter.Inventory;

public static class PosInventoryOrderLifecycleRuntimeAdapterV2
{
    /// <summary>
    /// Returns "runtime-snapshot-scope-mismatch" before any mapping when versions or scope
    /// disagree. It returns "runtime-inventory-catalog-invalid" when a later step throws
    /// ArgumentException, InvalidOperationException or OverflowException. Other exception types
    /// reach the caller, and so do the null checks, because they run outside the try.
    /// </summary>
    public static PosInventoryOrderLifecycleResultV2 Execute(PosInventoryOrderLifecycleRuntimeRequestV2 request, PosBootstrapKernelSnapshot bootstrap, PosInventoryOrderLifecycleCatalogPayloadV2 catalog)
    {
        ArgumentNullException.ThrowIfNull(request); ArgumentNullException.ThrowIfNull(bootstrap); ArgumentNullException.ThrowIfNull(catalog);
        var scope = catalog.Scope;
        // Each version string must start with its generation prefix and have at least one more
        // character. The bootstrap's business id, role version and user scope digest must equal
        // the catalog scope, compared ordinally.
        if (!HasGeneration(request.BootstrapSnapshotVersion, "pos-bootstrap-v1-") || !HasGeneration(request.CatalogSnapshotVersion, "pos-inventory-order-lifecycle-catalog-v2-") || bootstrap.BusinessId != scope.BusinessId || bootstrap.RoleVersion != scope.RoleVersion || !string.Equals(bootstrap.UserScopeSha256, scope.UserScopeSha256, StringComparison.Ordinal)) return Reject("runtime-snapshot-scope-mismatch");
        try
        {
            // An unknown action string throws InvalidOperationException here, and the catch below
            // turns that into a rejection.
            var command = MapCommand(request.Payload);
            var persistedCatalog = SelectCatalogSnapshot(catalog, command, request.PersistedCatalog);
            // For a first reservation the compared digest is the freshly computed one, with stock
            // components stripped for Consume. For later transitions it is the persisted or merged
            // one. A client that computed its expectation from a different catalog is rejected as
            // stale.
            if (!string.Equals(command.ExpectedCatalogRevisionSha256, persistedCatalog.CatalogRevisionSha256, StringComparison.Ordinal)) throw new InvalidOperationException("Inventory lifecycle catalog revision is stale.");
            // Availability is resolved for the selected catalog's components plus any components
            // already in the reservation, using the payload's current values.
            var current = new PosInventoryMaterializedCatalogV2(persistedCatalog, MaterializeCatalogAvailability(catalog, persistedCatalog, request.Reservation));
            // A caller-supplied effective availability replaces the resolved values. It is
            // accepted only if it lists exactly the expected component keys, in ordinal order.
            if (request.EffectiveAvailability is { } effectiveAvailability) current = current with { Availability = RequireEffectiveAvailability(current, request.Reservation, effectiveAvailability) };
            // This step must come after the effective override so that the item's own reservation
            // is subtracted from whichever values are finally used.
            var availability = MaterializeAvailability(current, request.Reservation);
            var operational = PosInventoryOrderLifecycleKernelV2.CreateOperationalAuthoritySnapshot(scope.BusinessId, scope.BranchId, scope.UserStableSyncId, scope.UserScopeSha256, scope.RoleVersion, scope.CanOperatePosInventory);
            // The digest covers authority, catalog, adjusted availability, reservation, existing
            // operation and waste authority. The same value is stored in the snapshot and passed
            // as the context's snapshot digest, so the two stay in step.
            var snapshotSha = PosInventoryOrderLifecycleKernelV2.ComputeSnapshotSha256(operational, current.Catalog, availability, request.Reservation, request.ExistingOperation, request.VerifiedWasteAuthority);
            var kernelSnapshot = new PosInventoryOrderLifecycleSnapshotV2(snapshotSha, operational, current.Catalog, availability, request.Reservation, request.ExistingOperation, request.VerifiedWasteAuthority);
            return PosInventoryOrderLifecycleKernelV2.Evaluate(new PosKernelExecutionContext(scope.BusinessId, scope.BranchId, scope.NodeId, scope.DeviceStableSyncId, scope.UserStableSyncId, "pos-inventory-order-lifecycle-kernel-v2", "pos-inventory-order-lifecycle-v2", snapshotSha, request.OperationStableSyncId, request.IdempotencyKey, request.CreatedAtUtc, bootstrap.Policy, scope.UserScopeSha256, scope.RoleVersion), command, kernelSnapshot);
        }
        catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException || exception is OverflowException) { return Reject("runtime-inventory-catalog-invalid"); }
    }

    /// <summary>
    /// Version zero means a first reservation. There must be no persisted catalog, so one is built
    /// from the payload. A later version requires a persisted catalog that still fits the payload
    /// scope and the command's product. Any action except ReconcileReservation must keep the exact
    /// selection. A reconcile with a changed selection merges old and new. Example: an item at
    /// version 3 reconciled from options [A] to [A,B] keeps A's historical ingredients and takes
    /// B's from the current payload.
    /// </summary>
    public static PosInventoryCatalogRevisionSnapshotV2 SelectCatalogSnapshot(PosInventoryOrderLifecycleCatalogPayloadV2 payload, PosInventoryOrderLifecycleCommandV2 command, PosInventoryCatalogRevisionSnapshotV2? persistedCatalog)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(command);
        if (command.ExpectedOrderItemLifecycleVersion == 0)
        {
            if (persistedCatalog is not null) throw new InvalidOperationException("Initial inventory reservation cannot have a persisted catalog.");
            var selected = MaterializeCatalog(payload, command).Catalog;
            // On a first Consume the catalog keeps its product, variant, options and recipe but
            // carries no components, so nothing is drawn from stock. Its digest is recomputed over
            // the emptied list, and that is the value the command's expected revision must match.
            return command.Action == PosInventoryOrderLifecycleActionV2.Consume ? WithoutStockComponents(selected) : selected;
        }
        // An existing item with no stored catalog cannot be evaluated, so this throws instead of
        // rebuilding from the current payload.
        var historical = persistedCatalog ?? throw new InvalidOperationException("Existing inventory reservation catalog is unavailable.");
        RequirePersistedCatalog(payload, command, historical);
        var sameSelection = HasSameSelection(command, historical);
        if (command.Action != PosInventoryOrderLifecycleActionV2.ReconcileReservation)
        {
            // Consume, Release, waste and restore must run against the catalog the reservation was
            // made with. Changing product, variant or options here is refused.
            if (!sameSelection) throw new InvalidOperationException("Existing inventory transition changed its catalog selection.");
            return historical;
        }
        // Option ids are compared in order, so the same options in a different order take the
        // merge path below.
        if (sameSelection) return historical;
        var current = MaterializeCatalog(payload, command).Catalog;
        return MergeReconciledCatalog(historical, current, command);
    }


    /// <summary>
    /// Returns the input unchanged when it already has no components, so no digest is recomputed
    /// for an already stockless catalog.
    /// </summary>
    private static PosInventoryCatalogRevisionSnapshotV2 WithoutStockComponents(PosInventoryCatalogRevisionSnapshotV2 catalog)
    {
        if (catalog.Components.IsEmpty) return catalog;
        var stockless = catalog with { Components = ImmutableArray<PosInventoryCatalogComponentRevisionV2>.Empty };
        return stockless with { CatalogRevisionSha256 = PosInventoryOrderLifecycleKernelV2.ComputeCatalogRevisionSha256(stockless) };
    }
    /// <summary>
    /// Builds one availability entry per distinct component key from the catalog and the
    /// reservation, sorted ordinally. Each key is looked up in turn: first the current value for
    /// that key, then the current value of another component tracking the same item kind, item id
    /// and base unit (rekeyed), then the persisted value. If all three miss, it throws.
    /// currentAvailability, when given, replaces the payload-derived values. persistedAvailability
    /// defaults to empty.
    /// </summary>
    public static ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> MaterializeCatalogAvailability(PosInventoryOrderLifecycleCatalogPayloadV2 payload, PosInventoryCatalogRevisionSnapshotV2 catalog, PosInventoryReservationSnapshotV2? reservation, ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2>? currentAvailability = null, ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2>? persistedAvailability = null)
    {
        ArgumentNullException.ThrowIfNull(payload); ArgumentNullException.ThrowIfNull(catalog);
        // The catalog must pass kernel validation and belong to the payload's business and branch.
        if (!PosInventoryOrderLifecycleKernelV2.IsValidCatalogSnapshot(catalog) || catalog.BusinessId != payload.Scope.BusinessId || !string.Equals(catalog.BranchId, payload.Scope.BranchId, StringComparison.Ordinal)) throw new InvalidOperationException("Inventory catalog availability scope is invalid.");
        // Duplicate component keys in the payload make ToDictionary throw ArgumentException, which
        // Execute treats as an invalid catalog.
        var payloadComponents = payload.Components.ToDictionary(static value => value.ComponentKeySha256, StringComparer.Ordinal);
        var currentValues = currentAvailability ?? payload.Components.Select(static value => new PosInventoryComponentAvailabilitySnapshotV2(value.ComponentKeySha256, value.OnHandBaseQuantity, value.OtherReservedBaseQuantity, value.LedgerRevision, value.LedgerDigestSha256)).ToImmutableArray();
        // Every current value must name a component that exists in the payload. Otherwise its item
        // identity could not be known for alias lookup.
        if (!PosInventoryOrderLifecycleKernelV2.IsValidAvailabilitySnapshot(currentValues) || currentValues.Any(value => !payloadComponents.ContainsKey(value.ComponentKeySha256))) throw new InvalidOperationException("Current inventory availability is not payload-bound.");
        var currentByKey = currentValues.ToDictionary(static value => value.ComponentKeySha256, StringComparer.Ordinal);
        // Groups current values by the stock item they track. Example: keys K1 and K2 both track
        // ingredient flour in grams, and requirement K3 tracks the same flour in grams but has no
        // current value. K3 then receives the shared flour values, provided K1 and K2 agree.
        var currentByItem = payload.Components
            .Where(component => currentByKey.ContainsKey(component.ComponentKeySha256))
            .GroupBy(component => new InventoryItemKey(ParseItemKind(component.InventoryItemKind), component.InventoryItemStableSyncId, component.BaseUnitStableSyncId))
            .ToDictionary(group => group.Key, group => group.Select(component => currentByKey[component.ComponentKeySha256]).ToImmutableArray());
        var persistedValues = persistedAvailability ?? ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2>.Empty;
        if (!PosInventoryOrderLifecycleKernelV2.IsValidAvailabilitySnapshot(persistedValues)) throw new InvalidOperationException("Persisted inventory availability is invalid.");
        var persistedByKey = persistedValues.ToDictionary(static value => value.ComponentKeySha256, StringComparer.Ordinal);
        // AvailabilityRequirement has record value equality. A key that appears in both catalog
        // and reservation must therefore describe the same item kind, id and base unit, or
        // Distinct yields two entries and this throws.
        var materialized = ImmutableArray.ToImmutableArray(ImmutableArray.ToImmutableArray(catalog.Components.Select(component => new AvailabilityRequirement(component.ComponentKeySha256, component.InventoryItemKind, component.InventoryItemStableSyncId, component.BaseUnitStableSyncId)).Concat((reservation?.Components ?? ImmutableArray<PosInventoryReservationComponentSnapshotV2>.Empty).Select(component => new AvailabilityRequirement(component.ComponentKeySha256, component.InventoryItemKind, component.InventoryItemStableSyncId, component.BaseUnitStableSyncId))).GroupBy(static value => value.ComponentKeySha256, StringComparer.Ordinal).Select(group => { if (group.Distinct().Count() != 1) throw new InvalidOperationException("Inventory component key changed identity."); return group.First(); }).OrderBy(static value => value.ComponentKeySha256, StringComparer.Ordinal)).Select(requirement =>
        {
            if (currentByKey.TryGetValue(requirement.ComponentKeySha256, out var current)) return current;
            // Alias values are checked for agreement and rekeyed to the requested component with a
            // derived ledger digest.
            if (currentByItem.TryGetValue(new InventoryItemKey(requirement.InventoryItemKind, requirement.InventoryItemStableSyncId, requirement.BaseUnitStableSyncId), out var aliases)) return MapAvailability(RequireConsistentAvailability(aliases), requirement.ComponentKeySha256);
            // Persisted values cover components the current payload no longer lists, such as an
            // item held by an older reservation.
            if (persistedByKey.TryGetValue(requirement.ComponentKeySha256, out var persisted)) return persisted;
            throw new InvalidOperationException("Historical inventory availability is unavailable.");
        }));
        // The assembled array is validated again because it mixes current, aliased and persisted
        // entries.
        if (!PosInventoryOrderLifecycleKernelV2.IsValidAvailabilitySnapshot(materialized)) throw new InvalidOperationException("Resolved inventory availability is invalid.");
        return materialized;
    }

    /// <summary>
    /// Copies the payload field by field. Only the action string and the optional waste reference
    /// are converted.
    /// </summary>
    public static PosInventoryOrderLifecycleCommandV2 MapCommand(HybridEdgePosInventoryOrderLifecyclePayloadV2 payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return new PosInventoryOrderLifecycleCommandV2(payload.OrderStableSyncId, payload.OrderItemStableSyncId, payload.ExpectedOrderItemLifecycleVersion, MapAction(payload.Action), payload.ProductStableSyncId, payload.VariantStableSyncId, payload.SelectedOptionStableSyncIds, payload.DesiredOrderItemQuantity, payload.TransitionOrderItemQuantity, payload.ExpectedCatalogRevisionSha256, MapWaste(payload.AuthorizedWaste));
    }

    /// <summary>
    /// Resolves the product, an optional variant, the selected options and at most one active
    /// default recipe. It keeps the payload components of that product that IsSelectedComponent
    /// accepts, sorted by key. It returns the catalog revision with its digest, plus availability
    /// drawn from the same components in the same order.
    /// </summary>
    public static PosInventoryMaterializedCatalogV2 MaterializeCatalog(PosInventoryOrderLifecycleCatalogPayloadV2 payload, PosInventoryOrderLifecycleCommandV2 command)
    {
        var product = ExactEntity(payload, "Product", command.ProductStableSyncId);
        // ExactEntity throws unless exactly one entity of that kind and id exists.
        var variant = command.VariantStableSyncId is null ? null : ExactEntity(payload, "ProductVariant", command.VariantStableSyncId);
        if (variant is not null && !string.Equals(variant.ParentProductStableSyncId, product.StableSyncId, StringComparison.Ordinal)) throw new InvalidOperationException("Variant does not belong to the selected product.");
        // If the payload has any variant under this product, a command without a variant is
        // refused with a dedicated exception type.
        if (variant is null && payload.Entities.Any(value => value.EntityKind == "ProductVariant" && string.Equals(value.ParentProductStableSyncId, product.StableSyncId, StringComparison.Ordinal))) throw new PosInventoryVariantSelectionRequiredExceptionV2(product.StableSyncId);
        var options = command.SelectedOptionStableSyncIds.Select(optionId => ExactEntity(payload, "ProductOption", optionId)).ToImmutableArray();
        // Options without a parent product are accepted for any product. Options parented to a
        // different product are refused.
        if (options.Any(option => option.ParentProductStableSyncId is not null && !string.Equals(option.ParentProductStableSyncId, product.StableSyncId, StringComparison.Ordinal))) throw new InvalidOperationException("Option does not belong to the selected product.");
        // Inactive or non-default recipes are ignored. With none left, the recipe is null and no
        // recipe ingredients are selected.
        var recipes = payload.Entities.Where(value => value.EntityKind == "Recipe" && value.IsActive && value.IsDefault && string.Equals(value.ParentProductStableSyncId, product.StableSyncId, StringComparison.Ordinal)).ToImmutableArray();
        if (recipes.Length > 1) throw new InvalidOperationException("Product has multiple default recipe revisions.");
        var recipe = recipes.SingleOrDefault();
        var optionIds = options.Select(static value => value.StableSyncId).ToImmutableHashSet(StringComparer.Ordinal);
        // True only when the chosen variant has its own ProductVariant component. In that case the
        // product-level stock components are left out.
        var selectedVariantUsesIndependentStock = variant is not null && payload.Components.Any(value => value.Source == "ProductVariant" && string.Equals(value.VariantStableSyncId, variant.StableSyncId, StringComparison.Ordinal));
        var selectedComponents = ImmutableArray.ToImmutableArray(payload.Components
            .Where(value => string.Equals(value.ProductStableSyncId, product.StableSyncId, StringComparison.Ordinal))
            .Where(value => IsSelectedComponent(value, variant?.StableSyncId, selectedVariantUsesIndependentStock, optionIds, recipe?.StableSyncId))
            .OrderBy(static value => value.ComponentKeySha256, StringComparer.Ordinal));
        // Options are stored sorted by id. The placeholder digest is overwritten on the next line
        // by the digest computed over this record.
        var catalogRevision = new PosInventoryCatalogRevisionSnapshotV2(new string('0', 64), payload.Scope.BusinessId, payload.Scope.BranchId, MapEntity(product), variant is null ? null : MapEntity(variant), ImmutableArray.ToImmutableArray(options.Select(MapEntity).OrderBy(static value => value.StableSyncId, StringComparer.Ordinal)), recipe is null ? null : MapEntity(recipe), ImmutableArray.ToImmutableArray(selectedComponents.Select(MapComponent)));
        catalogRevision = catalogRevision with { CatalogRevisionSha256 = PosInventoryOrderLifecycleKernelV2.ComputeCatalogRevisionSha256(catalogRevision) };
        // Built from selectedComponents, so availability keys match the catalog components one for
        // one.
        var availability = ImmutableArray.ToImmutableArray(selectedComponents.Select(value => new PosInventoryComponentAvailabilitySnapshotV2(value.ComponentKeySha256, value.OnHandBaseQuantity, value.OtherReservedBaseQuantity, value.LedgerRevision, value.LedgerDigestSha256)));
        return new PosInventoryMaterializedCatalogV2(catalogRevision, availability);
    }

    /// <summary>
    /// Example: if variant V has its own stock component, Product components are dropped and V's
    /// are kept. If variant W has none, Product components stay. Recipe ingredients need the
    /// selected default recipe, option ingredients need a chosen option, and unknown sources are
    /// never selected.
    /// </summary>
    private static bool IsSelectedComponent(PosInventoryCatalogComponentRevisionPayloadV2 value, string? variantStableSyncId, bool selectedVariantUsesIndependentStock, ImmutableHashSet<string> optionStableSyncIds, string? recipeStableSyncId) => value.Source switch
    {
        "Product" => variantStableSyncId is null || !selectedVariantUsesIndependentStock,
        "ProductVariant" => variantStableSyncId is not null && string.Equals(value.VariantStableSyncId, variantStableSyncId, StringComparison.Ordinal),
        "RecipeIngredient" => recipeStableSyncId is not null && string.Equals(value.RecipeStableSyncId, recipeStableSyncId, StringComparison.Ordinal),
        "ProductOptionIngredient" => value.OptionStableSyncId is not null && optionStableSyncIds.Contains(value.OptionStableSyncId),
        _ => false
    };

    /// <summary>
    /// An unknown source or item kind string throws InvalidOperationException, which Execute turns
    /// into a rejection.
    /// </summary>
    private static PosInventoryCatalogComponentRevisionV2 MapComponent(PosInventoryCatalogComponentRevisionPayloadV2 value) => new(value.ComponentKeySha256, value.ComponentStableSyncId, value.Source switch { "Product" => PosInventoryCatalogComponentSourceV2.Product, "ProductVariant" => PosInventoryCatalogComponentSourceV2.ProductVariant, "RecipeIngredient" => PosInventoryCatalogComponentSourceV2.RecipeIngredient, "ProductOptionIngredient" => PosInventoryCatalogComponentSourceV2.ProductOptionIngredient, _ => throw new InvalidOperationException("Inventory component source is unsupported.") }, value.SourceStableSyncId, value.ProductStableSyncId, value.VariantStableSyncId, value.OptionStableSyncId, value.RecipeStableSyncId, value.SourceRevision, value.SourceCanonicalDigestSha256, value.InventoryItemKind switch { "Product" => PosInventoryItemKind.Product, "ProductVariant" => PosInventoryItemKind.ProductVariant, "Ingredient" => PosInventoryItemKind.Ingredient, _ => throw new InvalidOperationException("Inventory item kind is unsupported.") }, value.InventoryItemStableSyncId, value.BaseUnitStableSyncId, value.BaseQuantityPerOrderUnit, value.UnitConversionRevision, value.UnitConversionCanonicalDigestSha256, value.StockTrackingEnabled, value.IsExplicitlySoldOut);
    private static PosInventoryCatalogEntityRevisionV2 MapEntity(PosInventoryCatalogEntityRevisionPayloadV2 value) => new(value.StableSyncId, value.Revision, value.CanonicalDigestSha256, value.IsActive, value.IsExplicitlySoldOut);
    /// <summary>
    /// Zero matches and duplicate matches both throw, so a catalog with repeated entities cannot
    /// pick one silently.
    /// </summary>
    private static PosInventoryCatalogEntityRevisionPayloadV2 ExactEntity(PosInventoryOrderLifecycleCatalogPayloadV2 payload, string kind, string stableSyncId)
    {
        var matches = payload.Entities.Where(value => value.EntityKind == kind && string.Equals(value.StableSyncId, stableSyncId, StringComparison.Ordinal)).ToImmutableArray();
        if (matches.Length != 1) throw new InvalidOperationException("Exact inventory catalog entity is unavailable.");
        return matches[0];
    }
    /// <summary>
    /// A persisted catalog must pass kernel validation, sit in the payload's business and branch,
    /// and name the command's product. Each component must belong to the catalog's own variant,
    /// recipe or selected options. Product components are always allowed, and any other source
    /// fails.
    /// </summary>
    private static void RequirePersistedCatalog(PosInventoryOrderLifecycleCatalogPayloadV2 payload, PosInventoryOrderLifecycleCommandV2 command, PosInventoryCatalogRevisionSnapshotV2 catalog)
    {
        var optionIds = catalog.SelectedOptions.Select(static value => value.StableSyncId).ToImmutableHashSet(StringComparer.Ordinal);
        if (!PosInventoryOrderLifecycleKernelV2.IsValidCatalogSnapshot(catalog) || catalog.BusinessId != payload.Scope.BusinessId || !string.Equals(catalog.BranchId, payload.Scope.BranchId, StringComparison.Ordinal) || !string.Equals(catalog.Product.StableSyncId, command.ProductStableSyncId, StringComparison.Ordinal) || catalog.Components.Any(component => component.Source switch { PosInventoryCatalogComponentSourceV2.Product => false, PosInventoryCatalogComponentSourceV2.ProductVariant => !string.Equals(component.VariantStableSyncId, catalog.Variant?.StableSyncId, StringComparison.Ordinal), PosInventoryCatalogComponentSourceV2.RecipeIngredient => !string.Equals(component.RecipeStableSyncId, catalog.Recipe?.StableSyncId, StringComparison.Ordinal), PosInventoryCatalogComponentSourceV2.ProductOptionIngredient => component.OptionStableSyncId is null || !optionIds.Contains(component.OptionStableSyncId), _ => true })) throw new InvalidOperationException("Persisted inventory catalog is invalid.");
    }
    /// <summary>
    /// A null variant on both sides counts as equal. Option ids must match in the same order.
    /// </summary>
    private static bool HasSameSelection(PosInventoryOrderLifecycleCommandV2 command, PosInventoryCatalogRevisionSnapshotV2 catalog) => string.Equals(command.ProductStableSyncId, catalog.Product.StableSyncId, StringComparison.Ordinal) && string.Equals(command.VariantStableSyncId, catalog.Variant?.StableSyncId, StringComparison.Ordinal) && command.SelectedOptionStableSyncIds.SequenceEqual(catalog.SelectedOptions.Select(static value => value.StableSyncId), StringComparer.Ordinal);

    /// <summary>
    /// The product and recipe always come from history. The variant comes from history when
    /// unchanged, otherwise from the current catalog. Options the command still selects keep their
    /// historical revisions, new ones come from current, and dropped ones disappear. The result
    /// gets a fresh digest and must pass kernel validation.
    /// </summary>
    private static PosInventoryCatalogRevisionSnapshotV2 MergeReconciledCatalog(PosInventoryCatalogRevisionSnapshotV2 historical, PosInventoryCatalogRevisionSnapshotV2 current, PosInventoryOrderLifecycleCommandV2 command)
    {
        // Product identity must be the same across history, the current build and the command.
        if (!string.Equals(historical.Product.StableSyncId, current.Product.StableSyncId, StringComparison.Ordinal) || !string.Equals(current.Product.StableSyncId, command.ProductStableSyncId, StringComparison.Ordinal)) throw new InvalidOperationException("An existing order item cannot change product identity.");
        var sameVariant = string.Equals(historical.Variant?.StableSyncId, current.Variant?.StableSyncId, StringComparison.Ordinal);
        var historicalOptions = historical.SelectedOptions.ToDictionary(static value => value.StableSyncId, StringComparer.Ordinal);
        var currentOptions = current.SelectedOptions.ToDictionary(static value => value.StableSyncId, StringComparer.Ordinal);
        var requestedOptionIds = command.SelectedOptionStableSyncIds.ToImmutableHashSet(StringComparer.Ordinal);
        var retainedOptionIds = requestedOptionIds.Where(historicalOptions.ContainsKey).ToImmutableHashSet(StringComparer.Ordinal);
        var addedOptionIds = requestedOptionIds.Where(value => !historicalOptions.ContainsKey(value)).ToImmutableHashSet(StringComparer.Ordinal);
        // A newly added option must exist in the freshly built catalog, or there is no revision to
        // take it from.
        if (addedOptionIds.Any(value => !currentOptions.ContainsKey(value))) throw new InvalidOperationException("A newly selected inventory option is unavailable.");
        // Options follow the command's order here, so HasSameSelection matches on a later call
        // with the same order.
        var options = ImmutableArray.ToImmutableArray(command.SelectedOptionStableSyncIds.Select(optionId => historicalOptions.TryGetValue(optionId, out var historicalOption) ? historicalOption : currentOptions[optionId]));
        // Example: unchanged variant and options [A] becoming [A,B]. The result holds historical
        // Product and Variant components, historical recipe ingredients, historical A ingredients
        // and current B ingredients. With a changed variant, Product and Variant components come
        // from current instead.
        var components = ImmutableArray.ToImmutableArray(
            historical.Components.Where(component => component.Source is PosInventoryCatalogComponentSourceV2.Product or PosInventoryCatalogComponentSourceV2.ProductVariant ? sameVariant : component.Source == PosInventoryCatalogComponentSourceV2.RecipeIngredient || component.Source == PosInventoryCatalogComponentSourceV2.ProductOptionIngredient && component.OptionStableSyncId is not null && retainedOptionIds.Contains(component.OptionStableSyncId))
            .Concat(current.Components.Where(component => component.Source is PosInventoryCatalogComponentSourceV2.Product or PosInventoryCatalogComponentSourceV2.ProductVariant ? !sameVariant : component.Source == PosInventoryCatalogComponentSourceV2.ProductOptionIngredient && component.OptionStableSyncId is not null && addedOptionIds.Contains(component.OptionStableSyncId)))
            .OrderBy(static value => value.ComponentKeySha256, StringComparer.Ordinal));
        // The recipe stays historical even if the payload's default recipe has changed since the
        // reservation.
        var reconciled = new PosInventoryCatalogRevisionSnapshotV2(new string('0', 64), historical.BusinessId, historical.BranchId, historical.Product, sameVariant ? historical.Variant : current.Variant, options, historical.Recipe, components);
        reconciled = reconciled with { CatalogRevisionSha256 = PosInventoryOrderLifecycleKernelV2.ComputeCatalogRevisionSha256(reconciled) };
        if (!PosInventoryOrderLifecycleKernelV2.IsValidCatalogSnapshot(reconciled)) throw new InvalidOperationException("Reconciled inventory catalog is invalid.");
        return reconciled;
    }
    /// <summary>
    /// With no reservation the values pass through unchanged. Otherwise the item's reserved
    /// quantities are summed per stock item and taken off each entry's OtherReservedBaseQuantity,
    /// floored at zero. Example: others 10 and reservations of 3 and 2 for the same flour under two
    /// keys gives 5. Reservations totalling 12 give 0.
    /// </summary>
    public static ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> MaterializeAvailability(PosInventoryMaterializedCatalogV2 materialized, PosInventoryReservationSnapshotV2? reservation)
    {
        if (reservation is null) return materialized.Availability;
        // Summing per item and not per key means aliased components of one stock item share one
        // self-reserved total.
        var selfReserved = reservation.Components.GroupBy(value => new InventoryItemKey(value.InventoryItemKind, value.InventoryItemStableSyncId, value.BaseUnitStableSyncId)).ToDictionary(group => group.Key, group => group.Sum(value => value.ReservedBaseQuantity));
        // The same identity check as in MaterializeCatalogAvailability: one key must never map to
        // two items.
        var componentsByKey = materialized.Catalog.Components.Select(value => new AvailabilityRequirement(value.ComponentKeySha256, value.InventoryItemKind, value.InventoryItemStableSyncId, value.BaseUnitStableSyncId)).Concat(reservation.Components.Select(value => new AvailabilityRequirement(value.ComponentKeySha256, value.InventoryItemKind, value.InventoryItemStableSyncId, value.BaseUnitStableSyncId))).GroupBy(static value => value.ComponentKeySha256, StringComparer.Ordinal).ToDictionary(static group => group.Key, group => { if (group.Distinct().Count() != 1) throw new InvalidOperationException("Inventory component key changed identity."); return group.First(); }, StringComparer.Ordinal);
        return ImmutableArray.ToImmutableArray(ImmutableArray.ToImmutableArray(materialized.Availability.Select(value =>
        {
            // Every availability entry must belong to a catalog or reservation component.
            // Otherwise there is no item to subtract against.
            if (!componentsByKey.TryGetValue(value.ComponentKeySha256, out var component)) throw new InvalidOperationException("Inventory availability component is unbound.");
            selfReserved.TryGetValue(new InventoryItemKey(component.InventoryItemKind, component.InventoryItemStableSyncId, component.BaseUnitStableSyncId), out var mine);
            var others = Math.Max(0m, value.OtherReservedBaseQuantity - mine);
            return value with { OtherReservedBaseQuantity = others };
        })).OrderBy(static value => value.ComponentKeySha256, StringComparer.Ordinal));
    }
    /// <summary>
    /// The expected keys are the distinct union of catalog and reservation component keys, sorted
    /// ordinally. Missing, extra, repeated or unsorted entries fail the sequence comparison.
    /// </summary>
    private static ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> RequireEffectiveAvailability(PosInventoryMaterializedCatalogV2 catalog, PosInventoryReservationSnapshotV2? reservation, ImmutableArray<PosInventoryComponentAvailabilitySnapshotV2> values)
    {
        var expected = catalog.Catalog.Components.Select(static value => value.ComponentKeySha256).Concat(reservation?.Components.Select(static value => value.ComponentKeySha256) ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);
        if (!PosInventoryOrderLifecycleKernelV2.IsValidAvailabilitySnapshot(values) || !values.Select(static value => value.ComponentKeySha256).SequenceEqual(expected, StringComparer.Ordinal)) throw new InvalidOperationException("Effective inventory availability is not catalog-bound.");
        return values;
    }

    /// <summary>
    /// The values come from a non-empty group. All aliases must agree on on-hand, other-reserved,
    /// ledger revision and ledger digest, and then the first one stands for them all.
    /// </summary>
    private static PosInventoryComponentAvailabilitySnapshotV2 RequireConsistentAvailability(IEnumerable<PosInventoryComponentAvailabilitySnapshotV2> values)
    {
        var components = values.ToImmutableArray();
        var first = components[0];
        if (components.Any(value => value.OnHandBaseQuantity != first.OnHandBaseQuantity || value.OtherReservedBaseQuantity != first.OtherReservedBaseQuantity || value.LedgerRevision != first.LedgerRevision || !string.Equals(value.LedgerDigestSha256, first.LedgerDigestSha256, StringComparison.Ordinal))) throw new InvalidOperationException("Inventory item availability is inconsistent.");
        return first;
    }

    /// <summary>
    /// Quantities and revision are copied under the target key. The new ledger digest hashes the
    /// source key, source digest and target key, so the copied entry is tied to both.
    /// </summary>
    private static PosInventoryComponentAvailabilitySnapshotV2 MapAvailability(PosInventoryComponentAvailabilitySnapshotV2 source, string targetComponentKey)
    {
        return new PosInventoryComponentAvailabilitySnapshotV2(targetComponentKey, source.OnHandBaseQuantity, source.OtherReservedBaseQuantity, source.LedgerRevision, Hash(new { SourceComponentKeySha256 = source.ComponentKeySha256, SourceLedgerDigestSha256 = source.LedgerDigestSha256, TargetComponentKeySha256 = targetComponentKey }));
    }

    /// <summary>
    /// Uses the same case-sensitive mapping as the item kind in MapComponent.
    /// </summary>
    private static PosInventoryItemKind ParseItemKind(string value) => value switch { "Product" => PosInventoryItemKind.Product, "ProductVariant" => PosInventoryItemKind.ProductVariant, "Ingredient" => PosInventoryItemKind.Ingredient, _ => throw new InvalidOperationException("Inventory item kind is unsupported.") };
    /// <summary>
    /// Matching is case-sensitive, and any other action string throws.
    /// </summary>
    private static PosInventoryOrderLifecycleActionV2 MapAction(string value) => value switch { "ReconcileReservation" => PosInventoryOrderLifecycleActionV2.ReconcileReservation, "Consume" => PosInventoryOrderLifecycleActionV2.Consume, "Release" => PosInventoryOrderLifecycleActionV2.Release, "RecordAuthorizedWaste" => PosInventoryOrderLifecycleActionV2.RecordAuthorizedWaste, "RestoreRefunded" => PosInventoryOrderLifecycleActionV2.RestoreRefunded, _ => throw new InvalidOperationException("Inventory lifecycle action is unsupported.") };
    private static PosInventoryAuthorizedWasteReferenceV2? MapWaste(HybridEdgePosInventoryAuthorizedWasteReferenceV2? value) => value is null ? null : new PosInventoryAuthorizedWasteReferenceV2(value.AuthorityReceiptStableSyncId, value.AuthorityReceiptSha256, value.ActorUserStableSyncId, value.Permission, value.BusinessId, value.BranchId, value.OrderStableSyncId, value.OrderItemStableSyncId, value.SourceOperationStableSyncId, value.IssuedAtUtc, value.ExpiresAtUtc);
    /// <summary>
    /// The value must be 1 to 256 characters, start with the prefix and be longer than it, have no
    /// surrounding whitespace and contain no control characters. The prefix alone fails.
    /// </summary>
    private static bool HasGeneration(string? value, string prefix) => value is { Length: > 0 and <= 256 } && value.StartsWith(prefix, StringComparison.Ordinal) && value.Length > prefix.Length && string.Equals(value, value.Trim(), StringComparison.Ordinal) && !value.Any(char.IsControl);
    /// <summary>
    /// The anonymous object's property names are part of the serialized text, so renaming them
    /// changes every digest derived here.
    /// </summary>
    private static string Hash(object value) => Determinism.DeterministicPayloadV1.Create(JsonSerializer.Serialize(value)).Sha256Hex;
    /// <summary>
    /// Every rejection carries the same message, with only the code telling the cases apart. All
    /// quantities are zero and all intent and warning arrays are empty.
    /// </summary>
    private static PosInventoryOrderLifecycleResultV2 Reject(string code) => new(PosInventoryOrderLifecycleDispositionV2.Rejected, code, "Inventory lifecycle runtime binding is invalid.", null, null, null, false, 0, 0, null, ImmutableArray<PosInventoryReservationComponentDeltaIntentV2>.Empty, ImmutableArray<PosInventoryLifecycleEventIntentV2>.Empty, ImmutableArray<PosInventoryAvailabilityWarningV2>.Empty);
    /// <summary>
    /// Value equality lets components with different keys that track the same stock item share one
    /// group or dictionary entry.
    /// </summary>
    private sealed record InventoryItemKey(PosInventoryItemKind InventoryItemKind, string InventoryItemStableSyncId, string BaseUnitStableSyncId);
    /// <summary>
    /// Value equality is what the Distinct checks use to detect a key bound to two different items.
    /// </summary>
    private sealed record AvailabilityRequirement(string ComponentKeySha256, PosInventoryItemKind InventoryItemKind, string InventoryItemStableSyncId, string BaseUnitStableSyncId);
}
