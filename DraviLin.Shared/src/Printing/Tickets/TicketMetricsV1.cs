namespace DraviLin.Shared.Printing.Tickets;

/// <summary>
/// Dot sizes of one paper width and size step at 8 dots per mm: the printable width, the font
/// pixel sizes and the spacing that the line builder and the layout engine share.
/// </summary>
public sealed record TicketMetricsV1
{
    private TicketMetricsV1(int paperWidthMm, int widthDots, int t)
    {
        PaperWidthMm = paperWidthMm;
        WidthDots = widthDots;
        T = t;
        P = Round(1.15m * t);
        N = Round(1.5m * t);
        Biz = Round(1.35m * t);
        Title = Round(1.5m * t);
        M = Round(2m * t);
    }

    public int PaperWidthMm { get; }

    /// <summary>Printable raster width: 384, 512 or 576 dots for 58, 72 or 80 mm paper.</summary>
    public int WidthDots { get; }

    /// <summary>Text column between the 10-dot margins on either side.</summary>
    public int TextWidth => WidthDots - 20;

    /// <summary>Body text size.</summary>
    public int T { get; }

    /// <summary>Product line size.</summary>
    public int P { get; }

    /// <summary>Order number size.</summary>
    public int N { get; }

    /// <summary>Business name size.</summary>
    public int Biz { get; }

    public int Title { get; }

    /// <summary>Largest table band size.</summary>
    public int M { get; }

    public int RuleMargin => Round(0.4m * T);

    public int BandPadding => Round(0.3m * T);

    public int GapBeforeProduct => Round(0.3m * T);

    public int Indent1 => T;

    public int Indent2 => 2 * T;

    /// <summary>
    /// Widths other than 72 and 80 mm print as 58 mm; size steps 1 and 2 scale the body size by
    /// 1.2 and 1.4, any other step keeps it.
    /// </summary>
    public static TicketMetricsV1 For(int paperWidthMm, int sizeStep)
    {
        var (width, dots, body) = paperWidthMm switch
        {
            80 => (80, 576, 24),
            72 => (72, 512, 22),
            _ => (58, 384, 20),
        };
        var scale = sizeStep switch { 1 => 1.2m, 2 => 1.4m, _ => 1m };
        return new TicketMetricsV1(width, dots, Round(body * scale));
    }

    public int Px(TicketFontV1 font) => font switch
    {
        TicketFontV1.P => P,
        TicketFontV1.N => N,
        TicketFontV1.Biz => Biz,
        TicketFontV1.Title => Title,
        TicketFontV1.M => M,
        _ => T,
    };

    /// <summary>Distance from a line's top to its baseline: the Arial ascent, 1854 of 2048 units.</summary>
    public static int BaselineOffset(int px) => Round(px * 1854m / TicketArialWidthsV1.UnitsPerEm);

    /// <summary>Height of one text line: Arial ascent, descent and line gap, 2355 of 2048 units.</summary>
    public static int LineBox(int px) => Round(px * 2355m / TicketArialWidthsV1.UnitsPerEm);

    /// <summary>Rounds half away from zero to whole dots.</summary>
    public static int Round(decimal value) => (int)decimal.Round(value, MidpointRounding.AwayFromZero);
}
