/*
 * Holds one local current-state candidate for a single order, keyed by business id, node id and
 * stable sync id, as an immutable record whose fields are set through a constructor and init-only
 * properties. Four static factories fill the constructor for fixed situations, each stamping a
 * source disposition and choosing which facts count as available or missing. FromCompleteHistory
 * instead copies a prepared input object field for field. Every factory writes the same value into
 * both ObservedAggregateVersion and LogicalRevision. Deconstruct hands back all 21 values in
 * constructor order, so callers can take a candidate apart positionally.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A provider-owned, non-authoritative candidate for one exact local order
/// scope. Quarantine, present-positive absence, permanent suppression,
/// reconciliation, and final posture are intentionally not part of this type.
/// </summary>
internal sealed record HybridEdgeLocalCurrentStateCandidateV1
{
    /// <summary>
    /// Private backing fields hold every value. The compiler-generated record equality, hash code
    /// and with-copy work over these fields, so adding or removing one changes what makes two
    /// candidates compare equal.
    /// </summary>
    private readonly int _businessId;
    private readonly string? _nodeId;
    private readonly string _orderStableSyncId;
    private readonly int? _canonicalOrderId;
    private readonly HybridEdgeCurrentOrderStateV1? _state;
    private readonly HybridEdgeLocalCurrentStateFactSetV1 _availableFacts;
    private readonly HybridEdgeLocalCurrentStateFactSetV1 _missingFacts;
    private readonly HybridEdgeLocalCurrentStateSourceDispositionV1 _sourceDisposition;
    private readonly bool _isMigrationPendingIdentity;
    /// <summary>
    /// Every factory below gives this the same value as _logicalRevision. The two can differ only
    /// when the constructor or an init setter is used directly.
    /// </summary>
    private readonly long? _observedAggregateVersion;
    private readonly string? _sourceGenerationId;
    private readonly string? _sourcePayloadSha256;
    private readonly long? _logicalRevision;
    private readonly string? _sourceWatermark;
    private readonly string? _sourceKind;
    /// <summary>
    /// Factories other than FromCompleteHistory leave the four history arrays at default, where
    /// IsDefault is true and reading Length or enumerating throws, so readers should test IsDefault
    /// or IsDefaultOrEmpty first. Record equality compares an ImmutableArray by its underlying
    /// array reference, not by content, so two candidates built from separately created arrays with
    /// equal items compare unequal.
    /// </summary>
    private readonly ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1>
        _paymentHistory;
    private readonly ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1>
        _refundHistory;
    private readonly ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1>
        _stockMovementReferences;
    private readonly ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1>
        _opaqueStockMovements;
    private readonly LocalCurrentOrderDisplayIdentity? _displayIdentity;
    private readonly LocalCurrentOrderCloudHistorySidecarsV1? _cloudSidecars;

    /// <summary>
    /// Parameters are PascalCase to match the properties and the Deconstruct outs. Every argument
    /// is stored as given. Nothing here ties SourceDisposition to the contents of AvailableFacts or
    /// MissingFacts.
    /// </summary>
    public HybridEdgeLocalCurrentStateCandidateV1(
        int BusinessId,
        string? NodeId,
        string OrderStableSyncId,
        int? CanonicalOrderId,
        HybridEdgeCurrentOrderStateV1? State,
        HybridEdgeLocalCurrentStateFactSetV1 AvailableFacts,
        HybridEdgeLocalCurrentStateFactSetV1 MissingFacts,
        HybridEdgeLocalCurrentStateSourceDispositionV1 SourceDisposition,
        bool IsMigrationPendingIdentity = false,
        long? ObservedAggregateVersion = null,
        string? SourceGenerationId = null,
        string? SourcePayloadSha256 = null,
        long? LogicalRevision = null,
        string? SourceWatermark = null,
        string? SourceKind = null,
        ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> PaymentHistory = default,
        ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> RefundHistory = default,
        ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1>
            StockMovementReferences = default,
        ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1>
            OpaqueStockMovements = default,
        LocalCurrentOrderDisplayIdentity? DisplayIdentity = null,
        LocalCurrentOrderCloudHistorySidecarsV1? CloudSidecars = null)
    {
        _availableFacts = AvailableFacts;
        _missingFacts = MissingFacts;
        _sourceDisposition = SourceDisposition;
        _businessId = BusinessId;
        _nodeId = NodeId;
        _orderStableSyncId = OrderStableSyncId;
        _canonicalOrderId = CanonicalOrderId;
        _state = State;
        _isMigrationPendingIdentity = IsMigrationPendingIdentity;
        _observedAggregateVersion = ObservedAggregateVersion;
        _sourceGenerationId = SourceGenerationId;
        _sourcePayloadSha256 = SourcePayloadSha256;
        _logicalRevision = LogicalRevision;
        _sourceWatermark = SourceWatermark;
        _sourceKind = SourceKind;
        _paymentHistory = PaymentHistory;
        _refundHistory = RefundHistory;
        _stockMovementReferences = StockMovementReferences;
        _opaqueStockMovements = OpaqueStockMovements;
        _displayIdentity = DisplayIdentity;
        _cloudSidecars = CloudSidecars;
    }
    /// <summary>
    /// Each init setter writes straight to its backing field. A with-expression can therefore
    /// replace a single value, for example MissingFacts, while SourceDisposition keeps its old
    /// value.
    /// </summary>
    public int BusinessId { get => _businessId; init => _businessId = value; }
    public string? NodeId { get => _nodeId; init => _nodeId = value; }
    public string OrderStableSyncId { get => _orderStableSyncId; init => _orderStableSyncId = value; }
    public int? CanonicalOrderId { get => _canonicalOrderId; init => _canonicalOrderId = value; }
    public HybridEdgeCurrentOrderStateV1? State { get => _state; init => _state = value; }
    public HybridEdgeLocalCurrentStateFactSetV1 AvailableFacts { get => _availableFacts; init => _availableFacts = value; }
    public HybridEdgeLocalCurrentStateFactSetV1 MissingFacts { get => _missingFacts; init => _missingFacts = value; }
    public HybridEdgeLocalCurrentStateSourceDispositionV1 SourceDisposition { get => _sourceDisposition; init => _sourceDisposition = value; }
    public bool IsMigrationPendingIdentity { get => _isMigrationPendingIdentity; init => _isMigrationPendingIdentity = value; }
    public long? ObservedAggregateVersion { get => _observedAggregateVersion; init => _observedAggregateVersion = value; }
    public string? SourceGenerationId { get => _sourceGenerationId; init => _sourceGenerationId = value; }
    public string? SourcePayloadSha256 { get => _sourcePayloadSha256; init => _sourcePayloadSha256 = value; }
    public long? LogicalRevision { get => _logicalRevision; init => _logicalRevision = value; }
    public string? SourceWatermark { get => _sourceWatermark; init => _sourceWatermark = value; }
    public string? SourceKind { get => _sourceKind; init => _sourceKind = value; }
    public ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> PaymentHistory { get => _paymentHistory; init => _paymentHistory = value; }
    public ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> RefundHistory { get => _refundHistory; init => _refundHistory = value; }
    public ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1> StockMovementReferences { get => _stockMovementReferences; init => _stockMovementReferences = value; }
    public ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1> OpaqueStockMovements { get => _opaqueStockMovements; init => _opaqueStockMovements = value; }
    public LocalCurrentOrderDisplayIdentity? DisplayIdentity { get => _displayIdentity; init => _displayIdentity = value; }
    public LocalCurrentOrderCloudHistorySidecarsV1? CloudSidecars { get => _cloudSidecars; init => _cloudSidecars = value; }


    /// <summary>
    /// Builds the candidate for a fully verified state: MissingFacts is None and the disposition is
    /// VerifiedCurrentState. The version is read from state.Order.Version into both
    /// ObservedAggregateVersion and LogicalRevision. For an order at version 7, both become 7, and
    /// if state or Order is null, both become null. Watermark, source kind, histories, display
    /// identity and sidecars stay unset.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateCandidateV1 VerifiedCurrentState(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        HybridEdgeCurrentOrderStateV1 state,
        HybridEdgeLocalCurrentStateFactSetV1 availableFacts,
        int? canonicalOrderId = null,
        bool isMigrationPendingIdentity = false,
        string? sourceGenerationId = null,
        string? sourcePayloadSha256 = null) =>
        new(
            businessId,
            nodeId,
            orderStableSyncId,
            canonicalOrderId,
            state,
            availableFacts,
            HybridEdgeLocalCurrentStateFactSetV1.None,
            HybridEdgeLocalCurrentStateSourceDispositionV1.VerifiedCurrentState,
            isMigrationPendingIdentity,
            state?.Order?.Version,
            sourceGenerationId,
            sourcePayloadSha256,
            state?.Order?.Version);


    /// <summary>
    /// Copies a prepared input as is, including its SourceDisposition and MissingFacts, so the
    /// input alone decides the disposition. The input's LogicalRevision fills both
    /// ObservedAggregateVersion and LogicalRevision. This is the only factory that sets the
    /// watermark, source kind, history arrays, display identity and cloud sidecars.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateCandidateV1 FromCompleteHistory(
        HybridEdgeLocalCurrentStateCompleteHistoryInputV1 input) =>
        new(
            input.BusinessId,
            input.NodeId,
            input.OrderStableSyncId,
            input.CanonicalOrderId,
            input.State,
            input.AvailableFacts,
            input.MissingFacts,
            input.SourceDisposition,
            input.IsMigrationPendingIdentity,
            input.LogicalRevision,
            input.SourceGenerationId,
            input.SourcePayloadSha256,
            input.LogicalRevision,
            input.SourceWatermark,
            input.SourceKind,
            input.PaymentHistory,
            input.RefundHistory,
            input.StockMovementReferences,
            input.OpaqueStockMovements,
            input.DisplayIdentity,
            input.CloudSidecars);

    /// <summary>
    /// Records a partial state with caller-supplied missing facts and the Incomplete disposition,
    /// and state may be null. observedAggregateVersion is reused as LogicalRevision, so passing 12
    /// yields 12 for both, and passing null leaves both null.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateCandidateV1 Incomplete(
        int businessId,
        string? nodeId,
        string orderStableSyncId,
        HybridEdgeCurrentOrderStateV1? state,
        HybridEdgeLocalCurrentStateFactSetV1 availableFacts,
        HybridEdgeLocalCurrentStateFactSetV1 missingFacts,
        int? canonicalOrderId = null,
        bool isMigrationPendingIdentity = false,
        long? observedAggregateVersion = null,
        string? sourceGenerationId = null,
        string? sourcePayloadSha256 = null) =>
        new(
            businessId,
            nodeId,
            orderStableSyncId,
            canonicalOrderId,
            state,
            availableFacts,
            missingFacts,
            HybridEdgeLocalCurrentStateSourceDispositionV1.Incomplete,
            isMigrationPendingIdentity,
            observedAggregateVersion,
            sourceGenerationId,
            sourcePayloadSha256,
            observedAggregateVersion);


    /// <summary>
    /// Marks an order with no local state: State is null, AvailableFacts is None and MissingFacts
    /// is whatever None.All() returns. No version, generation id or payload hash is set.
    /// isMigrationPendingIdentity is passed through as given, whereas MigrationPending forces it to
    /// true.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateCandidateV1 Missing(
        int businessId,
        string? nodeId,
        string orderStableSyncId,
        int? canonicalOrderId = null,
        bool isMigrationPendingIdentity = false) =>
        new(
            businessId,
            nodeId,
            orderStableSyncId,
            canonicalOrderId,
            null,
            HybridEdgeLocalCurrentStateFactSetV1.None,
            HybridEdgeLocalCurrentStateFactSetV1.None.All(),
            HybridEdgeLocalCurrentStateSourceDispositionV1.Missing,
            isMigrationPendingIdentity);


    /// <summary>
    /// Shares Missing's null state and fact sets but uses the MigrationPending disposition, with
    /// IsMigrationPendingIdentity fixed to true. The observed version, if given, is also written as
    /// LogicalRevision. Generation id, payload hash, watermark and source kind are passed
    /// explicitly as null, and the later parameters keep their defaults.
    /// </summary>
    internal static HybridEdgeLocalCurrentStateCandidateV1 MigrationPending(
        int businessId,
        string? nodeId,
        string orderStableSyncId,
        int? canonicalOrderId = null,
        long? observedAggregateVersion = null) =>
        new(
            businessId,
            nodeId,
            orderStableSyncId,
            canonicalOrderId,
            null,
            HybridEdgeLocalCurrentStateFactSetV1.None,
            HybridEdgeLocalCurrentStateFactSetV1.None.All(),
            HybridEdgeLocalCurrentStateSourceDispositionV1.MigrationPending,
            true,
            observedAggregateVersion,
            null,
            null,
            observedAggregateVersion,
            null,
            null);

    /// <summary>
    /// Written by hand with the same out order as the constructor's parameters, so a positional
    /// pattern or deconstructing assignment needs all 21 slots. Adding a field means extending the
    /// constructor, the properties and this method together, in matching positions.
    /// </summary>
    public void Deconstruct(
        out int BusinessId,
        out string? NodeId,
        out string OrderStableSyncId,
        out int? CanonicalOrderId,
        out HybridEdgeCurrentOrderStateV1? State,
        out HybridEdgeLocalCurrentStateFactSetV1 AvailableFacts,
        out HybridEdgeLocalCurrentStateFactSetV1 MissingFacts,
        out HybridEdgeLocalCurrentStateSourceDispositionV1 SourceDisposition,
        out bool IsMigrationPendingIdentity,
        out long? ObservedAggregateVersion,
        out string? SourceGenerationId,
        out string? SourcePayloadSha256,
        out long? LogicalRevision,
        out string? SourceWatermark,
        out string? SourceKind,
        out ImmutableArray<HybridEdgeLocalCurrentStatePaymentHistoryFactV1> PaymentHistory,
        out ImmutableArray<HybridEdgeLocalCurrentStateRefundHistoryFactV1> RefundHistory,
        out ImmutableArray<HybridEdgeLocalCurrentStateStockReferenceFactV1>
            StockMovementReferences,
        out ImmutableArray<HybridEdgeLocalCurrentStateOpaqueStockMovementFactV1>
            OpaqueStockMovements,
        out LocalCurrentOrderDisplayIdentity? DisplayIdentity,
        out LocalCurrentOrderCloudHistorySidecarsV1? CloudSidecars)
    {
        // Reads through the public properties. Their getters only return the backing fields, so
        // the values are the same as reading the fields directly.
        BusinessId = this.BusinessId;
        NodeId = this.NodeId;
        OrderStableSyncId = this.OrderStableSyncId;
        CanonicalOrderId = this.CanonicalOrderId;
        State = this.State;
        AvailableFacts = this.AvailableFacts;
        MissingFacts = this.MissingFacts;
        SourceDisposition = this.SourceDisposition;
        IsMigrationPendingIdentity = this.IsMigrationPendingIdentity;
        ObservedAggregateVersion = this.ObservedAggregateVersion;
        SourceGenerationId = this.SourceGenerationId;
        SourcePayloadSha256 = this.SourcePayloadSha256;
        LogicalRevision = this.LogicalRevision;
        SourceWatermark = this.SourceWatermark;
        SourceKind = this.SourceKind;
        PaymentHistory = this.PaymentHistory;
        RefundHistory = this.RefundHistory;
        StockMovementReferences = this.StockMovementReferences;
        OpaqueStockMovements = this.OpaqueStockMovements;
        DisplayIdentity = this.DisplayIdentity;
        CloudSidecars = this.CloudSidecars;
    }
}
