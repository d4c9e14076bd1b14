using System.Collections.Immutable;

namespace DraviLin.Shared.Printing.Tickets;

/// <summary>
/// Bir ticket satırının anlık görüntüsü. Miktar 0 veya durum Cancelled ise satır adisyonda
/// atlanır (`SkippedOnAdisyon`).
/// </summary>
public sealed record TicketItemV1(
    int Index,
    string Name,
    decimal Quantity,
    string Notes,
    ImmutableArray<TicketOptionV1> Options,
    decimal UnitPrice,
    decimal ExtraCharge,
    decimal Total,
    decimal? TaxPercentage,
    string Reason,
    string Status,
    TicketMenuFactV1 Menu,
    string? Mark = null)
{
    /// <summary>
    /// Cancelled status matches in any letter case, unlike menu roles; quantity zero also skips the
    /// line.
    /// </summary>
    public bool SkippedOnAdisyon =>
        Quantity == 0m || string.Equals(Status, "Cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Extras and surcharge are per unit: price 10, options 2+1, surcharge 0.5, quantity 2 gives
    /// 27. Default Options throws.
    /// </summary>
    public decimal Amount => (UnitPrice + Options.Sum(option => option.ExtraPrice) + ExtraCharge) * Quantity;
}

/// <summary>Ödeme satırı (yöntem -> tutar).</summary>
public sealed record TicketPaymentV1(string Method, decimal Amount);
