/*
 * Turns a sealed POS bundle member's bytes into a typed payload only when the bytes are already in
 * canonical JSON form and the payload's business, user scope and role version equal the expected
 * ones. ParseAndValidate copies the input and runs RequireCanonicalForm. It then applies an
 * optional structural check on a JsonDocument, deserializes strictly, compares the scope and
 * finally clears the copy. RequireCanonicalForm shares a small process-wide cache of SHA-256
 * hashes of inputs already proven canonical, guarded by one lock, so that repeated identical bytes
 * skip re-canonicalization.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Shared v1 entry parser for sealed POS bundle members. Every payload must be
/// exact canonical UTF-8 JSON, and the payload scope must equal the expected
/// business, user scope and role version.
/// </summary>
internal static class PosBundlePayloadParserV1
{
    /// <summary>
    /// Bounds the proof cache: once a 65th hash is added, the oldest one, taken from
    /// CanonicalProofOrder, is dropped.
    /// </summary>
    private const int MaximumCanonicalProofs = 64;
    private static readonly object CanonicalProofLock = new();
    private static readonly HashSet<string> CanonicalProofs =
        new(StringComparer.Ordinal);
    private static readonly Queue<string> CanonicalProofOrder = new();

    private static readonly JsonSerializerOptions SerializerOptions = new(
        JsonSerializerDefaults.Web)
    {
        MaxDepth = 64,
        PropertyNameCaseInsensitive = false
    };

    internal static TPayload ParseAndValidate<TPayload>(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        Func<TPayload, int> businessIdSelector,
        Func<TPayload, string> userScopeSelector,
        Func<TPayload, int> roleVersionSelector,
        Action<JsonElement>? structuralValidator = null)
        where TPayload : class
    {
        if (expectedBusinessId <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(expectedBusinessId), "Expected business scope must be positive.");
        if (expectedRoleVersion <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(expectedRoleVersion), "Expected role version must be positive.");

        var expectedScope = PosBundleContractGuardV1.NormalizeSha256(
            expectedUserScopeSha256, nameof(expectedUserScopeSha256));
        // Copying means the hash, the canonical comparison and the deserialization all read the
        // same bytes, and the copy can be zeroed without touching the caller's memory.
        var stableInput = canonicalUtf8Json.ToArray();
        try
        {
            RequireCanonicalForm(stableInput);

            if (structuralValidator is not null)
            {
                using var document = JsonDocument.Parse(
                    stableInput,
                    new JsonDocumentOptions
                    {
                        AllowTrailingCommas = false,
                        CommentHandling = JsonCommentHandling.Disallow,
                        MaxDepth = MaximumCanonicalProofs
                    });
                structuralValidator(document.RootElement);
            }

            TPayload payload;
            try
            {
                payload = JsonSerializer.Deserialize<TPayload>(
                    stableInput, SerializerOptions)
                    ?? throw new JsonException("The POS bundle payload cannot be null.");
            }
            catch (JsonException) { throw; }
            catch (Exception exception) when (
                exception is ArgumentException
                or InvalidOperationException
                or NotSupportedException)
            {
                throw new JsonException(
                    "The POS bundle payload violates its v1 contract.", exception);
            }
            // The user scope is compared ordinally with the normalized expected value, so the
            // payload must carry it in exactly that form.
            if (businessIdSelector(payload) != expectedBusinessId
                || !string.Equals(
                    userScopeSelector(payload), expectedScope, StringComparison.Ordinal)
                || roleVersionSelector(payload) != expectedRoleVersion)
            {
                throw new JsonException(
                    "The POS bundle payload scope does not match the active principal.");
            }

            return payload;
        }
        finally { CryptographicOperations.ZeroMemory(stableInput); }
    }

    private static void RequireCanonicalForm(byte[] stableInput)
    {
        var proofKey = Convert.ToHexString(SHA256.HashData(stableInput));
        lock (CanonicalProofLock)
        {
            // A cache hit returns at once; the lock is released during canonicalization, so two
            // threads may check the same bytes at the same time.
            if (CanonicalProofs.Contains(proofKey)) return;
        }

        var canonical = Array.Empty<byte>();
        try
        {
            try { canonical = CanonicalJsonV1.CanonicalizeToUtf8(stableInput); }
            catch (ArgumentException exception)
            {
                throw new JsonException(
                    "The POS bundle payload is not valid canonical JSON.", exception);
            }

            // This is a byte-for-byte comparison: the input passes only if canonicalizing it
            // reproduces it exactly.
            if (!stableInput.AsSpan().SequenceEqual(canonical))
                throw new JsonException(
                    "The POS bundle payload is not in canonical JSON form.");
        }
        finally { CryptographicOperations.ZeroMemory(canonical); }

        lock (CanonicalProofLock)
        {
            // Add returns false when another thread recorded this hash first, so the hash is not
            // queued twice and the queue stays in step with the set.
            if (!CanonicalProofs.Add(proofKey)) return;
            CanonicalProofOrder.Enqueue(proofKey);
            if (CanonicalProofOrder.Count > MaximumCanonicalProofs)
                CanonicalProofs.Remove(CanonicalProofOrder.Dequeue());
        }
    }
}
