/*
 * Defines the header name and the opaque identifier format for prepared order generations,
 * together with the records that describe a registration, a prepared generation and the result of
 * a claim. An opaque id is 32 random bytes in unpadded base64url, and only strings that re-encode
 * to exactly themselves are accepted as canonical. The records override ToString so their contents
 * are masked.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderPreparedGenerationProtocolV2 {
    internal const string HeaderName = "X-Hybrid-Edge-Order-Prepared-Generation";
    internal const int OpaqueIdBytes = 32;
    /// <summary>
    /// 32 bytes need 44 base64 characters with one '=' pad, which leaves 43 once the pad is
    /// trimmed.
    /// </summary>
    internal const int OpaqueIdLength = 43;

    internal static bool IsCanonicalOpaqueId(string? value) {
        // Checking the length and the base64url alphabet first means only candidate strings reach
        // the decoder.
        if (value is null || value.Length != OpaqueIdLength || value.Any(static character =>
                character is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_')))
            return false;
        try {
            // Maps back to the standard alphabet and appends the single pad that a 43-character
            // value needs.
            byte[] bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=");
            try {
                // 43 characters carry 258 bits against 256 bits of data, so the last character has
                // 2 spare bits. A string with those bits set decodes to the same 32 bytes but
                // re-encodes differently, so the ordinal comparison rejects it.
                return bytes.Length == OpaqueIdBytes && string.Equals(value, ToBase64Url(bytes), StringComparison.Ordinal);
            } finally {
                CryptographicOperations.ZeroMemory(bytes);
            }
        } catch (FormatException) { return false; }
    }
    internal static string CreateOpaqueId() {
        // The random bytes live only on the stack and are zeroed after encoding.
        Span<byte> bytes = stackalloc byte[OpaqueIdBytes];
        RandomNumberGenerator.Fill(bytes);
        try { return ToBase64Url(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    private static string ToBase64Url(ReadOnlySpan<byte> value) => Convert.ToBase64String(value, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

internal sealed record HybridEdgePosOrderPreparedGenerationRegistrationV2(
    string OperationId,
    string IdempotencyKey,
    string CanonicalPayloadSha256,
    HybridEdgePosCommandDescriptorV2 Descriptor,
    HybridEdgeBundleAcquisitionAuthorityBinding Authority,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
    DateTimeOffset CommandNotBeforeUtc,
    DateTimeOffset ExpiresAtUtc) {
    /// <summary>
    /// Init-only flag that defaults to false unless it is set when the record is created.
    /// </summary>
    internal bool SignedWindowsAreEvidence { get; init; }
    /// <summary>
    /// The fixed text keeps the operation, payload hash, authority and pins out of logs and string
    /// formatting.
    /// </summary>
    public override string ToString() => "HybridEdgePosOrderPreparedGenerationRegistrationV2 { Operation = [REDACTED], Payload = [PROTECTED], Authority = [PROTECTED], BundlePins = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderPreparedGenerationV2(
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
    DateTimeOffset TrustedNowUtc) {
    public override string ToString() => "HybridEdgePosOrderPreparedGenerationV2 { BundlePins = [PROTECTED] }";
}

internal sealed record HybridEdgePosOrderPreparedGenerationClaimResultV2(
    HybridEdgePosOrderPreparedGenerationClaimKindV2 Kind,
    HybridEdgePosOrderPreparedGenerationV2? Generation) {
    /// <summary>
    /// A successful claim always carries its generation, while a rejection carries only the kind
    /// the caller passes in and a null generation.
    /// </summary>
    internal static HybridEdgePosOrderPreparedGenerationClaimResultV2 Acquired(HybridEdgePosOrderPreparedGenerationV2 generation) => new(HybridEdgePosOrderPreparedGenerationClaimKindV2.Acquired, generation);
    internal static HybridEdgePosOrderPreparedGenerationClaimResultV2 Rejected(HybridEdgePosOrderPreparedGenerationClaimKindV2 kind) => new(kind, null);
}
