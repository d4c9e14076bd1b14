/*
 * Immutable records describe one customer order-history line, holding a product or variant with
 * quantity, notes, optional menu details and its chosen options.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Record equality compares Options by list reference, so two items with equal option contents in
/// separate lists are unequal.
/// </summary>
public sealed record HybridEdgeLocalCurrentCustomerOrderHistoryItemV1(
    int? ProductId,
    string? ProductStableSyncId,
    int? ProductVariantId,
    string? ProductVariantStableSyncId,
    string ProductName,
    string VariantName,
    decimal Quantity,
    string Notes,
    int? MenuId,
    string? MenuStableSyncId,
    int? MenuInstance,
    string? MenuName,
    IReadOnlyList<HybridEdgeLocalCurrentCustomerOrderHistoryOptionV1> Options
);

/// <summary>
/// Unlike item references, option identifiers here are non-nullable.
/// </summary>
public sealed record HybridEdgeLocalCurrentCustomerOrderHistoryOptionV1(
    int ProductOptionId,
    string ProductOptionStableSyncId,
    string OptionName
);
