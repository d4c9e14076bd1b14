namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Validates the canonical v1 POS bootstrap payload JSON.
/// </summary>
public static class PosBootstrapPayloadV1Validator
{
    /// <summary>Validates canonical payload bytes against expected scoped binding.</summary>
    /// <param name="canonicalUtf8Json">The decrypted canonical UTF-8 JSON payload.</param>
    /// <param name="expectedBusinessId">The exact business that opened the bundle.</param>
    /// <param name="expectedUserScopeSha256">The canonical principal role-scope hash.</param>
    /// <param name="expectedRoleVersion">The role version from the principal assertion.</param>
    /// <returns>The validated immutable payload.</returns>
    public static PosBootstrapPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // Size is checked before parsing, so oversized input is rejected without being read into a
        // JSON document.
        EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        // The selectors let the shared parser compare the parsed scope against the expected
        // business, hash and role version after deserialization.
        return PosBundlePayloadParserV1.ParseAndValidate<PosBootstrapPayloadV1>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            payload => payload.Scope.BusinessId,
            payload => payload.Scope.UserScopeSha256,
            payload => payload.Scope.RoleVersion,
            null);
    }

    /// <summary>Validates the canonical payload byte-count bound.</summary>
    /// <param name="canonicalPayloadBytes">
    /// The canonical UTF-8 JSON byte count before parsing.
    /// </param>
    public static void EnsureCanonicalPayloadSize(int canonicalPayloadBytes)
    {
        // The upper bound is inclusive: exactly 4,194,304 bytes passes and one byte more fails;
        // the negative check guards callers that pass a computed count.
        if (canonicalPayloadBytes is < 0 or > PosBootstrapPayloadV1.MaximumCanonicalPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(canonicalPayloadBytes),
                "The canonical POS bootstrap payload exceeds its byte bound.");
        }
    }
}
