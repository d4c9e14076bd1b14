/*
 * Immutable description of one ticket line: its kind plus font, alignment, indent, prefix, body
 * and amount text with bold flags, spacing and wrapping hints, and an optional item index with
 * quantity.
 */
namespace DraviLin.Shared.Printing.Tickets;

internal sealed record TicketLineV1(TicketLineKindV1 Kind)
{
    public TicketFontV1 Font { get; init; }
    public TicketAlignV1 Align { get; init; }
    public int IndentLevel { get; init; }
    public string? Prefix { get; init; }
    public bool PrefixBold { get; init; }
    public string Body { get; init; } = string.Empty;
    public bool BodyBold { get; init; }
    public string? Amount { get; init; }
    public bool AmountBold { get; init; }
    public bool Struck { get; init; }
    public bool ProductGap { get; init; }
    public int SpaceBefore { get; init; }
    public int SpaceAfter { get; init; }
    /// <summary>
    /// Defaults to true, while every other flag here defaults to false.
    /// </summary>
    public bool BreakAtCommas { get; init; } = true;
    public bool KeepWhole { get; init; }
    public bool KeepPhoneRuns { get; init; }
    public string? Right { get; init; }
    public bool Synthetic { get; init; }
    public string? Url { get; init; }
    public int? ItemIndex { get; init; }
    public decimal ItemQuantity { get; init; }
}
