/*
 * Declares two immutable records: one holding per-component inventory availability data with
 * ledger details, and one holding a product/variant-level view with an optional orderable
 * quantity.
 */
using DraviLin.Shared;
using Microsoft.Data.Sqlite;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The property attribute makes System.Text.Json write LedgerRevision as a quoted string, so a
/// revision of 42 serializes as "42" rather than as a bare number.
/// </summary>
internal sealed record HybridEdgePosInventoryAvailabilityComponentFact(
    string ComponentKeySha256,
    string ComponentStableSyncId,
    string Source,
    string SourceStableSyncId,
    string ProductStableSyncId,
    string VariantStableSyncId,
    string OptionStableSyncId,
    string RecipeStableSyncId,
    string InventoryItemKind,
    string InventoryItemStableSyncId,
    string BaseUnitStableSyncId,
    decimal BaseQuantityPerOrderUnit,
    bool StockTrackingEnabled,
    bool IsExplicitlySoldOut,
    decimal OnHandBaseQuantity,
    decimal OtherReservedBaseQuantity,
    decimal AvailableToSellBaseQuantity,
    [property: JsonNumberHandling(JsonNumberHandling.WriteAsString)] long LedgerRevision,
    string LedgerDigestSha256);

/// <summary>
/// AvailableOrderQuantity is nullable, so readers must handle a missing value; record equality
/// compares all five fields by value.
/// </summary>
internal sealed record HybridEdgePosInventoryAvailabilityPresentation(
    string ProductStableSyncId,
    string VariantStableSyncId,
    decimal? AvailableOrderQuantity,
    bool IsActive,
    bool IsExplicitlySoldOut);
