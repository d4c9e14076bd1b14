/*
 * Shapes kitchen-facing order items, each flattened with its order's details, chosen options and
 * menu grouping, plus the reply to marking items ready.
 */
namespace DraviLin.Shared.DTOs;

public class PendingKitchenItemDto
{
    public int Id { get; set; }
    public int? ProductId { get; set; }
    public string? ProductName { get; set; }
    public decimal Quantity { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Starts as an empty list, so an item with no options has an empty list rather than null.
    /// </summary>
    public List<KitchenItemOptionDto> Options { get; set; } = [];

    // Order information
    public int OrderId { get; set; }
    public DateTime OrderCreatedAt { get; set; }
    public string? OrderNotes { get; set; }
    public string? OrderType { get; set; }
    public string? TableName { get; set; }
    public bool IsTakeAway { get; set; }
    public string? CustomerName { get; set; }
    public string? OrderSource { get; set; }
    public DateTime CreatedAt { get; set; }

    // Group information
    public int? MenuId { get; set; }
    public int? MenuInstance { get; set; }
    public string? MenuName { get; set; }
    public decimal ExtraCharge { get; set; }
}

public class KitchenItemOptionDto
{
    public string? OptionName { get; set; }
    public decimal ExtraPrice { get; set; }
    public int ProductOptionId { get; set; }
}

public class MarkItemsReadyResponseDto
{
    public string Message { get; set; }
    public int ProcessedItemCount { get; set; }
    /// <summary>
    /// Nullable, unlike Options above, so readers must handle a null list as well as an empty one.
    /// </summary>
    public List<int>? InvalidItemIds { get; set; }
}
