/*
 * Maps a positive business id and a non-blank idempotency key to an order-create operation Guid,
 * and checks whether an id string is exactly that Guid. Derive passes DeterministicUuidV8.Create a
 * fixed domain label plus the id and key bytes, while HasExactBinding screens the text first and
 * then calls Derive again to compare.
 */
using System.Buffers.Binary;
using System.Text;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Derives the order-create operation id from a retry key.
/// The derivation includes business identity.
/// </summary>
public static class HybridEdgePosOrderCreateOperationIdentityV1
{
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
    private const string Domain = "DraviLin.OrderCreate.OperationIdentity/V1";

    public static Guid Derive(int businessId, string idempotencyKey)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(businessId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        var keyBytes = StrictUtf8.GetBytes(idempotencyKey);
        // The value is the big-endian id followed by the key, so businessId 7 with key "ab" gives
        // 00 00 00 07 61 62.
        var value = new byte[4 + keyBytes.Length];
        BinaryPrimitives.WriteInt32BigEndian(value, businessId);
        keyBytes.CopyTo(value.AsSpan(4));
        return DeterministicUuidV8.Create(Domain, value);
    }

    public static bool HasExactBinding(
        int businessId,
        string idempotencyKey,
        string operationId)
    {
        // Only lowercase "D" text passes. TryParseExact also accepts uppercase hex, which the
        // ordinal match against ToString("D") then refuses. A null id and Guid.Empty also fail
        // here.
        if (businessId <= 0 ||
            string.IsNullOrWhiteSpace(idempotencyKey) ||
            !Guid.TryParseExact(
                operationId,
                "D",
                out var parsed) ||
            parsed == Guid.Empty ||
            !string.Equals(
                operationId,
                parsed.ToString("D"),
                StringComparison.Ordinal))
        {
            return false;
        }

        // The strict encoder throws EncoderFallbackException, which is an ArgumentException, when
        // the key has an unpaired surrogate, and that counts as no binding.
        try
        {
            return parsed == Derive(businessId, idempotencyKey);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
