/*
 * Declares enums for resolve direction and sample paper. TicketVatSplitV1 takes totals and lines
 * of (gross, optional quantity) pairs and returns VAT lines.
 */
namespace DraviLin.Shared.Printing.Tickets;

public enum TicketResolveDirectionV1
{
    Forward,
    Backward,
}

public enum TicketSamplePaperV1
{
    Kitchen,
    Addition,
    Cancel,
    Adisyon,
    Payment,
}

// The adisyon VAT-split math seam.
public delegate IReadOnlyList<TicketVatLineV1> TicketVatSplitV1(
    decimal total,
    decimal discount,
    decimal vat,
    decimal final,
    IReadOnlyList<(decimal Gross, decimal? Qty)> lines);
