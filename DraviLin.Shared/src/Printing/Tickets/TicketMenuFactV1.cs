namespace DraviLin.Shared.Printing.Tickets;

/// <summary>
/// Menü kaydının küçük kimlik/rol sözleşmesi (anahtar, rol, ad).
/// </summary>
public sealed record TicketMenuFactV1(string Key, string Role, string Name)
{
    /// <summary>
    /// Role is compared ordinally, so only exact lowercase "header" or "part" match; "Header" gives
    /// false.
    /// </summary>
    public bool IsHeader => string.Equals(Role, "header", StringComparison.Ordinal);
    public bool IsPart => string.Equals(Role, "part", StringComparison.Ordinal);
}
