namespace DraviLin.Shared.Printing.Tickets;

/// <summary>
/// Fiş şablonu ayarları: kağıt genişliği 72/80 dışında 58 mm sayılır; yazı boyutu 4 ve 5 dışında
/// en küçük boyut adımına (0) düşer.
/// </summary>
public sealed record TicketTemplateV1(
    int PaperWidth,
    int FontSize,
    bool ShowVat,
    bool ShowAreaInfo,
    bool ForceRaster,
    string? HeaderText,
    string? FooterText,
    string? FooterText2,
    string? LogoUrl,
    bool ShowBusinessName,
    bool KitchenShowBusinessInfo,
    bool ShowFooterText,
    bool ShowFooterText2,
    string? TicketLayout)
{
    /// <summary>
    /// Any width other than 72 or 80, including 0 or 76, prints as 58 mm.
    /// </summary>
    public int PaperWidthMm => this.PaperWidth is 72 or 80 ? this.PaperWidth : 58;

    /// <summary>
    /// Font sizes 4 and 5 map to steps 1 and 2. Every other value, including larger ones, maps to
    /// step 0.
    /// </summary>
    public int SizeStep => this.FontSize switch
    {
        4 => 1,
        5 => 2,
        _ => 0,
    };
}
