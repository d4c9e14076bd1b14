using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The wire contract of the order-state long-poll: a STALENESS signal only -
/// heads, never state.
/// </summary>
public static class HybridEdgeBridgeOrderHeadsContractV1
{
    /// <summary>The single wire version.</summary>
    public const int CurrentContractVersion = 1;

    /// <summary>
    /// Both query names below are read from this one endpoint.
    /// </summary>
    public const string Path = "/api/bridge/order-heads";

    /// <summary>
    /// This takes a cursor in the form generation:seq, built by FormatCursor.
    /// </summary>
    public const string AfterQuery = "after";

    public const string WaitMsQuery = "waitMs";

    /// <summary>
    /// The default equals the maximum, so a caller that omits waitMs gets the longest hold.
    /// </summary>
    public const int DefaultWaitMs = 25_000;

    public const int MaximumWaitMs = 25_000;

    /// <summary>The per-query cap on heads.</summary>
    public const int MaximumHeads = 64;

    /// <summary>
    /// This is the length of the generation in hex characters. It also fixes where the ':' sits in
    /// a cursor, at index 32.
    /// </summary>
    public const int GenerationLength = 32;

    /// <summary>
    /// The longest valid cursor is 32 + 1 + 19 = 52 characters, which fits well within 64.
    /// </summary>
    public const int MaximumCursorLength = 64;

    public const int MaximumSourceOperationIdLength = 128;

    /// <summary>
    /// Upper bound on a response body: 64 KiB.
    /// </summary>
    public const int MaximumResponseBytes = 64 * 1024;

    /// <summary>
    /// long.MaxValue, 9223372036854775807, has 19 digits, so a longer sequence can never parse.
    /// </summary>
    private const int MaximumSeqDigits = 19;

    /// <summary>Compose a cursor. Throws when generation or seq break the contract shape.</summary>
    public static string FormatCursor(string generation, long seq)
    {
        // A null generation throws here through AsSpan on a null string reference.
        if (!IsGeneration(generation.AsSpan()))
        {
            throw new ArgumentException("A generation is 32 lower-case hex characters.", nameof(generation));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(seq);
        // The invariant culture keeps the digits ASCII with no group separators, which matches
        // what TryParseCursor accepts.
        return generation + ":" + seq.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Fails on EVERY shape violation: no leading zero, no sign, '+' or whitespace, at
    /// most 19 digits, generation = exactly 32 lower-case hex, total length at most MaximumCursorLength.
    /// </summary>
    public static bool TryParseCursor(string value, out string generation, out long seq)
    {
        // The out values are set before any early return, so a failed parse always leaves them as
        // empty and 0.
        generation = string.Empty;
        seq = 0;

        if (string.IsNullOrEmpty(value) || value.Length > MaximumCursorLength)
        {
            return false;
        }

        var separator = value.IndexOf(':');
        // IndexOf finds the first ':', so the position check also rejects a cursor where the ':'
        // is missing or comes early.
        if (separator != GenerationLength)
        {
            return false;
        }

        var candidateGeneration = value.AsSpan(0, separator);
        var sequence = value.AsSpan(separator + 1);
        // A leading zero is allowed only in the single digit "0". For example, "0" parses but "07"
        // does not, which keeps one text for each seq.
        if (!IsGeneration(candidateGeneration) || sequence.Length == 0 || sequence.Length > MaximumSeqDigits || (sequence.Length > 1 && sequence[0] == '0'))
        {
            return false;
        }

        // This explicit ASCII check rejects characters that NumberStyles.None alone would not rule
        // out, such as non-ASCII digits.
        foreach (var character in sequence)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        // A 19-digit value above long.MaxValue fails here. For example, "9999999999999999999" has
        // 19 digits but overflows.
        if (!long.TryParse(sequence, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
        {
            return false;
        }

        generation = candidateGeneration.ToString();
        seq = parsed;
        return true;
    }

    public static bool IsGeneration(ReadOnlySpan<char> value)
    {
        if (value.Length != GenerationLength)
        {
            return false;
        }

        foreach (var character in value)
        {
            // Only lower-case hex is accepted. An upper-case 'A' to 'F' fails, so a generation
            // compares correctly with ordinal equality.
            if (character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>
/// `resync=true` is a SUCCESSFUL response, never an error: the caller's `after` no longer
/// matches the current frontier. `heads` is the current frontier and `cursor` the current clock.
/// </summary>
public sealed record HybridEdgeBridgeOrderHeadsResponseV1(
    [property: JsonPropertyName("contractVersion")] int ContractVersion,
    [property: JsonPropertyName("generation")] string Generation,
    [property: JsonPropertyName("cursor")] string Cursor,
    [property: JsonPropertyName("resync")] bool Resync,
    [property: JsonPropertyName("heads")] IReadOnlyList<HybridEdgeBridgeOrderHeadV1> Heads);

/// <summary>
/// One surface head — identity + monotone version only, never state.
/// </summary>
/// <param name="SourceOperationId">
/// Optional; omitted from the wire when null.
/// </param>
public sealed record HybridEdgeBridgeOrderHeadV1(
    [property: JsonPropertyName("orderStableSyncId")] string OrderStableSyncId,
    [property: JsonPropertyName("version")] long Version,
    [property: JsonPropertyName("sourceOperationId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SourceOperationId = null);
