namespace DraviLin.Shared.DTOs;

/// <summary>
/// Ürün sırasını değiştirme isteği
/// </summary>
public class ProductReorderRequest
{
    public int CategoryId { get; set; }
    /// <summary>
    /// No base is shown, so it is unclear whether positions start at 0 or 1.
    /// </summary>
    public int TargetPosition { get; set; }
    public bool IncludeInactive { get; set; } = false;
}

/// <summary>
/// Ürün sıra güncelleme bilgisi
/// </summary>
public class ProductOrderUpdate
{
    public int ProductId { get; set; }
    /// <summary>
    /// The new sort value for one product; a reorder can produce a list of these.
    /// </summary>
    public int Order { get; set; }
}
