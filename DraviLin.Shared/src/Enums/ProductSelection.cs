namespace DraviLin.Shared.Enums;

// Where a product is offered (POS, QR menu or both) and whether stock is tracked.
public enum ProductSelection
{
    /// <summary>
    /// The WithStock values add stock tracking on top of PosOnly and Both. There is no QR-only
    /// value with stock.
    /// </summary>
    PosOnly = 1,
    QrMenuOnly = 2,
    Both = 3,
    PosWithStock = 4,
    BothWithStock = 5
}
