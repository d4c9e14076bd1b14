/*
 * Derives stable identities for inventory operations linked to one order item, from a parent
 * identity, the item's GUID and one of five actions. Both derivations validate their inputs,
 * SHA-256 hash the UTF-8 string parent|item|action and clear the input and digest buffers
 * afterward, so equal inputs always give equal outputs.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Exclusive additive coupling derivation V2.
/// </summary>
public static class HybridEdgePosLinkedInventoryOperationV2
{
    /// <summary>
    /// Derives a deterministic identity as a SHA-256 projection of the parent
    /// identity, exact order-item identity, and action.
    /// </summary>
    public static string DeriveOperationId(
        string parentOperationStableSyncId,
        string orderItemStableSyncId,
        string action)
    {
        RequireCanonicalGuid(parentOperationStableSyncId, nameof(parentOperationStableSyncId));
        RequireCanonicalGuid(orderItemStableSyncId, nameof(orderItemStableSyncId));
        // Only these five action names are accepted, compared ordinally, so a different casing
        // throws.
        if (action is not ("ReconcileReservation" or "Consume" or "Release" or "RecordAuthorizedWaste" or "RestoreRefunded"))
        {
            throw new ArgumentOutOfRangeException(nameof(action));
        }

        byte[] input = Encoding.UTF8.GetBytes(
            parentOperationStableSyncId + "|" + orderItemStableSyncId + "|" + action);
        try
        {
            byte[] bytes = SHA256.HashData(input);
            try
            {
                // Setting the low bit of the first byte makes the first 16 bytes non-zero, so the
                // derived GUID is never Guid.Empty and itself passes RequireCanonicalGuid.
                bytes[0] |= 0x01;
                // Only the first 16 of the 32 digest bytes are used; ToString("D") yields the
                // 36-character lowercase hyphenated form.
                var guid = new Guid(bytes.AsSpan(0, 16));
                return guid.ToString("D");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
        }
    }

    /// <summary>
    /// Derives a 64-hex inner idempotency proof independent of both local
    /// random row identities, so retrying the same canonical outer command can
    /// rebuild the same inner payload.
    /// </summary>
    public static string DeriveIdempotencyKey(
        string parentIdempotencyKey,
        string orderItemStableSyncId,
        string action)
    {
        // The parent key must be non-blank, at most 128 characters, free of leading or trailing
        // whitespace and free of control characters.
        if (string.IsNullOrWhiteSpace(parentIdempotencyKey)
            || parentIdempotencyKey.Length > 128
            || !string.Equals(parentIdempotencyKey, parentIdempotencyKey.Trim(), StringComparison.Ordinal)
            || parentIdempotencyKey.Any(char.IsControl))
        {
            throw new ArgumentException(
                "A bounded parent idempotency identity is required.",
                nameof(parentIdempotencyKey));
        }

        RequireCanonicalGuid(orderItemStableSyncId, nameof(orderItemStableSyncId));
        if (action is not ("ReconcileReservation" or "Consume" or "Release" or "RecordAuthorizedWaste" or "RestoreRefunded"))
        {
            throw new ArgumentOutOfRangeException(nameof(action));
        }

        byte[] input = Encoding.UTF8.GetBytes(
            parentIdempotencyKey + "|" + orderItemStableSyncId + "|" + action);
        try
        {
            byte[] digest = SHA256.HashData(input);
            try
            {
                // The result is the prefix plus 64 lowercase hex digits, 74 characters in all.
                return "inventory:" + Convert.ToHexString(digest).ToLowerInvariant();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(digest);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
        }
    }

    private static void RequireCanonicalGuid(string value, string parameter)
    {
        // TryParseExact with D also accepts uppercase hex, but comparing against the lowercase
        // ToString output rejects it, and the all-zero GUID is rejected explicitly.
        if (!Guid.TryParseExact(value, "D", out Guid guid)
            || guid == Guid.Empty
            || !string.Equals(value, guid.ToString("D"), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A canonical stable operation identity is required.", parameter);
        }
    }
}
