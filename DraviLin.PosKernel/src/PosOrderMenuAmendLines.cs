using System.Collections.Immutable;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>Amend satırı çıktısı — menü başlığı.</summary>
public sealed record PosOrderMenuAmendHeaderLineResult(
    string OrderItemStableSyncId,
    string MenuName,
    decimal TotalPrice,
    string Status,
    string PreparationStatus,
    bool IsPreparationWorkflowBypassed,
    DateTimeOffset CreatedAtUtc);

/// <summary>Amend satırı çıktısı — tek yemek.</summary>
public sealed record PosOrderMenuAmendAddedLineResult(
    string OrderItemStableSyncId,
    string ProductStableSyncId,
    string ProductName,
    ImmutableArray<PosOrderCreateSelectedOptionResult> SelectedOptions,
    decimal OptionsExtraPerUnit,
    decimal ChoicePriceDifference,
    decimal ManualExtraCharge,
    decimal ExtraChargePerUnit,
    decimal TotalPrice,
    string Status,
    string PreparationStatus,
    bool IsPreparationWorkflowBypassed,
    DateTimeOffset CreatedAtUtc);
