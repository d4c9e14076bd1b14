/*
 * Enumerations that describe a printed ticket: the job kind, layout mode, paper, the line kinds a
 * ticket is built from, alignment, draw operation kind and font. Four of them carry
 * JsonStringEnumConverter and serialise by member name. Renaming a member of those four changes
 * the JSON they read and write.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Shared.Printing.Tickets;

[JsonConverter(typeof(JsonStringEnumConverter<TicketJobKindV1>))]
public enum TicketJobKindV1
{
    Kitchen,
    Receipt,
}

[JsonConverter(typeof(JsonStringEnumConverter<TicketLayoutModeV1>))]
public enum TicketLayoutModeV1
{
    Legacy,
    Standard,
}

/// <summary>
/// This enum has no converter attribute, so System.Text.Json writes it as a number by default.
/// Member order therefore sets each member's value.
/// </summary>
public enum TicketPaperV1
{
    Kitchen,
    KitchenCancel,
    Adisyon,
    Refund,
}

[JsonConverter(typeof(JsonStringEnumConverter<TicketLineKindV1>))]
public enum TicketLineKindV1
{
    Logo,
    BusinessName,
    BusinessLine,
    Title,
    Subtitle,
    TableBand,
    NumberRow,
    WaiterRow,
    DateRow,
    RuleThick,
    RuleThin,
    OrderNote,
    Product,
    StruckProduct,
    Option,
    OptionsJoined,
    PricedOption,
    Previous,
    Note,
    MenuHeader,
    StruckMenuHeader,
    MenuPart,
    PartOption,
    PartNote,
    MenuOf,
    ItemReason,
    Reason,
    AmountRow,
    TotalRow,
    InfoRow,
    Footer,
    Notice,
    RecordNo,
    Tail,
    PlatformCode,
    PlatformHeading,
    PlatformRow,
    CollectRow,
    CollectInfo,
}

internal enum TicketAlignV1
{
    Left,
    Center,
}

[JsonConverter(typeof(JsonStringEnumConverter<TicketDrawOpKindV1>))]
public enum TicketDrawOpKindV1
{
    Text,
    Rule,
    Strike,
}

public enum TicketFontV1
{
    T,
    P,
    N,
    Biz,
    Title,
    M,
}
