/*
 * Immutable record holding one added order item line: its product, variant, selected options,
 * quantity, pricing, status and creation time, for JSON serialization.
 */
namespace DraviLin.PosKernel;

using System.Collections.Immutable;
using System.Text.Json.Serialization;

/// <summary>
/// Callers may leave out the three trailing parameters. In JSON output, ExtraChargePerUnit is
/// omitted at 0, TaxPercentage at null, and IsHeld at false.
/// </summary>
public sealed record PosOrderItemAddLineResult(
    string OrderItemStableSyncId,
    string ProductStableSyncId,
    string ProductName,
    string VariantStableSyncId,
    string VariantName,
    ImmutableArray<PosOrderCreateSelectedOptionResult> SelectedOptions,
    decimal Quantity,
    decimal UnitPrice,
    decimal OptionsExtraPerUnit,
    decimal TotalPrice,
    string Status,
    string PreparationStatus,
    bool IsPreparationWorkflowBypassed,
    DateTimeOffset CreatedAtUtc,
    string Notes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    decimal ExtraChargePerUnit = 0m,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TaxPercentage = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool IsHeld = false);
