/*
 * Positional record for a low-stock entry about a product, with resolved and seen flags.
 */
namespace DraviLin.Shared.DTOs;

public record LowStockDto(
    long Id,
    int ProductId,
    string Name,
    int StockQuantity,
    DateTime CreatedAt,
    bool IsResolved,
    bool Seen);
