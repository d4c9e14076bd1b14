/*
 * Holds the inputs and the failure type for ticket composition: a VAT rate paired with an amount,
 * options for logo availability, the current UTC time and the VAT split, and an exception that
 * keeps its reason.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DraviLin.Shared.Printing.Tickets;

public sealed record TicketVatLineV1(decimal Rate, decimal Amount);

public sealed record TicketComposeOptionsV1(
    bool LogoAvailable,
    DateTimeOffset NowUtc,
    TicketVatSplitV1 VatSplit);

public sealed class TicketCompositionException : Exception
{
    public TicketCompositionException(string reason) : base(reason)
    {
        Reason = reason;
    }

    public TicketCompositionException(string reason, Exception innerException) : base(reason, innerException)
    {
        Reason = reason;
    }

    public string Reason { get; }
}
