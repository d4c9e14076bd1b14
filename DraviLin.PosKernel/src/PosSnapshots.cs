namespace DraviLin.PosKernel;

using System.Collections.Immutable;
using System.Text.Json.Serialization;

/// <summary>Audit-visible snapshot of a chosen option inside an order line.</summary>
public sealed record PosOrderCreateSelectedOptionResult(
    string OptionGroupStableSyncId,
    string OptionGroupName,
    string OptionStableSyncId,
    string OptionName,
    decimal PriceDelta);

/// <summary>Audit-visible snapshot row produced by <c>PosOrderCreateWorkflow</c>.</summary>
public sealed record PosOrderCreateLineResult(
    Guid LineStableId,
    string ProductStableSyncId,
    string ProductName,
    string? VariantStableSyncId,
    string? VariantName,
    ImmutableArray<PosOrderCreateSelectedOptionResult> SelectedOptions,
    decimal Quantity,
    decimal UnitPrice,
    decimal OptionsExtraPerUnit,
    decimal ExtraChargePerUnit,
    decimal TotalPrice,
    decimal TaxAmount,
    decimal FinalAmount)
{
    /// <summary>Compatibility constructor; new code should include the full audit snapshot.</summary>
    public PosOrderCreateLineResult(
        Guid LineStableId,
        string ProductStableSyncId,
        decimal Quantity,
        decimal UnitPrice,
        decimal OptionsExtraPerUnit,
        decimal ExtraChargePerUnit,
        decimal TotalPrice,
        decimal TaxAmount,
        decimal FinalAmount)
        : this(
            LineStableId,
            ProductStableSyncId,
            string.Empty,
            null,
            null,
            ImmutableArray<PosOrderCreateSelectedOptionResult>.Empty,
            Quantity,
            UnitPrice,
            OptionsExtraPerUnit,
            ExtraChargePerUnit,
            TotalPrice,
            TaxAmount,
            FinalAmount)
    {
    }

    /// <summary>Optional, audit-only tax percentage.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? TaxPercentage { get; init; }
}

/// <summary>Side-effect intents emitted after a kernel decision.</summary>
public sealed record PosStockMovementIntent(
    string ProductStableSyncId,
    decimal QuantityDelta,
    string Reason,
    string? VariantStableSyncId = null);

/// <summary>Named auditable side effects.</summary>
public sealed record PosSideEffectIntent(string Kind, string TargetStableId);
