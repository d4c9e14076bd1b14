/*
 * Holds one immutable snapshot of an open order along with flags and optional financial,
 * item-return, predecessor and delivery facts. It is built through a single constructor and
 * unpacked again through Deconstruct, both in the same 21-member order. Only the first nine
 * properties, Order through HasCanonicalNotes, are visible to System.Text.Json, because the rest
 * carry JsonIgnore. As a sealed record, it gives value equality and with-expressions over all its
 * init properties.
 */
namespace DraviLin.Bridge.Services;

using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DraviLin.PosKernel;

/// <summary>
/// Declared with an explicit constructor rather than a positional parameter list, so the compiler
/// does not generate Deconstruct; it is written by hand below to match the constructor.
/// </summary>
internal sealed record HybridEdgeCurrentOrderStateV1
{
    /// <summary>
    /// The first six arguments are required, and every later one defaults to false, null or the
    /// default ImmutableArray. A caller that passes only the order, the revenue-center id and four
    /// flags therefore gets a state with no overlay, notes, returns, predecessor or delivery facts.
    /// No argument is checked, so a null RevenueCenterStableSyncId is stored as given.
    /// </summary>
    public HybridEdgeCurrentOrderStateV1(
        PosOpenOrderSnapshot Order,
        string RevenueCenterStableSyncId,
        bool HasCustomerOrOpenAccountLedgerHistory,
        bool IsCourierCollection,
        bool HasUnsupportedPaymentHistory,
        bool IsLocallyCreated,
        bool HasActiveLocalOverlay = false,
        string? CanonicalNotes = null,
        bool HasCanonicalNotes = false,
        HybridEdgeCurrentOrderCustomerFinancialStateV1? CustomerFinancialBase = null,
        HybridEdgeCurrentOrderItemReturnsV1? ItemReturns = null,
        bool HasQualifiedItemReturnCollection = false,
        bool HasItemReturnCollectionDisqualifier = false,
        HybridEdgeCurrentOrderOperationalPredecessorV1? OperationalPredecessor = null,
        long? OperationalPredecessorAmbiguityVersion = null,
        PosDeliveryOrderSnapshot? DeliveryState = null,
        string? CanonicalDeliverySnapshotSha256 = null,
        long? CanonicalDeliverySnapshotVersion = null,
        ImmutableArray<PosOpenOrderItemSnapshot> CancellationTombstones = default,
        HybridEdgeDeliveryCourierFactV1? CanonicalDeliveryCourier = null,
        LocalCurrentOrderCloudDeliveryFactsV1? CloudDeliveryFacts = null)
    {
        this.Order = Order;
        this.RevenueCenterStableSyncId = RevenueCenterStableSyncId;
        this.HasCustomerOrOpenAccountLedgerHistory = HasCustomerOrOpenAccountLedgerHistory;
        this.IsCourierCollection = IsCourierCollection;
        this.HasUnsupportedPaymentHistory = HasUnsupportedPaymentHistory;
        this.IsLocallyCreated = IsLocallyCreated;
        this.HasActiveLocalOverlay = HasActiveLocalOverlay;
        this.CanonicalNotes = CanonicalNotes;
        this.HasCanonicalNotes = HasCanonicalNotes;
        this.CustomerFinancialBase = CustomerFinancialBase;
        this.ItemReturns = ItemReturns;
        this.HasQualifiedItemReturnCollection = HasQualifiedItemReturnCollection;
        this.HasItemReturnCollectionDisqualifier = HasItemReturnCollectionDisqualifier;
        this.OperationalPredecessor = OperationalPredecessor;
        this.OperationalPredecessorAmbiguityVersion = OperationalPredecessorAmbiguityVersion;
        this.DeliveryState = DeliveryState;
        this.CanonicalDeliverySnapshotSha256 = CanonicalDeliverySnapshotSha256;
        this.CanonicalDeliverySnapshotVersion = CanonicalDeliverySnapshotVersion;
        // When the argument is omitted, this stores default(ImmutableArray), which is not an empty
        // array. Its IsDefault is true, and reading Length or enumerating it throws, so readers
        // need IsDefault or IsDefaultOrEmpty first.
        this.CancellationTombstones = CancellationTombstones;
        this.CanonicalDeliveryCourier = CanonicalDeliveryCourier;
        this.CloudDeliveryFacts = CloudDeliveryFacts;
    }

    public PosOpenOrderSnapshot Order { get; init; }

    public string RevenueCenterStableSyncId { get; init; }

    public bool HasCustomerOrOpenAccountLedgerHistory { get; init; }

    public bool IsCourierCollection { get; init; }

    public bool HasUnsupportedPaymentHistory { get; init; }

    public bool IsLocallyCreated { get; init; }

    public bool HasActiveLocalOverlay { get; init; }

    public string? CanonicalNotes { get; init; }

    /// <summary>
    /// Set independently of CanonicalNotes, and nothing here keeps the flag and the text
    /// consistent, so a true flag with null notes, or the reverse, can be constructed.
    /// </summary>
    public bool HasCanonicalNotes { get; init; }

    /// <summary>
    /// From here to the end every property carries JsonIgnore, so System.Text.Json output holds
    /// only Order through HasCanonicalNotes and drops these financial, return, predecessor and
    /// delivery facts.
    /// </summary>
    [JsonIgnore]
    public HybridEdgeCurrentOrderCustomerFinancialStateV1? CustomerFinancialBase { get; init; }

    [JsonIgnore]
    public HybridEdgeCurrentOrderItemReturnsV1? ItemReturns { get; init; }

    [JsonIgnore]
    public bool HasQualifiedItemReturnCollection { get; init; }

    [JsonIgnore]
    public bool HasItemReturnCollectionDisqualifier { get; init; }

    [JsonIgnore]
    public HybridEdgeCurrentOrderOperationalPredecessorV1? OperationalPredecessor { get; init; }

    [JsonIgnore]
    public long? OperationalPredecessorAmbiguityVersion { get; init; }

    [JsonIgnore]
    public PosDeliveryOrderSnapshot? DeliveryState { get; init; }

    [JsonIgnore]
    public string? CanonicalDeliverySnapshotSha256 { get; init; }

    [JsonIgnore]
    public long? CanonicalDeliverySnapshotVersion { get; init; }

    /// <summary>
    /// Record equality uses ImmutableArray's own equality, which checks whether two values wrap the
    /// same underlying array rather than comparing items. Two states whose tombstone lists hold
    /// equal items but were built separately therefore compare unequal.
    /// </summary>
    [JsonIgnore]
    public ImmutableArray<PosOpenOrderItemSnapshot> CancellationTombstones { get; init; }

    [JsonIgnore]
    public HybridEdgeDeliveryCourierFactV1? CanonicalDeliveryCourier { get; init; }

    [JsonIgnore]
    public LocalCurrentOrderCloudDeliveryFactsV1? CloudDeliveryFacts { get; init; }

    /// <summary>
    /// Hands back the members in exactly the constructor's parameter order, so deconstructing
    /// assignments and positional patterns must list all 21 targets in that order. Adding a
    /// property means extending the constructor, this signature and this body together.
    /// </summary>
    public void Deconstruct(
        out PosOpenOrderSnapshot Order,
        out string RevenueCenterStableSyncId,
        out bool HasCustomerOrOpenAccountLedgerHistory,
        out bool IsCourierCollection,
        out bool HasUnsupportedPaymentHistory,
        out bool IsLocallyCreated,
        out bool HasActiveLocalOverlay,
        out string? CanonicalNotes,
        out bool HasCanonicalNotes,
        out HybridEdgeCurrentOrderCustomerFinancialStateV1? CustomerFinancialBase,
        out HybridEdgeCurrentOrderItemReturnsV1? ItemReturns,
        out bool HasQualifiedItemReturnCollection,
        out bool HasItemReturnCollectionDisqualifier,
        out HybridEdgeCurrentOrderOperationalPredecessorV1? OperationalPredecessor,
        out long? OperationalPredecessorAmbiguityVersion,
        out PosDeliveryOrderSnapshot? DeliveryState,
        out string? CanonicalDeliverySnapshotSha256,
        out long? CanonicalDeliverySnapshotVersion,
        out ImmutableArray<PosOpenOrderItemSnapshot> CancellationTombstones,
        out HybridEdgeDeliveryCourierFactV1? CanonicalDeliveryCourier,
        out LocalCurrentOrderCloudDeliveryFactsV1? CloudDeliveryFacts)
    {
        // Plain copies of the current property values, so a state changed earlier by a
        // with-expression deconstructs to its new values.
        Order = this.Order;
        RevenueCenterStableSyncId = this.RevenueCenterStableSyncId;
        HasCustomerOrOpenAccountLedgerHistory = this.HasCustomerOrOpenAccountLedgerHistory;
        IsCourierCollection = this.IsCourierCollection;
        HasUnsupportedPaymentHistory = this.HasUnsupportedPaymentHistory;
        IsLocallyCreated = this.IsLocallyCreated;
        HasActiveLocalOverlay = this.HasActiveLocalOverlay;
        CanonicalNotes = this.CanonicalNotes;
        HasCanonicalNotes = this.HasCanonicalNotes;
        CustomerFinancialBase = this.CustomerFinancialBase;
        ItemReturns = this.ItemReturns;
        HasQualifiedItemReturnCollection = this.HasQualifiedItemReturnCollection;
        HasItemReturnCollectionDisqualifier = this.HasItemReturnCollectionDisqualifier;
        OperationalPredecessor = this.OperationalPredecessor;
        OperationalPredecessorAmbiguityVersion = this.OperationalPredecessorAmbiguityVersion;
        DeliveryState = this.DeliveryState;
        CanonicalDeliverySnapshotSha256 = this.CanonicalDeliverySnapshotSha256;
        CanonicalDeliverySnapshotVersion = this.CanonicalDeliverySnapshotVersion;
        CancellationTombstones = this.CancellationTombstones;
        CanonicalDeliveryCourier = this.CanonicalDeliveryCourier;
        CloudDeliveryFacts = this.CloudDeliveryFacts;
    }
}
