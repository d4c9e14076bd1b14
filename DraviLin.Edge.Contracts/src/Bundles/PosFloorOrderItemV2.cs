/*
 * Wraps a version 1 sale line and adds a line version, a returned quantity, a required stock
 * reversal proof, and optional complimentary evidence, tax rate, hold flag and fire time. Both
 * public constructors end in the validating constructor. The JSON constructor first builds a V1
 * item from the flat fields and passes it on. Checks run in order: source, version, returned
 * quantity, proof and its binding to the item identity, complimentary, tax, then hold and fire
 * time, and the first failure throws. ToV1 hands back the wrapped V1 item.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Version 2 sale line carrying the stock reversal accepted by the floor.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOrderItemV2
{
    /// <summary>
    /// The wrapped V1 item; the shared properties are copied from it, so they always match what
    /// ToV1 returns.
    /// </summary>
    private readonly PosFloorOrderItemV1 _source;

    /// <summary>Creates a V2 order item at version 1 with nothing returned.</summary>
    public PosFloorOrderItemV2(
        PosFloorOrderItemV1 source,
        PosFloorStockReversalProofV1 stockReversalProof)
        : this(source, version: 1, returnedQuantity: 0m, stockReversalProof)
    {
    }

    /// <summary>Creates a V2 order item with an explicit version and returned quantity.</summary>
    public PosFloorOrderItemV2(
        PosFloorOrderItemV1 source,
        long version,
        decimal returnedQuantity,
        PosFloorStockReversalProofV1 stockReversalProof,
        PosFloorOrderItemComplimentaryV1? complimentary = null,
        decimal? taxPercentage = null,
        bool isHeld = false,
        DateTimeOffset? firedAtUtc = null)
    {
        // Checked first because every later check reads _source.
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // The message asks for an incrementable version, so the top value is excluded as well as
        // zero and negatives: version + 1 on long.MaxValue would overflow. Version 5 passes; 0 and
        // -1 throw.
        if (version <= 0 || version == long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(version),
                "The order-item version must be positive and incrementable.");
        }

        // Allows 0 up to the item's Quantity, with at most three decimal places. With Quantity 2,
        // 1.5 passes, 2.001 fails the bound, and 0.1234 fails because rounding gives 0.123.
        if (returnedQuantity < 0
            || returnedQuantity > _source.Quantity
            || decimal.Round(returnedQuantity, 3) != returnedQuantity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(returnedQuantity),
                "Returned quantity must be an exact bounded item quantity.");
        }

        // The proof must be non-null before ValidateDirectBinding reads its Kind and Entries.
        StockReversalProof = stockReversalProof
            ?? throw new ArgumentNullException(nameof(stockReversalProof));
        ValidateDirectBinding(_source, StockReversalProof);
        // Shared fields are copied verbatim from the source. Only Version, ReturnedQuantity and
        // the trailing optional values come from the arguments.
        SyncId = _source.SyncId;
        Version = version;
        ProductSyncId = _source.ProductSyncId;
        MenuSyncId = _source.MenuSyncId;
        MenuItemSyncId = _source.MenuItemSyncId;
        MenuItemInstanceIndex = _source.MenuItemInstanceIndex;
        MenuInstance = _source.MenuInstance;
        MenuItemSelectionType = _source.MenuItemSelectionType;
        MenuChoiceGroupName = _source.MenuChoiceGroupName;
        VariantSyncId = _source.VariantSyncId;
        DisplayName = _source.DisplayName;
        UnitPrice = _source.UnitPrice;
        Quantity = _source.Quantity;
        ReturnedQuantity = returnedQuantity;
        QuantityPaid = _source.QuantityPaid;
        TotalPrice = _source.TotalPrice;
        ExtraCharge = _source.ExtraCharge;
        Status = _source.Status;
        PreparationStatus = _source.PreparationStatus;
        IsPreparationWorkflowBypassed = _source.IsPreparationWorkflowBypassed;
        Notes = _source.Notes;
        CreatedAtUtc = _source.CreatedAtUtc;
        Options = _source.Options;
        Complimentary = complimentary;
        // Complimentary evidence is validated against the V1 source only when one is given; a null
        // skips the call.
        complimentary?.ValidateFor(_source);
        // A null rate is allowed. Otherwise the rate must be from 0 to 100 with at most two
        // decimals: 18 and 8.25 pass, while 100.5 and 8.125 throw.
        if (taxPercentage is { } value
            && (value < 0m || value > 100m || decimal.Round(value, 2) != value))
        {
            throw new ArgumentOutOfRangeException(
                nameof(taxPercentage),
                "An order-item KDV rate must be an exact percentage from 0 to 100.");
        }

        TaxPercentage = taxPercentage;
        // A fire time is accepted only on a held line and only with a zero offset. Held with
        // +00:00 passes, held with +03:00 throws, and any fire time on a line that is not held
        // throws. A held line may still have no fire time.
        if (firedAtUtc is { } heldAt
            && (!isHeld || heldAt.Offset != TimeSpan.Zero))
        {
            throw new ArgumentException(
                "Only a held order line has an explicit UTC fire time.",
                nameof(firedAtUtc));
        }

        IsHeld = isHeld;
        FiredAtUtc = firedAtUtc;
    }

    /// <summary>JSON constructor; unmapped members are rejected.</summary>
    [JsonConstructor]
    public PosFloorOrderItemV2(
        string syncId,
        string productSyncId,
        string menuSyncId,
        string variantSyncId,
        string displayName,
        decimal unitPrice,
        decimal quantity,
        decimal returnedQuantity,
        decimal quantityPaid,
        decimal totalPrice,
        decimal extraCharge,
        string status,
        string preparationStatus,
        bool isPreparationWorkflowBypassed,
        long version,
        string notes,
        DateTimeOffset createdAtUtc,
        System.Collections.Immutable.ImmutableArray<PosFloorOrderItemOptionV1> options,
        PosFloorStockReversalProofV1 stockReversalProof,
        string? menuItemSyncId = null,
        int? menuItemInstanceIndex = null,
        int? menuInstance = null,
        string? menuItemSelectionType = null,
        string? menuChoiceGroupName = null,
        PosFloorOrderItemComplimentaryV1? complimentary = null,
        decimal? taxPercentage = null,
        bool isHeld = false,
        DateTimeOffset? firedAtUtc = null)
        : this(
            new PosFloorOrderItemV1(
                syncId,
                productSyncId,
                menuSyncId,
                variantSyncId,
                displayName,
                unitPrice,
                quantity,
                quantityPaid,
                totalPrice,
                extraCharge,
                status,
                preparationStatus,
                isPreparationWorkflowBypassed,
                notes,
                createdAtUtc,
                options,
                menuItemSyncId,
                menuItemInstanceIndex,
                menuInstance,
                menuItemSelectionType,
                menuChoiceGroupName),
            version,
            returnedQuantity,
            stockReversalProof,
            complimentary,
            taxPercentage,
            isHeld,
            firedAtUtc)
    {
    }

    /// <summary>
    /// Each property below is set once in the validating constructor and never changes afterward.
    /// </summary>
    public string SyncId { get; }

    public long Version { get; }

    public string? ProductSyncId { get; }

    public string MenuSyncId { get; }

    public string? MenuItemSyncId { get; }

    public int? MenuItemInstanceIndex { get; }

    public int? MenuInstance { get; }

    public string? MenuItemSelectionType { get; }

    public string? MenuChoiceGroupName { get; }

    public string? VariantSyncId { get; }

    public string DisplayName { get; }

    public decimal UnitPrice { get; }

    public decimal Quantity { get; }

    /// <summary>
    /// Always between 0 and Quantity, as enforced in the constructor.
    /// </summary>
    public decimal ReturnedQuantity { get; }

    public decimal QuantityPaid { get; }

    public decimal TotalPrice { get; }

    public decimal ExtraCharge { get; }

    public string Status { get; }

    public string PreparationStatus { get; }

    public bool IsPreparationWorkflowBypassed { get; }

    public string Notes { get; }

    public DateTimeOffset CreatedAtUtc { get; }

    [JsonInclude]
    public System.Collections.Immutable.ImmutableArray<PosFloorOrderItemOptionV1> Options { get; }

    /// <summary>Stock reversal proof bound to this order line.</summary>
    [JsonInclude, JsonRequired]
    public PosFloorStockReversalProofV1 StockReversalProof { get; private init; }

    /// <summary>Optional zero-price campaign evidence for this accepted order line.</summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PosFloorOrderItemComplimentaryV1? Complimentary { get; private init; }

    /// <summary>Optional KDV rate of this order line, as an exact percentage.</summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? TaxPercentage { get; private init; }

    /// <summary>Whether the order line is held.</summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsHeld { get; private init; }

    /// <summary>UTC fire time for the held line.</summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? FiredAtUtc { get; private init; }

    /// <summary>
    /// Returns the same wrapped V1 instance rather than rebuilding it. The V2-only values (version,
    /// returned quantity, proof, complimentary, tax, hold and fire time) are therefore not carried.
    /// </summary>
    internal PosFloorOrderItemV1 ToV1() => _source;

    /// <summary>
    /// Binds a "direct" or "composite" proof to the sale-time product or variant of the source.
    /// Proofs of any other kind return without a binding check.
    /// </summary>
    private static void ValidateDirectBinding(
        PosFloorOrderItemV1 source,
        PosFloorStockReversalProofV1 proof)
    {
        if (proof.Kind is not "direct" and not "composite")
        {
            return;
        }

        var directEntries = proof.Entries
            .Where(static entry => entry.TargetKind is "product" or "variant")
            .ToArray();
        // Only entries targeting "product" or "variant" are counted; entries of other target kinds
        // are ignored. No such entry, or two of them, both throw. A composite proof with one
        // product entry plus entries of other kinds passes this step.
        if (directEntries.Length != 1)
        {
            throw new ArgumentException(
                "A direct stock-reversal proof must contain one direct entry.",
                nameof(proof));
        }

        var entry = directEntries[0];
        // A product entry must match the source's ProductSyncId, and a variant entry its
        // VariantSyncId. The comparison is ordinal and case-sensitive, so "Abc" does not match
        // "abc". A null id on the source never matches.
        var productMatches = entry.TargetKind == "product"
            && source.ProductSyncId is not null
            && string.Equals(
                entry.TargetSyncId,
                source.ProductSyncId,
                StringComparison.Ordinal);
        var variantMatches = entry.TargetKind == "variant"
            && source.VariantSyncId is not null
            && string.Equals(
                entry.TargetSyncId,
                source.VariantSyncId,
                StringComparison.Ordinal);
        // Neither kind matched, so the proof names some other item and construction fails.
        if (!productMatches && !variantMatches)
        {
            throw new ArgumentException(
                "The direct stock-reversal proof is not bound to the sale-time item identity.",
                nameof(proof));
        }
    }
}
