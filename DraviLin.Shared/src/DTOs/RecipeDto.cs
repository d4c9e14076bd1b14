/*
 * Defines the data shapes for recipes and their ingredient lines: a read model with cost fields,
 * create and update inputs checked by data annotations, cost breakdown and profitability report
 * shapes, and request bodies for recurring subscriptions and token refresh. The create and update
 * shapes mirror each other, except that the update recipe has no ProductId and its lines add a
 * nullable Id and an IsActive flag. Most profit, margin and cost figures in the report shapes are
 * nullable decimals, so an absent value can be held as null instead of zero.
 */
using DraviLin.Shared.Models;

namespace DraviLin.Shared.DTOs;

public class RecipeDto
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to 1, so an instance built without a serving size never holds zero here.
    /// </summary>
    public int ServingSize { get; set; } = 1;
    public string? Instructions { get; set; }
    public int PrepTimeMinutes { get; set; }
    public decimal TotalCost { get; set; }
    public decimal CostPerServing { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Both flags default to true, so a recipe constructed without setting them reads as active and
    /// default.
    /// </summary>
    public bool IsDefault { get; set; } = true;
    /// <summary>
    /// Free-text version defaulting to "1.0"; the create and update shapes cap it at 20 characters.
    /// </summary>
    public string Version { get; set; } = "1.0";
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    
    // Include product name for display
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// Initialized to an empty list, so it is never null after construction and stays empty when a
    /// serializer finds no matching field.
    /// </summary>
    public List<RecipeIngredientDto> Ingredients { get; set; } = new();
}

/// <summary>
/// ProductId carries no annotation, so an omitted value arrives as 0 and passes model validation.
/// </summary>
public class CreateRecipeDto
{
    public int ProductId { get; set; }
    [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Tarif adı zorunludur")]
    [System.ComponentModel.DataAnnotations.MaxLength(200, ErrorMessage = "Tarif adı en fazla 200 karakter olabilir")]
    public string Name { get; set; } = string.Empty;
    [System.ComponentModel.DataAnnotations.MaxLength(1000)]
    public string? Description { get; set; }
    /// <summary>
    /// Inclusive range: 1 and 9999 pass, 0 or 10000 fail with the message below.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Range(1, 9999, ErrorMessage = "Porsiyon boyutu 1 ile 9,999 arasında olmalıdır")]
    public int ServingSize { get; set; } = 1;
    [System.ComponentModel.DataAnnotations.MaxLength(5000)]
    public string? Instructions { get; set; }
    /// <summary>
    /// Allows 0 to 1440 minutes, that is up to 24 hours (24 × 60 = 1440).
    /// </summary>
    [System.ComponentModel.DataAnnotations.Range(0, 1440)]
    public int PrepTimeMinutes { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; } = true;
    [System.ComponentModel.DataAnnotations.MaxLength(20)]
    public string Version { get; set; } = "1.0";
    public List<CreateRecipeIngredientDto> Ingredients { get; set; } = new();
}

/// <summary>
/// Carries no annotations of its own, so ids, quantity and display order are not range-checked
/// here; Type defaults to Normal.
/// </summary>
public class CreateRecipeIngredientDto
{
    public int IngredientId { get; set; }
    public int UnitId { get; set; }
    public decimal Quantity { get; set; }
    public string? Notes { get; set; }
    public int DisplayOrder { get; set; }
    public IngredientType Type { get; set; } = IngredientType.Normal;
}

public class UpdateRecipeDto
{
    [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "Tarif adı zorunludur")]
    [System.ComponentModel.DataAnnotations.MaxLength(200, ErrorMessage = "Tarif adı en fazla 200 karakter olabilir")]
    public string Name { get; set; } = string.Empty;
    [System.ComponentModel.DataAnnotations.MaxLength(1000)]
    public string? Description { get; set; }
    [System.ComponentModel.DataAnnotations.Range(1, 9999, ErrorMessage = "Porsiyon boyutu 1 ile 9,999 arasında olmalıdır")]
    public int ServingSize { get; set; } = 1;
    [System.ComponentModel.DataAnnotations.MaxLength(5000)]
    public string? Instructions { get; set; }
    [System.ComponentModel.DataAnnotations.Range(0, 1440)]
    public int PrepTimeMinutes { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; } = true;
    [System.ComponentModel.DataAnnotations.MaxLength(20)]
    public string Version { get; set; } = "1.0";
    public List<UpdateRecipeIngredientDto> Ingredients { get; set; } = new();
}

public class UpdateRecipeIngredientDto
{
    /// <summary>
    /// Nullable here, unlike the create line, so a line can be sent with or without an id.
    /// </summary>
    public int? Id { get; set; }
    public int IngredientId { get; set; }
    public int UnitId { get; set; }
    public decimal Quantity { get; set; }
    public string? Notes { get; set; }
    public int DisplayOrder { get; set; }
    public IngredientType Type { get; set; } = IngredientType.Normal;
    /// <summary>
    /// Defaults to true, so a line sent without this flag reads as active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Pairs the recipe-level totals with one breakdown entry per ingredient.
/// </summary>
public class RecipeCostCalculationDto
{
    public decimal TotalCost { get; set; }
    public decimal CostPerServing { get; set; }
    public List<IngredientCostBreakdownDto> CostBreakdown { get; set; } = new();
}

/// <summary>
/// Holds both a Quantity and a QuantityUsed, and both a Unit and a UnitSymbol, as separate fields;
/// nothing here derives one from the other.
/// </summary>
public class IngredientCostBreakdownDto
{
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = string.Empty;
    public string UnitSymbol { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal QuantityUsed { get; set; }
    public decimal CostPerUnit { get; set; }
    public decimal TotalCost { get; set; }
    public decimal PercentageOfRecipeCost { get; set; }
    public IngredientType Type { get; set; } = IngredientType.Normal;
}

public class IngredientUsageReportDto
{
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = string.Empty;
    public string UnitSymbol { get; set; } = string.Empty;
    public decimal TotalUsed { get; set; }
    public decimal TotalCost { get; set; }
    public int TimesUsed { get; set; }
    public decimal AverageUsagePerOrder { get; set; }
    public decimal CurrentStock { get; set; }
    public decimal StockValue { get; set; }
}

/// <summary>
/// Price and order totals are plain decimals, while the margin, profit, net revenue and total cost
/// figures are nullable.
/// </summary>
public class RecipeCostAnalysisDto
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int RecipeId { get; set; }
    public string RecipeName { get; set; } = string.Empty;
    public decimal RecipeCost { get; set; }
    public decimal CostPerServing { get; set; }
    public decimal ProductPrice { get; set; }
    public decimal? ProfitMargin { get; set; }
    public decimal? ProfitPercentage { get; set; }
    public decimal TotalOrdered { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal? NetRevenue { get; set; }
    public decimal? TotalCost { get; set; }
    public decimal? TotalProfit { get; set; }
    public List<IngredientCostBreakdownDto> IngredientBreakdown { get; set; } = new();
}

public class RecipeProfitabilityDto
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int RecipeId { get; set; }
    public string RecipeName { get; set; } = string.Empty;
    public decimal? SalesPrice { get; set; }
    public decimal? RecipeCost { get; set; }
    public decimal? ProfitPerUnit { get; set; }
    public decimal? ProfitMarginPercentage { get; set; }
    public decimal UnitsSold { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal? NetRevenue { get; set; }
    public decimal? TotalCost { get; set; }
    public decimal? TotalProfit { get; set; }
    public decimal MarketSharePercentage { get; set; }
    /// <summary>
    /// Nullable, so a row can carry no rating at all.
    /// </summary>
    public ProfitabilityRating? Rating { get; set; }
}

public class IngredientCostTrendDto
{
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public decimal CostPerUnit { get; set; }
    public decimal QuantityUsed { get; set; }
    public decimal TotalCost { get; set; }
    public int UsageCount { get; set; }
    public decimal CostVariationPercentage { get; set; }
}

public class RecipePerformanceSummaryDto
{
    public DateTime ReportDate { get; set; }
    public int TotalRecipes { get; set; }
    public int ActiveRecipes { get; set; }
    public decimal TotalRecipeCosts { get; set; }
    public decimal AverageRecipeCost { get; set; }
    /// <summary>
    /// Both default to new empty instances instead of null, so if never assigned they read as
    /// ProductId 0 with empty names.
    /// </summary>
    public RecipeProfitabilityDto MostProfitableRecipe { get; set; } = new();
    public RecipeProfitabilityDto LeastProfitableRecipe { get; set; } = new();
    public decimal TotalRevenue { get; set; }
    public decimal? NetRevenue { get; set; }
    public decimal TotalProfit { get; set; }
    public decimal OverallProfitMargin { get; set; }
    public List<TopIngredientUsageDto> TopUsedIngredients { get; set; } = new();
}

/// <summary>
/// Quantity defaults to 1 and FrequencyDays to 30; PetRecordId is the only optional id.
/// </summary>
public class CreateRecurringSubscriptionDto
{
    public int CustomerId { get; set; }
    public int? PetRecordId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; } = 1;
    public int FrequencyDays { get; set; } = 30;
    public string? Notes { get; set; }
}

/// <summary>
/// Every field is nullable, so a request may omit any of them; Status is free text with no
/// annotation.
/// </summary>
public class UpdateRecurringSubscriptionDto
{
    public int? PetRecordId { get; set; }
    public int? ProductId { get; set; }
    public int? Quantity { get; set; }
    public int? FrequencyDays { get; set; }
    public string? Status { get; set; }
    public string? Notes { get; set; }
}

public class RefreshTokenRequestDto
{
    public string RefreshToken { get; set; }
}
