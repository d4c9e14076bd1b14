using System.Text.RegularExpressions;

namespace DraviLin.Shared.Printing.Tickets;

/// <summary>
/// Teslimat notunun serbest kısmı ile nottan ayrıştırılan "İleri tarihli" ve "Tahmini süre" değerleri.
/// </summary>
public sealed record TicketDeliveryNotePartsV1(string? FreeNote, string? Scheduled, string? Estimate);

public static class TicketDeliveryNoteV1
{
    private const string Separator = " | ";
    private const string PaymentPrefix = "Ödeme: ";
    private const string ScheduledPrefix = "İleri tarihli: ";
    private const string EstimatePrefix = "Tahmini süre: ";

    private static readonly Regex EstimatePattern = new(
        "^Tahmini süre: ([1-9][0-9]{0,3}) dk$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Teslimat notunu sondan soyar: trailing scheduled, estimate and payment fragments are removed one at a
    /// time; the rest is joined back as the free note.
    /// </summary>
    public static TicketDeliveryNotePartsV1 Split(string? deliveryNotes)
    {
        if (string.IsNullOrWhiteSpace(deliveryNotes))
            return new TicketDeliveryNotePartsV1(null, null, null);

        // A note with no separator becomes one segment. It can still be consumed entirely if it is
        // itself a scheduled, estimate or payment fragment.
        var segments = deliveryNotes.Split(Separator).ToList();
        string? scheduled = null;
        string? estimate = null;

        // Fragments are peeled from the end only, and the loop stops at the first free-text
        // segment. A scheduled fragment in the middle of the note stays in the free note.
        while (segments.Count > 0)
        {
            var trailing = segments[^1].Trim();
            if (trailing.StartsWith(ScheduledPrefix, StringComparison.Ordinal))
            {
                var value = trailing[ScheduledPrefix.Length..].Trim();
                // With ??=, the fragment nearest the end wins. An earlier duplicate is removed but
                // ignored.
                scheduled ??= value.Length == 0 ? null : value;
            }
            else if (trailing.StartsWith(EstimatePrefix, StringComparison.Ordinal))
            {
                var match = EstimatePattern.Match(trailing);
                // Only 1–9999 minutes without leading zeros are accepted. A malformed estimate
                // such as "Tahmini süre: 0 dk" is still removed but yields no value.
                estimate ??= match.Success ? match.Groups[1].Value + " dk" : null;
            }
            else if (!trailing.StartsWith(PaymentPrefix, StringComparison.Ordinal))
            {
                // Payment fragments are dropped without being kept, because the payment line is
                // printed separately from facts.
                break;
            }

            segments.RemoveAt(segments.Count - 1);
        }

        var freeNote = string.Join(Separator, segments).Trim();
        return new TicketDeliveryNotePartsV1(
            freeNote.Length == 0 ? null : freeNote,
            scheduled,
            estimate);
    }
}
