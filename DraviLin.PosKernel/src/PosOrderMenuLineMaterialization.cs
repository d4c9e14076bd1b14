/*
 * Carries the menu context of an order line; Normal is one shared instance with no menu, no menu
 * item and zero extra charge.
 */
namespace DraviLin.PosKernel;

internal sealed record PosOrderMenuLineMaterialization(
    PosOrderMenuLineKind Kind,
    PosCatalogMenuSnapshot? Menu,
    PosCatalogMenuItemSnapshot? MenuItem,
    decimal CatalogExtraCharge)
{
    internal static PosOrderMenuLineMaterialization Normal { get; } =
        new(PosOrderMenuLineKind.Normal, null, null, decimal.Zero);
}
