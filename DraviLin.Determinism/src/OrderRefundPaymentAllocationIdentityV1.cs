/*
 * Computes stable operation ids for refund payment allocations: Derive hashes a refund id and a
 * source payment GUID into a v8 UUID in a dedicated domain. A refund id may be a canonical GUID,
 * used as it is, or a bounded exact text that TryResolveRefundOperationId maps to its own v8 UUID
 * in a second domain, so both forms become one GUID before Derive packs it with the source GUID.
 * TryDerive checks both inputs first and returns false instead of throwing.
 * HasExactOrBoundedLegacyAllocationIdentity decides whether a stored id matches the expected one,
 * allowing older records a legacy form.
 */
using System.Linq;
using System.Text;

namespace DraviLin.Determinism;

public static class OrderRefundPaymentAllocationIdentityV1
{
    public const int MaximumRefundSourceOperationIdLength = 128;

    /// <summary>
    /// Records created strictly before this UTC instant may carry the legacy id form that
    /// HasExactOrBoundedLegacyAllocationIdentity accepts.
    /// </summary>
    public static readonly DateTime LegacyAllocationIdentityCutoverUtc = new(
        2026,
        8,
        31,
        2,
        45,
        0,
        DateTimeKind.Utc);

    private const string IdentityDomain =
        "DraviLin.OrderRefund.PaymentAllocationOperationIdentity/V1";

    private const string RefundSourceIdentityDomain =
        "DraviLin.OrderRefund.SourceOperationIdentity/V1";

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static string Derive(string refundOperationId, string sourcePaymentOperationId)
    {
        var refundIdentity = RequireRefundOperationIdentity(
            refundOperationId, nameof(refundOperationId));
        var sourceIdentity = RequireCanonicalGuid(
            sourcePaymentOperationId, nameof(sourcePaymentOperationId));

        // The 32-byte payload holds the refund GUID and then the source GUID, each in big-endian
        // order, so the bytes follow each GUID's textual order.
        Span<byte> payload = stackalloc byte[32];
        if (!refundIdentity.TryWriteBytes(payload[..16], true, out var refundWritten)
            || refundWritten != 16
            || !sourceIdentity.TryWriteBytes(payload[16..], true, out var sourceWritten)
            || sourceWritten != 16)
        {
            throw new InvalidOperationException(
                "The order-refund payment operation identity could not be encoded.");
        }

        // Format D gives lowercase, hyphenated 36-character text, the same form TryCanonicalGuid
        // demands.
        return DeterministicUuidV8.Create(IdentityDomain, payload).ToString("D");
    }

    public static bool TryDerive(
        string refundOperationId,
        string sourcePaymentOperationId,
        out string operationId)
    {
        operationId = string.Empty;

        // These are the same checks Derive applies to its arguments, so inputs that reach Derive
        // pass them.
        if (!TryResolveRefundOperationId(refundOperationId, out _)
            || !TryCanonicalGuid(sourcePaymentOperationId, out _))
        {
            return false;
        }

        operationId = Derive(refundOperationId, sourcePaymentOperationId);
        return true;
    }

    public static bool TryResolveRefundOperationId(string refundOperationId, out string operationId)
    {
        operationId = string.Empty;

        // An uppercase or braced GUID fails TryCanonicalGuid. It also fails
        // TryGetExactTextualSource, which refuses anything Guid.TryParse accepts, so it resolves
        // to nothing.
        if (TryCanonicalGuid(refundOperationId, out var canonical))
        {
            operationId = canonical.ToString("D");
            return true;
        }

        if (!TryGetExactTextualSource(refundOperationId, out var textualSource))
        {
            return false;
        }

        // Starts as an empty array so the finally block has something valid to clear when GetBytes
        // throws.
        var sourceBytes = Array.Empty<byte>();
        try
        {
            sourceBytes = StrictUtf8.GetBytes(textualSource);
            operationId = DeterministicUuidV8.Create(RefundSourceIdentityDomain, sourceBytes)
                .ToString("D");
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
        finally
        {
            Array.Clear(sourceBytes);
        }
    }

    public static bool IsCanonicalGuid(string value)
    {
        return TryCanonicalGuid(value, out _);
    }

    public static bool HasExactOrBoundedLegacyAllocationIdentity(
        string persistedOperationId,
        string refundSourceOperationId,
        string expectedOperationId,
        DateTime createdAtUtc)
    {
        if (!TryCanonicalGuid(expectedOperationId, out _))
        {
            return false;
        }

        // An exact ordinal match passes whatever the creation time.
        if (string.Equals(persistedOperationId, expectedOperationId, StringComparison.Ordinal))
        {
            return true;
        }

        // The legacy fallback needs a UTC-kind creation time before the cutover and a stored id
        // that is null or equal to the raw refund source id; a Local-kind time fails even if it is
        // earlier.
        return createdAtUtc.Kind == DateTimeKind.Utc
            && createdAtUtc < LegacyAllocationIdentityCutoverUtc
            && (persistedOperationId is null
                || string.Equals(persistedOperationId, refundSourceOperationId, StringComparison.Ordinal));
    }

    private static Guid RequireRefundOperationIdentity(string value, string parameterName)
    {
        if (!TryResolveRefundOperationId(value, out var operationId))
        {
            throw new ArgumentException(
                "A canonical or exact bounded refund operation identity is required.",
                parameterName);
        }

        // TryResolveRefundOperationId yields D-format text on success, so ParseExact here matches
        // it.
        return Guid.ParseExact(operationId, "D");
    }

    private static Guid RequireCanonicalGuid(string value, string parameterName)
    {
        if (!TryCanonicalGuid(value, out var parsed))
        {
            throw new ArgumentException(
                "A canonical operation identity is required.", parameterName);
        }

        return parsed;
    }

    private static bool TryCanonicalGuid(string value, out Guid parsed)
    {
        // The round-trip rejects forms that TryParseExact with D still accepts, such as uppercase
        // hex, and the empty GUID is refused outright.
        return Guid.TryParseExact(value, "D", out parsed)
            && parsed != Guid.Empty
            && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    }

    private static bool TryGetExactTextualSource(string value, out string textualSource)
    {
        textualSource = string.Empty;

        // Text must be non-empty, at most 128 characters, free of edge whitespace and control
        // characters, and not parseable as any GUID form, so GUID-like text never takes the
        // textual path.
        if (string.IsNullOrEmpty(value)
            || value.Length > MaximumRefundSourceOperationIdLength
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || value.Any(char.IsControl)
            || Guid.TryParse(value, out _))
        {
            return false;
        }

        try
        {
            // Only NFC text is accepted, so each text has one accepted spelling; IsNormalized and
            // the strict byte count both throw ArgumentException-derived errors on lone
            // surrogates, caught below.
            if (!value.IsNormalized(NormalizationForm.FormC))
            {
                return false;
            }

            StrictUtf8.GetByteCount(value);
        }
        catch (ArgumentException)
        {
            return false;
        }

        textualSource = value;
        return true;
    }
}
