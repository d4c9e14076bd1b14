/*
 * Builds, hashes, signs, serializes and parses a short-lived status heartbeat for an
 * external-channel bridge, either keyless or signed with an ECDSA key. Both issuers run the
 * private constructor twice: a template with the hash check off yields the domain-bound payload
 * digest, and the returned instance is built with that digest and the check on. The digest covers
 * every field except payloadSha256 and signature, which only the full canonical form carries.
 * Verify checks the signature over that stored digest, and Parse rebuilds an instance with the
 * hash check on, so every instance a caller can obtain has a digest that matches its fields.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Short-lived, ECDSA-signed status heartbeat for an external-channel bridge. Its payload digest is bound to the
/// dedicated domain separator shown below; a keyless value never verifies.
/// </summary>
public sealed class HybridEdgeExternalChannelSignedHeartbeatV1
{
    public const int CurrentContractVersion = 1;
    public const int MaximumCanonicalBytes = 16 * 1024;
    /// <summary>
    /// Mixed with the unsigned serialization into the payload digest; changing this text changes
    /// every digest, so heartbeats signed under the old text would no longer verify.
    /// </summary>
    public const string SignatureDomain = "DraviLin.HybridEdge.ExternalChannel.SignedHeartbeat.v1";
    /// <summary>
    /// One minute, handed to the Scope guard with the issue and expiry times.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(1);

    /// <summary>
    /// validatePayloadHash is false only for the issuers' local templates, which are never
    /// returned; Issue, IssueKeyless and Parse all pass true for the instance they hand out.
    /// </summary>
    private HybridEdgeExternalChannelSignedHeartbeatV1(Guid heartbeatId, int businessId, int? branchId,
        string nodeId, Guid bridgeDeviceId, Guid bridgeTokenId, long authorityEpoch,
        string authorityStateDigestSha256, DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc,
        long keyGeneration, string? signingKeyId, string payloadSha256, string? signature, bool validatePayloadHash)
    {
        if (heartbeatId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(heartbeatId));
        // Unlike the ingress envelope, this passes the bridge token id to Scope.
        HybridEdgeExternalChannelCanonicalGuardV1.Scope(businessId, branchId, bridgeDeviceId, bridgeTokenId,
            authorityEpoch, issuedAtUtc, expiresAtUtc, MaximumLifetime);
        HeartbeatId = heartbeatId;
        BusinessId = businessId;
        BranchId = branchId;
        NodeId = HybridEdgeExternalChannelCanonicalGuardV1.NodeId(nodeId, nameof(nodeId));
        BridgeDeviceId = bridgeDeviceId;
        BridgeTokenId = bridgeTokenId;
        AuthorityEpoch = authorityEpoch;
        AuthorityStateDigestSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(
            authorityStateDigestSha256, nameof(authorityStateDigestSha256));
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        // When the guard reports the triple as keyless, KeyGeneration, SigningKeyId and Signature
        // keep their defaults of 0, null and null whatever was passed; otherwise the generation
        // must be positive and both strings are checked.
        if (!HybridEdgeExternalChannelCanonicalGuardV1.IsKeyless(keyGeneration, signingKeyId, signature))
        {
            if (keyGeneration <= 0) throw new ArgumentOutOfRangeException(nameof(keyGeneration));
            KeyGeneration = keyGeneration;
            SigningKeyId = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(signingKeyId!, nameof(signingKeyId));
            Signature = HybridEdgeExternalChannelCanonicalGuardV1.Identity(signature!, 128, nameof(signature));
        }
        PayloadSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(payloadSha256, nameof(payloadSha256));
        // The check runs after every other field is assigned because ComputePayloadSha256
        // serializes the assigned fields; it compares in fixed time, and a mismatch throws
        // InvalidDataException, which Parse rethrows unchanged.
        if (validatePayloadHash && !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
            PayloadSha256, ComputePayloadSha256())) throw new InvalidDataException("The external-channel heartbeat payload hash is invalid.");
    }

    public int ContractVersion => CurrentContractVersion;
    public Guid HeartbeatId { get; }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public string NodeId { get; }
    public Guid BridgeDeviceId { get; }
    public Guid BridgeTokenId { get; }
    public long AuthorityEpoch { get; }
    public string AuthorityStateDigestSha256 { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public long KeyGeneration { get; }
    public string? SigningKeyId { get; }
    public string PayloadSha256 { get; }
    public string? Signature { get; }
    /// <summary>
    /// Depends on SigningKeyId alone; the constructor sets it together with Signature, so a keyed
    /// instance has both.
    /// </summary>
    public bool IsKeyless => SigningKeyId is null;

    public static HybridEdgeExternalChannelSignedHeartbeatV1 IssueKeyless(Guid heartbeatId, int businessId,
        int? branchId, string nodeId, Guid bridgeDeviceId, Guid bridgeTokenId, long authorityEpoch,
        string authorityStateDigestSha256, DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc)
    {
        // The placeholder digest and the disabled check let the template exist before its digest
        // is known; the placeholder never enters the digest, because ComputePayloadSha256
        // serializes without payloadSha256.
        var template = new HybridEdgeExternalChannelSignedHeartbeatV1(heartbeatId, businessId, branchId, nodeId,
            bridgeDeviceId, bridgeTokenId, authorityEpoch, authorityStateDigestSha256, issuedAtUtc, expiresAtUtc,
            0, null, new string('0', 64), null, false);
        // Rebuilt with the computed digest and the check on, so the returned heartbeat passes the
        // same hash check as a parsed one.
        return new HybridEdgeExternalChannelSignedHeartbeatV1(heartbeatId, businessId, branchId, nodeId,
            bridgeDeviceId, bridgeTokenId, authorityEpoch, authorityStateDigestSha256, issuedAtUtc, expiresAtUtc,
            0, null, template.ComputePayloadSha256(), null, true);
    }

    public static HybridEdgeExternalChannelSignedHeartbeatV1 Issue(Guid heartbeatId, int businessId,
        int? branchId, string nodeId, Guid bridgeDeviceId, Guid bridgeTokenId, long authorityEpoch,
        string authorityStateDigestSha256, DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc,
        long keyGeneration, ECDsa signingKey)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        // The key id is derived from the signing key and stored as signingKeyId, a field inside
        // the hashed form, so the digest is bound to this key.
        var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(signingKey);
        // The template gets the same key generation and key id as the final instance, plus a
        // placeholder signature, because Serialize(false) includes both key fields; any difference
        // would make the final construction fail its hash check.
        var template = new HybridEdgeExternalChannelSignedHeartbeatV1(heartbeatId, businessId, branchId, nodeId,
            bridgeDeviceId, bridgeTokenId, authorityEpoch, authorityStateDigestSha256, issuedAtUtc, expiresAtUtc,
            keyGeneration, keyId, new string('0', 64),
            HybridEdgeExternalChannelCanonicalGuardV1.PlaceholderSignature(), false);
        var digest = template.ComputePayloadSha256();
        // The signature is made over the digest string, and the final constructor recomputes and
        // compares that digest before returning.
        return new HybridEdgeExternalChannelSignedHeartbeatV1(heartbeatId, businessId, branchId, nodeId,
            bridgeDeviceId, bridgeTokenId, authorityEpoch, authorityStateDigestSha256, issuedAtUtc, expiresAtUtc,
            keyGeneration, keyId, digest, HybridEdgeExternalChannelCanonicalGuardV1.Sign(signingKey, digest), true);
    }

    public bool Verify(ECDsa verificationKey)
    {
        // A keyless heartbeat returns false without using the key. The signature is checked
        // against the stored PayloadSha256 without recomputing it, relying on construction having
        // already matched that digest to the fields.
        return !IsKeyless && HybridEdgeExternalChannelCanonicalGuardV1.Verify(verificationKey, SigningKeyId!,
            PayloadSha256, Signature!);
    }

    /// <summary>Strictly dates the heartbeat from the supplied trusted current UTC time.</summary>
    public bool IsCurrentAt(DateTimeOffset trustedNowUtc) => trustedNowUtc.Offset == TimeSpan.Zero &&
        IssuedAtUtc <= trustedNowUtc && trustedNowUtc < ExpiresAtUtc;

    /// <summary>
    /// Hashes the form without payloadSha256 and signature, so the digest never depends on itself
    /// or on the signature made over it; the bytes are zeroed afterward even if hashing fails.
    /// </summary>
    public string ComputePayloadSha256()
    {
        var bytes = Serialize(false);
        try { return HybridEdgeExternalChannelCanonicalGuardV1.ComputeDomainPayloadSha256(SignatureDomain, bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// The full form adds payloadSha256 and signature to the hashed fields, and it is the form that
    /// Parse accepts.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => Serialize(true);

    public static HybridEdgeExternalChannelSignedHeartbeatV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // The guard returns its own copy through bytes, and the finally block below zeroes that
        // copy after parsing.
        HybridEdgeExternalChannelCanonicalGuardV1.RequireCanonicalInput(canonicalJsonUtf8, MaximumCanonicalBytes, out var bytes);
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Fifteen keys are required, the full set that Serialize(true) writes; a keyless
            // heartbeat still carries signingKeyId and signature, as null.
            HybridEdgeExternalChannelCanonicalGuardV1.RequireExactProperties(root,
                "authorityEpoch", "authorityStateDigestSha256", "branchId", "bridgeDeviceId", "bridgeTokenId", "businessId",
                "contractVersion", "expiresAtUtc", "heartbeatId", "issuedAtUtc", "keyGeneration", "nodeId",
                "payloadSha256", "signature", "signingKeyId");
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion) throw new InvalidDataException("The external-channel heartbeat contract is invalid.");
            // The final true turns on the payload hash check, so a heartbeat whose fields were
            // altered after issue is rejected here, before any signature check.
            return new HybridEdgeExternalChannelSignedHeartbeatV1(
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "heartbeatId"),
                root.GetProperty("businessId").GetInt32(),
                HybridEdgeExternalChannelCanonicalGuardV1.OptionalInt32(root, "branchId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "nodeId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "bridgeDeviceId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "bridgeTokenId"),
                root.GetProperty("authorityEpoch").GetInt64(),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "authorityStateDigestSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredTimestamp(root, "issuedAtUtc"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredTimestamp(root, "expiresAtUtc"),
                root.GetProperty("keyGeneration").GetInt64(),
                HybridEdgeExternalChannelCanonicalGuardV1.OptionalString(root, "signingKeyId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "payloadSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.OptionalString(root, "signature"), true);
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception error) when (error is ArgumentException or JsonException or FormatException or InvalidOperationException or OverflowException)
        {
            // Guard, JSON and value-reading failures are all reported to the caller as a single
            // InvalidDataException, with the original error kept as the inner exception.
            throw new InvalidDataException("The external-channel signed heartbeat is invalid.", error);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Keys are written in ordinal order; payloadSha256 and signature sort between nodeId and
    /// signingKeyId, so dropping them for the digest leaves the remaining keys in the same order.
    /// </summary>
    private byte[] Serialize(bool includeEvidence)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("authorityEpoch", AuthorityEpoch);
            writer.WriteString("authorityStateDigestSha256", AuthorityStateDigestSha256);
            if (BranchId is not null) writer.WriteNumber("branchId", BranchId.Value);
            else writer.WriteNull("branchId");
            writer.WriteString("bridgeDeviceId", BridgeDeviceId.ToString("D"));
            writer.WriteString("bridgeTokenId", BridgeTokenId.ToString("D"));
            writer.WriteNumber("businessId", BusinessId);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteString("expiresAtUtc", CanonicalUtcTimestampV1.Format(ExpiresAtUtc));
            writer.WriteString("heartbeatId", HeartbeatId.ToString("D"));
            writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(IssuedAtUtc));
            writer.WriteNumber("keyGeneration", KeyGeneration);
            writer.WriteString("nodeId", NodeId);
            if (includeEvidence)
            {
                writer.WriteString("payloadSha256", PayloadSha256);
                if (Signature is null) writer.WriteNull("signature"); else writer.WriteString("signature", Signature);
            }
            // Written after the evidence block because signingKeyId sorts last; a keyless
            // heartbeat writes it as null so the key is always present.
            if (SigningKeyId is null) writer.WriteNull("signingKeyId"); else writer.WriteString("signingKeyId", SigningKeyId);
            writer.WriteEndObject();
        }
        // Both the digest form and the full form pass through the same canonical guard with the
        // 16384-byte bound.
        return HybridEdgeExternalChannelCanonicalGuardV1.Canonicalize(stream.ToArray(), MaximumCanonicalBytes);
    }
}
