namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// QR müşteri siparişinin yönetici onayı öncesi veya redde uğramadan kalan durumu.
/// </summary>
public sealed record QrHeldOrderStatusResponse(
    bool Held,
    Guid HoldId,
    string Status,
    DateTime ExpiresAt,
    int? OrderId,
    string Message);
