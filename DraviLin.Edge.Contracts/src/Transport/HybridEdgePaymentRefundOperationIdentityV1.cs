/*
 * Derives a deterministic Guid for a refund operation from its idempotency key.
 */
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePaymentRefundOperationIdentityV1
{
    public static Guid Derive(string idempotencyKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(idempotencyKey.Trim()));
        // Uses the first 16 of SHA-256's 32 bytes; trimming first makes " abc " and "abc" give the
        // same Guid.
        return new Guid(digest.AsSpan(0, 16));
    }
}
