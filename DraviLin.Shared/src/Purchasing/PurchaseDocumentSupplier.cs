/*
 * Pairs a supplier identifier with its display name.
 */
namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentSupplier(Guid Id, string Name);
