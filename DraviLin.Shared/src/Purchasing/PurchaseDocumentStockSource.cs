/*
 * Holds one stock source as the purchase preview reads it: identity, name, unit, current quantity
 * and cost, plus flags about tracking, recipes and variants. The explicit constructor and the
 * matching Deconstruct give positional construction and deconstruction in the same fourteen-member
 * order, and the init-only properties allow `with` copies; as a sealed record, equality compares
 * all fourteen values.
 */
namespace DraviLin.Shared.Purchasing
{
    public sealed record PurchaseDocumentStockSource
    {
        public PurchaseStockKind Kind { get; init; }
        public Guid Id { get; init; }
        public string Name { get; init; }
        /// <summary>
        /// Nullable; the preview compares it with a line's base unit and reports stock_unit_changed
        /// when they differ.
        /// </summary>
        public Guid? UnitId { get; init; }
        public string UnitSymbol { get; init; }
        /// <summary>
        /// Starting balance for the preview's projection, which flags stock_quantity_invalid for
        /// values outside plus or minus 999999999.999.
        /// </summary>
        public decimal StockQuantity { get; init; }
        /// <summary>
        /// Null when no cost is known; the preview passes it along next to the newly calculated
        /// base unit cost.
        /// </summary>
        public decimal? UnitCost { get; init; }
        public bool IsActive { get; init; }
        public bool StockTrackingEnabled { get; init; }
        public bool HasRecipe { get; init; }
        public bool HasVariants { get; init; }
        public bool HasSharedVariantStock { get; init; }
        /// <summary>
        /// A nullable bool, so null is a separate state from false.
        /// </summary>
        public bool? UsesProductStock { get; init; }
        public Guid? ParentProductId { get; init; }

        /// <summary>
        /// The last five parameters are optional, so a source with no recipe, variants or parent
        /// can be built from the first nine.
        /// </summary>
        public PurchaseDocumentStockSource(
            PurchaseStockKind Kind,
            Guid Id,
            string Name,
            Guid? UnitId,
            string UnitSymbol,
            decimal StockQuantity,
            decimal? UnitCost,
            bool IsActive,
            bool StockTrackingEnabled,
            bool HasRecipe = false,
            bool HasVariants = false,
            bool HasSharedVariantStock = false,
            bool? UsesProductStock = default,
            Guid? ParentProductId = default)
        {
            this.Kind = Kind;
            this.Id = Id;
            this.Name = Name;
            this.UnitId = UnitId;
            this.UnitSymbol = UnitSymbol;
            this.StockQuantity = StockQuantity;
            this.UnitCost = UnitCost;
            this.IsActive = IsActive;
            this.StockTrackingEnabled = StockTrackingEnabled;
            this.HasRecipe = HasRecipe;
            this.HasVariants = HasVariants;
            this.HasSharedVariantStock = HasSharedVariantStock;
            this.UsesProductStock = UsesProductStock;
            this.ParentProductId = ParentProductId;
        }

        /// <summary>
        /// The out parameters follow the constructor's order, so positional patterns line up with
        /// the construction arguments.
        /// </summary>
        public void Deconstruct(
            out PurchaseStockKind Kind,
            out Guid Id,
            out string Name,
            out Guid? UnitId,
            out string UnitSymbol,
            out decimal StockQuantity,
            out decimal? UnitCost,
            out bool IsActive,
            out bool StockTrackingEnabled,
            out bool HasRecipe,
            out bool HasVariants,
            out bool HasSharedVariantStock,
            out bool? UsesProductStock,
            out Guid? ParentProductId)
        {
            Kind = this.Kind;
            Id = this.Id;
            Name = this.Name;
            UnitId = this.UnitId;
            UnitSymbol = this.UnitSymbol;
            StockQuantity = this.StockQuantity;
            UnitCost = this.UnitCost;
            IsActive = this.IsActive;
            StockTrackingEnabled = this.StockTrackingEnabled;
            HasRecipe = this.HasRecipe;
            HasVariants = this.HasVariants;
            HasSharedVariantStock = this.HasSharedVariantStock;
            UsesProductStock = this.UsesProductStock;
            ParentProductId = this.ParentProductId;
        }
    }
}
