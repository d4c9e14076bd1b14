/*
 * Turns a manual-payment authority request into a typed request and builds the result that reports
 * whether that authority is ready. A GET asks about the authority in general. A POST is parsed
 * strictly, and its payment payload goes through the command parser to produce a draft. The draft
 * is then reduced to a SHA-256 intent hash, which binds the request to that exact payment. ReadyAt
 * issues a ready result only when the trusted time falls within the lease's not-before time and
 * the accepted expiry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosPaymentPreparedIntentV2
{
    /// <summary>
    /// Hashes the UTF-8 command type, then a single zero byte, then the canonical payload, and
    /// returns lowercase hex. The zero byte fixes where the type ends and the payload begins, so
    /// the same bytes cannot be split between the two fields in another way.
    /// </summary>
    internal static string ComputeSha256(HybridEdgePosPaymentCommandDraftV2 draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var canonicalPayload = HybridEdgePosPaymentCommandParserV2.CreateCanonicalPayload(draft);
        var type = Encoding.UTF8.GetBytes(draft.CommandType);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(type);
            hash.AppendData([0]);
            hash.AppendData(canonicalPayload);
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        finally
        {
            // Both buffers are zeroed in the finally block, so they are cleared even if hashing
            // throws.
            CryptographicOperations.ZeroMemory(type);
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }
}

internal sealed record HybridEdgePosPaymentManualAuthorityContextRequestV2(
    string PaymentTypeStableSyncId,
    string OperationId,
    string IdempotencyKey,
    string IntentSha256,
    bool CacheOnly)
{
    /// <summary>
    /// This list is already in ordinal order because the non-cacheOnly check compares against it
    /// without sorting. Any name added here must keep that order.
    /// </summary>
    private static readonly string[] ExactRequestProperties =
        ["idempotencyKey", "operationId", "operationType", "payload"];
    private static readonly string[] CacheOnlyExactRequestProperties =
        ["cacheOnly", .. ExactRequestProperties];

    /// <summary>
    /// A GET without body or query asks for the cashier's manual-payment authority in general; a
    /// POST names the exact manual payment to prepare it for. The POST body holds exactly the
    /// operation id, idempotency key, operation type and payment payload, plus an optional
    /// cacheOnly flag. Anything else fails.
    /// </summary>
    internal static bool TryParse(
        string method,
        string query,
        byte[] body,
        out HybridEdgePosPaymentManualAuthorityContextRequestV2? request)
    {
        request = null;
        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            // Since && binds tighter than ||, a GET fails when it has any body or when its query
            // is anything other than empty or a lone "?".
            if (body is { Length: > 0 } || !string.IsNullOrEmpty(query) && query != "?")
            {
                return false;
            }

            // A null PaymentTypeStableSyncId is the marker that IsExact reads, so this general
            // request is never exact and never cache-only.
            request = new HybridEdgePosPaymentManualAuthorityContextRequestV2(
                null!, string.Empty, string.Empty, string.Empty, false);
            return true;
        }

        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
            || body is not { Length: > 0 and <= LocalNodeHttpRequest.MaximumBodyBytes })
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Sorted names are compared against distinct expected names. Duplicate keys therefore
            // make the lists unequal and fail, as does a missing or extra key.
            var names = root.EnumerateObject().Select(static property => property.Name)
                .Order(StringComparer.Ordinal).ToArray();
            var cacheOnly = false;
            if (names.SequenceEqual(CacheOnlyExactRequestProperties.Order(StringComparer.Ordinal), StringComparer.Ordinal))
            {
                var flag = root.GetProperty("cacheOnly");
                // Only a JSON boolean is accepted for cacheOnly. A string such as "true" is
                // rejected.
                if (flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    return false;
                }

                cacheOnly = flag.GetBoolean();
            }
            else if (!names.SequenceEqual(ExactRequestProperties, StringComparer.Ordinal))
            {
                return false;
            }

            // The operation id must be a hyphenated "D" GUID and must not be Guid.Empty. For
            // example, "00000000-0000-0000-0000-000000000000" fails.
            if (!TryRequiredString(root, "operationId", out var operationId)
                || !Guid.TryParseExact(operationId, "D", out var parsedOperationId)
                || parsedOperationId == Guid.Empty
                || !TryRequiredString(root, "idempotencyKey", out var idempotencyKey)
                || !TryRequiredString(root, "operationType", out var operationType)
                || operationType != "payment.manual-created")
            {
                return false;
            }

            // The payment is read by the same parser the command intake uses, bound to the
            // operation as its own entity.
            var intake = new HybridEdgeOperationIntakeRequestV2(
                operationId,
                null,
                string.Empty,
                string.Empty,
                "payment",
                operationId,
                operationType,
                "0",
                root.GetProperty("payload").Clone(),
                idempotencyKey,
                1,
                null);
            // A draft that carries a courier collection is refused, so only plain manual payments
            // get an intent hash.
            if (!HybridEdgePosPaymentCommandParserV2.TryParse(intake, out var draft)
                || draft is null
                || draft.CourierCollection is not null)
            {
                return false;
            }

            request = new HybridEdgePosPaymentManualAuthorityContextRequestV2(
                draft.PaymentTypeStableSyncId,
                operationId,
                idempotencyKey,
                HybridEdgePosPaymentPreparedIntentV2.ComputeSha256(draft),
                cacheOnly);
            return true;
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are turned into false. Any other exception propagates to the
            // caller.
            return false;
        }
    }

    internal bool IsExact => PaymentTypeStableSyncId is not null;
    /// <summary>
    /// Cache-only applies only to an exact POST. A GET always yields false, whatever the flag
    /// holds.
    /// </summary>
    internal bool IsCacheOnly => IsExact && CacheOnly;

    private static bool TryRequiredString(
        JsonElement root,
        string name,
        out string value)
    {
        value = string.Empty;
        // A value fails if it is missing, not a string, blank, or has leading or trailing
        // whitespace. For example, " key" is rejected rather than trimmed.
        if (!root.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.String ||
            property.GetString() is not { } text ||
            string.IsNullOrWhiteSpace(text) ||
            !string.Equals(text, text.Trim(), StringComparison.Ordinal))
        {
            return false;
        }
        value = text;
        return true;
    }
}

internal sealed record HybridEdgePosPaymentManualAuthorityContextResultV2(
    HybridEdgePosPaymentManualAuthorityContextKindV2 Kind,
    bool Ready,
    string Reason,
    DateTimeOffset? ReadyAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    string? PreparedAuthorityContextId)
{
    internal static HybridEdgePosPaymentManualAuthorityContextResultV2 ReadyAt(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        DateTimeOffset trustedReadyAtUtc,
        string? preparedAuthorityContextId = null,
        DateTimeOffset? preparedAuthorityExpiresAtUtc = null)
    {
        ArgumentNullException.ThrowIfNull(lease);
        // The trusted time is rounded to milliseconds before it is checked and stored. The time
        // returned is therefore the rounded value, not the raw input.
        var acceptedAt = HybridEdgeBrowserCommandTimestampFloorV1
            .CeilingToMillisecond(trustedReadyAtUtc);
        // With no prepared expiry, the lease's own expiry applies. A prepared expiry may shorten
        // the window but must not extend it past the lease.
        var acceptedExpiry = preparedAuthorityExpiresAtUtc ?? lease.ExpiresAtUtc;
        // An expiry given without a context id is refused, as is an id that is not canonical.
        // Either case throws rather than returning a rejected result.
        if ((preparedAuthorityContextId is not null &&
             !HybridEdgePosPaymentPreparedAuthorityProtocolV2
                 .IsCanonicalOpaqueId(preparedAuthorityContextId)) ||
            (preparedAuthorityContextId is null &&
             preparedAuthorityExpiresAtUtc.HasValue) ||
            acceptedExpiry > lease.ExpiresAtUtc ||
            !IsCommandTimestampWithinAuthority(
                acceptedAt,
                lease.NotBeforeUtc,
                acceptedExpiry))
        {
            throw new ArgumentException(
                "The manual-payment child authority is not ready at trusted time.",
                nameof(lease));
        }
        return new HybridEdgePosPaymentManualAuthorityContextResultV2(
            HybridEdgePosPaymentManualAuthorityContextKindV2.Ready,
            true,
            "edge_pos_manual_payment_authority_ready",
            acceptedAt,
            acceptedExpiry,
            preparedAuthorityContextId);
    }

    /// <summary>
    /// A rejected result carries only its kind and reason, with no times and no context id.
    /// </summary>
    internal static HybridEdgePosPaymentManualAuthorityContextResultV2 Rejected(
        HybridEdgePosPaymentManualAuthorityContextKindV2 kind,
        string reason) =>
        new(kind, false, reason, null, null, null);

    internal static bool IsCommandTimestampWithinAuthority(
        DateTimeOffset commandCreatedAtUtc,
        DateTimeOffset leaseNotBeforeUtc,
        DateTimeOffset leaseExpiresAtUtc)
    {
        // All three times must pass the strict-UTC check. The window is half-open: with notBefore
        // 10:00 and expiry 10:05, a timestamp of 10:00 passes and 10:05 fails.
        return HybridEdgeOfflineCapabilityLeaseStateContractV2
                   .IsStrictUtc(commandCreatedAtUtc) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2
                   .IsStrictUtc(leaseNotBeforeUtc) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2
                   .IsStrictUtc(leaseExpiresAtUtc) &&
               commandCreatedAtUtc >= leaseNotBeforeUtc &&
               commandCreatedAtUtc < leaseExpiresAtUtc;
    }

}
