/*
 * Fixes the request keys and page sizes for the daily stock and recipe reads, where each key is an
 * HTTP method followed by a path and query. Several resources have both a default key and a
 * first-page key whose query carries the matching page size. Detail and ingredient-movement keys
 * are built from positive integer ids formatted with the invariant culture, so the same id always
 * yields the same key text.
 */
namespace DraviLin.Edge.Contracts.Bundles;

public static class PosStockRecipeDailyReadContractV1
{
    public const string IngredientsUnitsKey = "GET /api/v1/ingredients/units";
    public const string PurchaseReceiptsKey = "GET /api/v1/inventory/purchase-receipts";
    public const int ProductMovementsPageSize = 100;
    public const int RecipesPageSize = 10;
    public const int RecipesCompleteListMaximum = 1_000;
    public const int WastePageSize = 20;
    public const int PurchaseOrdersPageSize = 20;
    public const int CountSessionsPageSize = 20;
    public const int LowStockNotificationsLimit = 200;
    public const int IngredientMovementLimit = 50;
    public const int MaximumIngredientMovementLookups = 8;
    public const string ProductMovementsDefaultKey = "GET /api/v1/inventory/movements";
    /// <summary>
    /// The page size in this literal is written out rather than taken from
    /// ProductMovementsPageSize, so the two must be changed together; the same holds for the other
    /// page keys.
    /// </summary>
    public const string ProductMovementsPageKey =
        "GET /api/v1/inventory/movements?page=1&pageSize=100";
    public const string RecipesDefaultKey = "GET /api/v1/recipes";
    public const string RecipesPageKey = "GET /api/v1/recipes?page=1&pageSize=10";
    public const string WasteDefaultKey = "GET /api/v1/waste";
    public const string WastePageKey = "GET /api/v1/waste?page=1&pageSize=20";
    public const string ActiveSuppliersKey = "GET /api/v1/suppliers?activeOnly=true";
    public const string PurchaseOrdersDefaultKey = "GET /api/v1/purchase-orders";
    public const string PurchaseOrdersPageKey =
        "GET /api/v1/purchase-orders?page=1&pageSize=20";
    public const string CountSessionsDefaultKey = "GET /api/v1/inventory/count-sessions";
    public const string CountSessionsPageKey =
        "GET /api/v1/inventory/count-sessions?page=1&pageSize=20";
    public const string LowStockNotificationsKey = "GET /api/v1/stock-notifications";

    /// <summary>
    /// For example, RecipeDetailKey(42) gives "GET /api/v1/recipes/42", while 0 or a negative id
    /// throws.
    /// </summary>
    public static string RecipeDetailKey(int recipeId)
        => "GET /api/v1/recipes/" + PositiveId(recipeId);

    public static string PurchaseOrderDetailKey(int purchaseOrderId)
        => "GET /api/v1/purchase-orders/" + PositiveId(purchaseOrderId);

    public static string CountSessionDetailKey(int sessionId)
        => "GET /api/v1/inventory/count-sessions/" + PositiveId(sessionId);

    public static string IngredientMovementsDefaultKey(int ingredientId)
        => "GET /api/v1/ingredients/" + PositiveId(ingredientId) + "/movements";

    /// <summary>
    /// For example, IngredientMovementsLimitedKey(7) gives "GET
    /// /api/v1/ingredients/7/movements?limit=50".
    /// </summary>
    public static string IngredientMovementsLimitedKey(int ingredientId) =>
        "GET /api/v1/ingredients/" + PositiveId(ingredientId) + "/movements?limit=" +
        IngredientMovementLimit.ToString(
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The exception names the parameter "value" rather than the caller's argument, and formatting
    /// with the invariant culture keeps the key text independent of the current culture.
    /// </summary>
    private static string PositiveId(int value)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
