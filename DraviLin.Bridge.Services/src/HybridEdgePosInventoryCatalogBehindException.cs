/*
 * Signals that the inventory lifecycle catalog trails the sales catalog, keeping the underlying
 * cause.
 */
namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosInventoryCatalogBehindException(Exception innerException)
    : InvalidOperationException(
        "The inventory lifecycle catalog is behind the sales catalog.",
        innerException);
