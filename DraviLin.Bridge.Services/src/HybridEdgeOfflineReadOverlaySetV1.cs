/*
 * Holds the overlay data for offline reads as one immutable value: aggregate and discount entries,
 * plus optional collections for cash, orders, customers, inventory and financial evidence. The
 * constructor requires only the aggregate and discount lists. It turns every omitted or null
 * optional argument into an empty collection and copies each input into an immutable array or an
 * ordinal-keyed immutable dictionary, so later edits to a caller's mutable list or dictionary do
 * not show through. Four further collections are set only through init accessors and start empty.
 * Empty is a shared instance with nothing in it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeOfflineReadOverlaySetV1
{
    private readonly ImmutableArray<HybridEdgeAggregateOverlayEntryV2> aggregateEntries;
    /// <summary>
    /// The four init-only collections start as empty instances with ordinal comparison, so a set
    /// built without an object initializer exposes empty collections rather than null. Lookups in
    /// them are case-sensitive and culture-independent.
    /// </summary>
    private readonly ImmutableHashSet<string> replayedCanonicalTableOperationIds =
        ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal);
    private readonly ImmutableHashSet<string> retiredStockPresentOperationIds =
        ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by string with a long value per key. Like the sets above, it defaults to an empty map
    /// with ordinal key comparison.
    /// </summary>
    private readonly ImmutableDictionary<string, long> inventoryStockCloudVersions =
        ImmutableDictionary<string, long>.Empty.WithComparers(StringComparer.Ordinal);
    private readonly ImmutableHashSet<string> retiredStockRowsDroppedOperationIds =
        ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal);
    private readonly ImmutableArray<HybridEdgeLocalCurrentCashProjectionV1> localCashProjections;
    private readonly ImmutableArray<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries;
    /// <summary>
    /// Constructor-only state: these fields are assigned once in the constructor and exposed
    /// through get-only properties, so a with-expression carries them over unchanged.
    /// </summary>
    private readonly ImmutableDictionary<string, int> canonicalOrderIds;
    private readonly ImmutableDictionary<string, HybridEdgeExactProtectedLocalOrderCustomerBaseV1>
        localOrderCustomerBases;
    private readonly ImmutableArray<HybridEdgeLocalCustomerContactV1> localCustomerContacts;
    private readonly ImmutableArray<HybridEdgeLocalCustomerCreateReadProvenanceV1>
        localCustomerCreateProvenances;
    private readonly ImmutableDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>
        localCustomerCreateDependencies;
    private readonly ImmutableArray<HybridEdgePosInventoryActiveLifecycleEvidenceV2>
        inventoryLifecycleEvidence;
    private readonly ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>
        floorOutOfScopeFinancialEvidence;

    internal HybridEdgeOfflineReadOverlaySetV1(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries,
        IReadOnlyDictionary<string, int>? canonicalOrderIds = null,
        IReadOnlyList<HybridEdgeLocalCustomerContactV1>? localCustomerContacts = null,
        IReadOnlyList<HybridEdgeLocalCustomerCreateReadProvenanceV1>?
            localCustomerCreateProvenances = null,
        IReadOnlyDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>?
            localCustomerCreateDependencies = null,
        IReadOnlyList<HybridEdgePosInventoryActiveLifecycleEvidenceV2>?
            inventoryLifecycleEvidence = null,
        IReadOnlyList<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>?
            floorOutOfScopeFinancialEvidence = null,
        IReadOnlyDictionary<string, HybridEdgeExactProtectedLocalOrderCustomerBaseV1>?
            localOrderCustomerBases = null,
        IReadOnlyList<HybridEdgeLocalCurrentCashProjectionV1>? localCashProjections = null)
    {
        // Only these two arguments are required; a null here throws ArgumentNullException before
        // any field is assigned.
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        ArgumentNullException.ThrowIfNull(discountEntries);
        // The null-coalescing fallback means the property never returns a default (uninitialized)
        // ImmutableArray, so callers can enumerate it or read Length without checking IsDefault.
        this.localCashProjections = ImmutableArray.ToImmutableArray(
            localCashProjections ?? Array.Empty<HybridEdgeLocalCurrentCashProjectionV1>());
        this.aggregateEntries = ImmutableArray.ToImmutableArray(aggregateEntries);
        this.discountEntries = ImmutableArray.ToImmutableArray(discountEntries);
        // Passing StringComparer.Ordinal re-keys the copy with ordinal comparison whatever
        // comparer the caller's dictionary used. For example, "A1" and "a1" are two separate keys
        // here even if the source dictionary ignored case.
        this.canonicalOrderIds = ImmutableDictionary.ToImmutableDictionary(
            canonicalOrderIds ?? new Dictionary<string, int>(StringComparer.Ordinal),
            StringComparer.Ordinal);
        this.localCustomerContacts = ImmutableArray.ToImmutableArray(
            localCustomerContacts ?? Array.Empty<HybridEdgeLocalCustomerContactV1>());
        this.localCustomerCreateProvenances = ImmutableArray.ToImmutableArray(
            localCustomerCreateProvenances ?? Array.Empty<HybridEdgeLocalCustomerCreateReadProvenanceV1>());
        // The same ordinal re-keying applies here, and again at the order-customer map below. Each
        // null argument becomes an empty ordinal dictionary.
        this.localCustomerCreateDependencies = ImmutableDictionary.ToImmutableDictionary(
            localCustomerCreateDependencies
                ?? new Dictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>(StringComparer.Ordinal),
            StringComparer.Ordinal);
        this.inventoryLifecycleEvidence = ImmutableArray.ToImmutableArray(
            inventoryLifecycleEvidence ?? Array.Empty<HybridEdgePosInventoryActiveLifecycleEvidenceV2>());
        this.floorOutOfScopeFinancialEvidence = ImmutableArray.ToImmutableArray(
            floorOutOfScopeFinancialEvidence
                ?? Array.Empty<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>());
        this.localOrderCustomerBases = ImmutableDictionary.ToImmutableDictionary(
            localOrderCustomerBases
                ?? new Dictionary<string, HybridEdgeExactProtectedLocalOrderCustomerBaseV1>(StringComparer.Ordinal),
            StringComparer.Ordinal);
    }

    public ImmutableArray<HybridEdgeAggregateOverlayEntryV2> AggregateEntries => aggregateEntries;
    /// <summary>
    /// An init value replaces the empty default outright rather than being merged into it. The set
    /// keeps its own comparer, which may not be ordinal if the caller built it with a different
    /// one.
    /// </summary>
    public ImmutableHashSet<string> ReplayedCanonicalTableOperationIds
    {
        get => replayedCanonicalTableOperationIds;
        init => replayedCanonicalTableOperationIds = value;
    }

    public ImmutableHashSet<string> RetiredStockPresentOperationIds
    {
        get => retiredStockPresentOperationIds;
        init => retiredStockPresentOperationIds = value;
    }

    /// <summary>
    /// Assigned only in an object initializer or with-expression. The supplied dictionary's key
    /// comparer is kept as is.
    /// </summary>
    public ImmutableDictionary<string, long> InventoryStockCloudVersions
    {
        get => inventoryStockCloudVersions;
        init => inventoryStockCloudVersions = value;
    }

    /// <summary>
    /// Like the other init-only sets, this one can be replaced only while the record is being
    /// created or copied; after that it is fixed.
    /// </summary>
    public ImmutableHashSet<string> RetiredStockRowsDroppedOperationIds
    {
        get => retiredStockRowsDroppedOperationIds;
        init => retiredStockRowsDroppedOperationIds = value;
    }
    public ImmutableArray<HybridEdgeLocalCurrentCashProjectionV1> LocalCashProjections =>
        localCashProjections;
    public ImmutableArray<HybridEdgePosOrderDiscountStoredOverlayV2> DiscountEntries => discountEntries;
    public ImmutableDictionary<string, int> CanonicalOrderIds => canonicalOrderIds;
    public ImmutableDictionary<string, HybridEdgeExactProtectedLocalOrderCustomerBaseV1>
        LocalOrderCustomerBases => localOrderCustomerBases;
    public ImmutableArray<HybridEdgeLocalCustomerContactV1> LocalCustomerContacts => localCustomerContacts;
    public ImmutableArray<HybridEdgeLocalCustomerCreateReadProvenanceV1> LocalCustomerCreateProvenances =>
        localCustomerCreateProvenances;
    public ImmutableDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>
        LocalCustomerCreateDependencies => localCustomerCreateDependencies;
    public ImmutableArray<HybridEdgePosInventoryActiveLifecycleEvidenceV2> InventoryLifecycleEvidence =>
        inventoryLifecycleEvidence;
    public ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1> FloorOutOfScopeFinancialEvidence =>
        floorOutOfScopeFinancialEvidence;

    /// <summary>
    /// Sharing one instance is possible because every field is readonly and immutable. For example,
    /// Empty with { RetiredStockPresentOperationIds = ids } returns a new record, and Empty itself
    /// keeps its empty set.
    /// </summary>
    internal static readonly HybridEdgeOfflineReadOverlaySetV1 Empty =
        new(
            Array.Empty<HybridEdgeAggregateOverlayEntryV2>(),
            Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>());
}
