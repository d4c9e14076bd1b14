/*
 * Immutable records that bundle purchase cost inputs and describe computed cost rows along with
 * their components.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseCostContext(
    IReadOnlyList<PurchaseCostHistory> History,
    IReadOnlyList<PurchaseCostRecipe> Recipes,
    IReadOnlyList<PurchaseCostSale> Sales,
    bool HistoryTruncated);

/// <summary>
/// All three numeric fields are nullable, so a component can be listed by its name alone.
/// </summary>
public sealed record PurchaseCostComponentResult(
    string Name,
    decimal? Quantity,
    decimal? UnitCost,
    decimal? Cost);

/// <summary>
/// The nullable numbers let a row exist without a cost, price or margin. Issue and the document
/// fields are also optional. Components is not nullable, but it can be empty.
/// </summary>
public sealed record PurchaseCostRow(
    string Kind,
    Guid Id,
    string Name,
    string? Unit,
    decimal? PreviousCost,
    decimal? CurrentCost,
    decimal? ChangePercent,
    decimal? NetSalePrice,
    decimal? GrossMarginPercent,
    string? Issue,
    Guid? DocumentId,
    string? DocumentNumber,
    IReadOnlyList<PurchaseCostComponentResult> Components);
