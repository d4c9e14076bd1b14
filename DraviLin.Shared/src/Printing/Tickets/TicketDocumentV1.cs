/*
 * Immutable ticket data holding header lines, identifiers, items, totals, payments and cash
 * amounts, plus flags derived from the paper kind.
 */
using System.Collections.Immutable;

namespace DraviLin.Shared.Printing.Tickets;

public sealed record TicketDocumentV1(
    TicketJobKindV1 Kind,
    TicketPaperV1 Paper,
    TicketTemplateV1 Template,
    ImmutableArray<string> BusinessLines,
    string Title, string Subtitle, string Band, string Number, bool NumberSynthetic, string RecordNumber, string RightText,
    DateTimeOffset PrintTime, string OrderNote,
    ImmutableArray<TicketItemV1> Items,
    decimal Total, decimal Discount, decimal Vat, decimal Final,
    ImmutableArray<TicketPaymentV1> Payments,
    decimal? AmountPaid, decimal? AmountDue, decimal? CashTendered, decimal? ChangeAmount,
    string CashierName,
    bool RefundSlip,
    TicketPlatformBlockV1? Platform = null)
{
    /// <summary>
    /// KitchenCancel counts as a kitchen ticket too, so it also matches IsCancelType.
    /// </summary>
    public bool IsKitchenType => Paper is TicketPaperV1.Kitchen or TicketPaperV1.KitchenCancel;
    public bool IsCancelType => Paper is TicketPaperV1.KitchenCancel;
    /// <summary>
    /// True for Refund paper, or for any paper when RefundSlip is set.
    /// </summary>
    public bool IsRefund => Paper is TicketPaperV1.Refund || RefundSlip;
}
