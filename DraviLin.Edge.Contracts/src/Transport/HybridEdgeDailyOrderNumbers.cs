using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Stable, language-neutral JSON shape of a Cloud-issued Daily Order Number.
/// Serialized value shape across cloud/Edge/desktop: { "businessDate":
/// "yyyy-MM-dd", "lane": "" or 1-4 uppercase letters plus "-", "seq": 1-99999 }.
/// The display form is derived: lane + seq (e.g. "A-12", "47").
/// </summary>
public sealed record HybridEdgeDailyOrderNumberV1(
    [property: JsonPropertyName("businessDate")] string BusinessDate,
    [property: JsonPropertyName("lane")] string Lane,
    [property: JsonPropertyName("seq")] int Seq)
{
    public const string BusinessDateFormat = "yyyy-MM-dd";
    public const int MaximumSeq = 99999;
    public const int MaximumLaneLabelLength = 4;
    /// <summary>
    /// The longest lane is four letters plus the trailing "-", so five characters.
    /// </summary>
    public const int MaximumLaneLength = 5;

    /// <summary>Cloud acceptance window for an offline resend (inclusive):
    /// cloudDate - 14 days ... cloudDate + 1 day.</summary>
    public const int AcceptDaysBack = 14;
    /// <summary>
    /// With a cloud date of 2024-03-15, accepted business dates run from 2024-03-01 through
    /// 2024-03-16, both ends included.
    /// </summary>
    public const int AcceptDaysAhead = 1;

    /// <summary>Edge resend horizon: records within the last 14 days, capped at
    /// 32 records per pass.</summary>
    public const int ResendHorizonDays = 14;
    /// <summary>
    /// Thirty-two records at most are resent in one pass, whatever the 14-day horizon holds.
    /// </summary>
    public const int ResendMaximumRecords = 32;
    public const string ResendPath = "/api/bridge/order-numbers/daily";

    /// <summary>
    /// The date is stored as its "yyyy-MM-dd" text, and lane and seq are not checked here; call
    /// IsValid before sending.
    /// </summary>
    public static HybridEdgeDailyOrderNumberV1 Create(DateOnly businessDate, string lane, int seq)
        => new(FormatBusinessDate(businessDate), lane, seq);

    /// <summary>Display form: lane + seq (e.g. "A-12" or "47").</summary>
    public string Format() => Lane + Seq.ToString(CultureInfo.InvariantCulture);

    /// <summary>Local well-formedness: valid lane, 1..99999 seq, date shape.</summary>
    public bool IsValid()
        => IsValidLane(Lane)
            && Seq >= 1
            && Seq <= MaximumSeq
            && TryParseBusinessDate(BusinessDate, out _);

    /// <summary>Cloud-clock gate: well-formed and businessDate inside
    /// [cloudDate - <see cref="AcceptDaysBack"/>, cloudDate + <see cref="AcceptDaysAhead"/>].</summary>
    public bool IsValidFor(DateOnly cloudBusinessDate)
        => IsValid()
            && TryGetBusinessDate(out var businessDate)
            && businessDate >= cloudBusinessDate.AddDays(-AcceptDaysBack)
            && businessDate <= cloudBusinessDate.AddDays(AcceptDaysAhead);

    /// <summary>
    /// This checks only the date shape, not the lane, seq or acceptance window.
    /// </summary>
    public bool TryGetBusinessDate(out DateOnly businessDate)
        => TryParseBusinessDate(BusinessDate, out businessDate);

    /// <summary>Lane is either empty or exactly 1..4 uppercase letters plus one
    /// trailing "-".</summary>
    public static bool IsValidLane(string? lane)
    {
        // A null lane is invalid, while an empty lane means the number has no prefix.
        if (lane is null)
        {
            return false;
        }

        if (lane.Length == 0)
        {
            return true;
        }

        // A lone "-" fails the length check, so a lane must have at least one letter before its
        // dash.
        if (lane.Length < 2
            || lane.Length > MaximumLaneLength
            || lane[^1] != '-')
        {
            return false;
        }

        for (var index = 0; index < lane.Length - 1; index++)
        {
            var character = lane[index];
            // Only ASCII A-Z passes; lowercase and accented letters are refused.
            if (character is < 'A' or > 'Z')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Parses the raw serialized shape: a business date and a display
    /// number.</summary>
    public static bool TryParse(
        string? businessDate,
        string? number,
        [NotNullWhen(true)] out HybridEdgeDailyOrderNumberV1? value)
    {
        value = null;
        string lane;
        int seq;
        // The date is checked but not converted; the original string is stored as given.
        if (!TryParseBusinessDate(businessDate, out _) || !TryParseNumber(number, out lane, out seq))
        {
            return false;
        }

        value = new HybridEdgeDailyOrderNumberV1(businessDate!, lane, seq);
        return true;
    }

    public static bool TryParseNumber(string? number, out string lane, out int seq)
    {
        lane = string.Empty;
        seq = 0;
        // The longest valid form, "ABCD-99999", is 10 characters, so longer input is refused
        // before any splitting.
        if (string.IsNullOrEmpty(number) || number.Length > 10)
        {
            return false;
        }

        // The split is at the first "-", so "A-1-2" gives the lane "A-" and the seq text "1-2",
        // which the digit loop then refuses.
        var dash = number.IndexOf('-');
        var laneValue = dash < 0 ? string.Empty : number[..(dash + 1)];
        var seqText = dash < 0 ? number : number[(dash + 1)..];
        // The seq text limit reuses the lane constant, and 5 is also the digit count of 99999; a
        // leading zero is refused so that "07" cannot duplicate "7".
        if (!IsValidLane(laneValue)
            || seqText.Length is < 1 or > MaximumLaneLength
            || seqText[0] == '0')
        {
            return false;
        }

        // With NumberStyles.None, int.TryParse already refuses signs and spaces; this loop also
        // refuses any non-ASCII digit.
        foreach (var character in seqText)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        if (!int.TryParse(
            seqText,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var parsedSeq) || parsedSeq is < 1 or > MaximumSeq)
        {
            return false;
        }

        lane = laneValue;
        seq = parsedSeq;
        return true;
    }

    public static bool TryParseBusinessDate(string? value, out DateOnly businessDate)
    {
        businessDate = default;
        // The length check of 10 demands zero-padded months and days, so "2024-3-5" is refused.
        return value is not null
            && value.Length == 10
            && DateOnly.TryParseExact(
                value,
                BusinessDateFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out businessDate);
    }

    public static string FormatBusinessDate(DateOnly businessDate)
        => businessDate.ToString(BusinessDateFormat, CultureInfo.InvariantCulture);
}

/// <summary>One Daily Order Number bound to an immutable order sync identity
/// (bulk endpoints). One field name per concept.</summary>
public sealed record HybridEdgeDailyOrderNumberRecordV1(
    [property: JsonPropertyName("orderSyncId")] Guid OrderSyncId,
    [property: JsonPropertyName("daily")] HybridEdgeDailyOrderNumberV1 Daily);

public sealed record HybridEdgeDailyOrderNumbersRequestV1(
    [property: JsonPropertyName("records")] HybridEdgeDailyOrderNumberRecordV1[] Records);

/// <summary>Partial-success receipt: orderSyncIds either persisted or refused.</summary>
public sealed record HybridEdgeDailyOrderNumbersReceiptV1(
    [property: JsonPropertyName("dailyStored")] Guid[] DailyStored,
    [property: JsonPropertyName("dailyRefused")] Guid[] DailyRefused);
