/*
 * Packs a canonical payment JSON, optionally with a local result and an original order revision,
 * into one stored blob, and unpacks it again. CreateStoredBlob returns the payment bytes as they
 * are when there is no local result. Otherwise it wraps both in an envelope object and
 * canonicalizes it. TryReadStoredBlob accepts only blobs already in canonical form and recognizes
 * the two envelope shapes by exact key order. It treats any other object as a bare payment.
 * Temporary buffers are zeroed after use.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeLocalCurrentPaymentJournalSourcePayloadV1
{
    private static readonly string[] EnvelopeProperties = ["localResult", "payment"];
    /// <summary>
    /// Names are compared in this exact order against the parsed root, so an envelope whose keys
    /// come in any other order is not recognized as one.
    /// </summary>
    private static readonly string[] BoundEnvelopeProperties = ["localResult", "payment", "requestedOrderRevision"];

    internal static byte[] CreateStoredBlob(
        ReadOnlySpan<byte> canonicalPaymentJsonUtf8,
        ReadOnlySpan<byte> canonicalLocalResultJsonUtf8,
        long? originalOrderRevision = null)
    {
        // Rejects a revision of zero or below, a revision of long.MaxValue, and a revision given
        // without a local result. For example, a revision of 0 throws, while a null revision with
        // an empty result goes on to the bare-payment path.
        if (originalOrderRevision is <= 0 or long.MaxValue
            || originalOrderRevision.HasValue && canonicalLocalResultJsonUtf8.IsEmpty)
        {
            throw new ArgumentException("A rebound payment requires its original revision and result.");
        }

        if (canonicalLocalResultJsonUtf8.IsEmpty)
        {
            // With no local result, the stored blob is the payment itself, so a reader finds a
            // non-envelope object and returns it whole.
            return canonicalPaymentJsonUtf8.ToArray();
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("localResult");
            // With validation on, the writer throws if either raw value is not valid JSON.
            writer.WriteRawValue(canonicalLocalResultJsonUtf8, skipInputValidation: false);
            writer.WritePropertyName("payment");
            writer.WriteRawValue(canonicalPaymentJsonUtf8, skipInputValidation: false);
            if (originalOrderRevision.HasValue)
            {
                writer.WriteNumber("requestedOrderRevision", originalOrderRevision.Value);
            }

            writer.WriteEndObject();
        }

        var compact = stream.ToArray();
        try
        {
            // Canonicalizing here lets TryReadStoredBlob's check pass, since that check needs the
            // blob to match its own canonical form.
            return CanonicalJsonV1.CanonicalizeToUtf8(compact);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(compact);
        }
    }

    internal static bool TryReadStoredBlob(
        ReadOnlySpan<byte> storedBlob,
        out byte[] canonicalPaymentJsonUtf8,
        out byte[]? canonicalLocalResultJsonUtf8)
        => TryReadStoredBlob(storedBlob, out canonicalPaymentJsonUtf8, out canonicalLocalResultJsonUtf8, out _);

    internal static bool TryReadStoredBlob(
        ReadOnlySpan<byte> storedBlob,
        out byte[] canonicalPaymentJsonUtf8,
        out byte[]? canonicalLocalResultJsonUtf8,
        out long? originalOrderRevision)
    {
        // The outputs are set before any return, so every false path leaves an empty payment and a
        // null result.
        originalOrderRevision = null;
        canonicalPaymentJsonUtf8 = [];
        canonicalLocalResultJsonUtf8 = null;
        if (storedBlob.IsEmpty)
        {
            return false;
        }

        var buffer = storedBlob.ToArray();
        var canonicalBuffer = Array.Empty<byte>();
        var success = false;
        try
        {
            canonicalBuffer = CanonicalJsonV1.CanonicalizeToUtf8(buffer);
            // The blob must equal its own canonical form byte for byte, so any reformatted blob is
            // refused.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(buffer, canonicalBuffer))
            {
                return false;
            }

            using var document = JsonDocument.Parse(buffer, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 32
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var names = root.EnumerateObject().Select(property => property.Name).ToArray();
            var hadOriginalOrderRevision = names.SequenceEqual(BoundEnvelopeProperties, StringComparer.Ordinal);
            if (hadOriginalOrderRevision || names.SequenceEqual(EnvelopeProperties, StringComparer.Ordinal))
            {
                var payment = root.GetProperty("payment");
                var localResult = root.GetProperty("localResult");
                if (payment.ValueKind != JsonValueKind.Object || localResult.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                if (hadOriginalOrderRevision)
                {
                    var originalRevision = root.GetProperty("requestedOrderRevision");
                    // The stored revision must be positive and strictly below
                    // payment.payload.expectedOrderVersion. For example, 4 with a current value of
                    // 5 passes, while 5 with 5 fails.
                    if (!originalRevision.TryGetInt64(out var revision) || revision <= 0
                        || !payment.TryGetProperty("payload", out var paymentPayload)
                        || !paymentPayload.TryGetProperty("expectedOrderVersion", out var currentRevision)
                        || !currentRevision.TryGetInt64(out var current)
                        || revision >= current)
                    {
                        return false;
                    }

                    originalOrderRevision = revision;
                }

                canonicalPaymentJsonUtf8 = System.Text.Encoding.UTF8.GetBytes(payment.GetRawText());
                canonicalLocalResultJsonUtf8 = System.Text.Encoding.UTF8.GetBytes(localResult.GetRawText());
                success = true;
                return true;
            }

            // Any other root object, including one with extra or reordered keys, is returned whole
            // as the payment, with a null local result.
            canonicalPaymentJsonUtf8 = buffer.ToArray();
            success = true;
            return true;
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidOperationException or ArgumentException or FormatException)
        {
            // Parse and canonicalization errors of these types become false instead of
            // propagating.
            return false;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalBuffer);
            // On failure, partially filled outputs are wiped and reset, so callers never receive
            // partial data.
            if (!success)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalPaymentJsonUtf8);
                if (canonicalLocalResultJsonUtf8 is not null)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonicalLocalResultJsonUtf8);
                }

                canonicalPaymentJsonUtf8 = [];
                canonicalLocalResultJsonUtf8 = null;
            }
        }
    }
}

/// <summary>
/// CanonicalLocalResultJsonUtf8 defaults to null, matching a stored blob that holds only a payment.
/// </summary>
internal sealed record HybridEdgeLocalCurrentPaymentDispatchClaimV1(
    string OperationId,
    string IdempotencyKey,
    string ReceiptId,
    long LocalSequence,
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    int RoleVersion,
    string OrderStableSyncId,
    long ExpectedOrderRevision,
    string ResultSha256,
    byte[] CanonicalPaymentJsonUtf8,
    string ClaimTokenSha256,
    string AttemptId,
    string DispatcherId,
    byte[]? CanonicalLocalResultJsonUtf8 = null);
