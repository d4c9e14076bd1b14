/*
 * Immutable records group caller identity, version stamps, operation keys and a business policy of
 * module flags, currency and tax defaults.
 */
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

/// <summary>
/// JSON serialization leaves out UserScopeSha256 when it is null and RoleVersion when it is zero,
/// so contexts without them produce no such keys.
/// </summary>
public sealed record PosKernelExecutionContext(
    int BusinessId,
    string BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string EngineVersion,
    string ContractVersion,
    string SnapshotVersion,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    PosKernelBusinessPolicy Policy,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UserScopeSha256 = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long RoleVersion = 0);

/// <summary>
/// Omitted arguments give 10 percent tax on prices that exclude it, with stock enabled;
/// ProductTaxRates is left out of JSON while false.
/// </summary>
public sealed record PosKernelBusinessPolicy(
    bool PosModuleEnabled,
    bool AllowDineIn,
    bool AllowTakeAway,
    bool AllowDelivery,
    bool KitchenModuleEnabled,
    bool DeliveryModuleEnabled,
    string CurrencyCode,
    decimal DefaultTaxPercentage = 10m,
    bool TaxIncludedInPrices = false,
    bool StockModuleEnabled = true,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool ProductTaxRates = false);
