/*
 * Parses and validates the optional reversal object of a balance adjustment, which names the
 * ledger transaction being reversed, a source operation, or both. Both properties must be present,
 * each either a value or JSON null, and at least one must be non-null. Parsing checks JSON kinds
 * first, then applies IsValid to the built record, and ToCanonicalModel gives the shape the
 * adjustment command serializes.
 */
using System.Buffers;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Optional provenance of a compensating manual adjustment, naming the
/// original ledger transaction, the source operation, or both.
/// </summary>
public sealed record HybridEdgePosCustomerBalanceReversalV1(
    long? LedgerTransactionId,
    string? SourceOperationId)
{
    /// <summary>
    /// The adjustment command's shape check uses this name to recognize the optional property.
    /// </summary>
    public const string PropertyName = "reversal";
    private static readonly string[] ExactPropertyNames =
    [
        "ledgerTransactionId",
        "sourceOperationId"
    ];

    public static bool TryParse(
        JsonElement element,
        out HybridEdgePosCustomerBalanceReversalV1? reversal)
    {
        reversal = null;
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var names = element.EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        // Exactly these two names must appear, once each, matched by ordinal comparison.
        if (names.Length != ExactPropertyNames.Length ||
            names.Distinct(StringComparer.Ordinal).Count() !=
            names.Length ||
            // Case-sensitive membership: distinct casings remain
            // distinct unknown fields and fail closed.
            !names.All(name => ExactPropertyNames.Contains(
                name,
                StringComparer.Ordinal)))
        {
            return false;
        }

        long? ledgerTransactionId = null;
        // GetProperty cannot miss here because the shape check proved both names are present.
        var ledgerTransactionElement =
            element.GetProperty("ledgerTransactionId");
        if (ledgerTransactionElement.ValueKind == JsonValueKind.Number)
        {
            // A fractional or out-of-range number fails TryGetInt64 and yields false rather than
            // throwing.
            if (!ledgerTransactionElement.TryGetInt64(out var value))
            {
                return false;
            }

            ledgerTransactionId = value;
        }
        else if (ledgerTransactionElement.ValueKind != JsonValueKind.Null)
        {
            return false;
        }

        string? sourceOperationId = null;
        var sourceElement = element.GetProperty("sourceOperationId");
        if (sourceElement.ValueKind == JsonValueKind.String)
        {
            sourceOperationId = sourceElement.GetString();
        }
        else if (sourceElement.ValueKind != JsonValueKind.Null)
        {
            return false;
        }

        var parsed = new HybridEdgePosCustomerBalanceReversalV1(
            ledgerTransactionId,
            sourceOperationId);
        // Range and format rules live in IsValid, so they also cover records built directly
        // instead of parsed; e.g. both values null parses by kind but fails here.
        if (!parsed.IsValid())
        {
            return false;
        }

        reversal = parsed;
        return true;
    }

    public bool IsValid()
    {
        // Ledger ids must fall in 1 to int.MaxValue, so 2147483648 fails even though it fits in a
        // long.
        return (LedgerTransactionId is not null ||
                SourceOperationId is not null) &&
               (LedgerTransactionId is not { } id ||
                (id is > 0 and <= int.MaxValue)) &&
               (SourceOperationId is null ||
                IsCanonicalGuid(SourceOperationId));
    }

    /// <summary>
    /// Both keys are always included, so a missing value appears in the serialized output as null.
    /// </summary>
    public object ToCanonicalModel() => new
    {
        ledgerTransactionId = LedgerTransactionId,
        sourceOperationId = SourceOperationId
    };

    private static bool IsCanonicalGuid(string value)
    {
        // Only the hyphenated "D" form is accepted, and it must match the lowercase text Guid
        // produces, so uppercase input and the all-zero Guid fail.
        return Guid.TryParseExact(value, "D", out var guid) &&
               guid != Guid.Empty &&
               string.Equals(
                   value,
                   guid.ToString("D"),
                   StringComparison.Ordinal);
    }
}
