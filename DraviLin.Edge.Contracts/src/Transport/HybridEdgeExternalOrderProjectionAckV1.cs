/*
 * Builds, hashes, signs, serializes and parses a record saying that a Bridge applied one
 * projection envelope as a read overlay. The record is bound to that envelope through the SHA-256
 * of the envelope's full canonical JSON. Issuing takes two passes. A probe instance is built with
 * a zero-filled placeholder payload hash and hash checking off. Its payload hash is then computed,
 * and the real instance is built with that hash and checking on. The payload hash covers the
 * canonical JSON without payloadSha256 and signature, mixed with SignatureDomain. Parse reuses the
 * same validating constructor, so a parsed ACK whose stored hash does not match its fields is
 * rejected.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Signed acknowledgement that a Bridge applied a specific projection as read overlay.</summary>
public sealed class HybridEdgeExternalOrderProjectionAckV1
{
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// Size cap of 24 KiB, applied both when serializing and when Parse accepts input.
    /// </summary>
    public const int MaximumCanonicalBytes = 24 * 1024;
    /// <summary>
    /// Domain string passed into the payload hash, so the same field bytes hashed for another
    /// contract give a different digest.
    /// </summary>
    public const string SignatureDomain = "DraviLin.HybridEdge.ExternalOrderProjection.Ack.v1";
    /// <summary>
    /// The only outcome the constructor accepts; it is compared ordinally and case-sensitively.
    /// </summary>
    public const string AppliedOutcome = "read-overlay-applied";

    public int ContractVersion => CurrentContractVersion;
    public Guid AckId { get; }
    public Guid ProjectionId { get; }
    public Guid OperationId { get; }
    public int BusinessId { get; }
    public Guid OrderStableSyncId { get; }
    public long OrderVersion { get; }
    public string CanonicalGraphSha256 { get; }
    public string ProjectionEnvelopeSha256 { get; }
    public string NodeId { get; }
    public Guid BridgeDeviceId { get; }
    public Guid BridgeTokenId { get; }
    public string Outcome { get; }
    public DateTimeOffset AppliedAtUtc { get; }
    public long KeyGeneration { get; }
    public string? SigningKeyId { get; }
    public string PayloadSha256 { get; }
    public string? Signature { get; }
    /// <summary>
    /// SigningKeyId is assigned only in the constructor's signed branch. A keyless ACK therefore
    /// also keeps KeyGeneration at 0 and Signature at null.
    /// </summary>
    public bool IsKeyless => SigningKeyId is null;

    /// <summary>
    /// Used by the issuers. It copies the scope fields from the envelope, fixes the outcome to
    /// AppliedOutcome, and computes ProjectionEnvelopeSha256 by hashing the envelope's whole
    /// canonical JSON, not just its graph.
    /// </summary>
    private HybridEdgeExternalOrderProjectionAckV1(
        Guid ackId,
        HybridEdgeExternalOrderProjectionEnvelopeV1 projection,
        string nodeId,
        Guid bridgeDeviceId,
        Guid bridgeTokenId,
        DateTimeOffset appliedAtUtc,
        long keyGeneration,
        string? signingKeyId,
        string payloadSha256,
        string? signature,
        bool validatePayloadHash)
        : this(ackId, projection.ProjectionId, projection.OperationId, projection.BusinessId, projection.OrderStableSyncId,
            projection.OrderVersion, projection.CanonicalGraphSha256, projection.ComputeCanonicalSha256(),
            nodeId, bridgeDeviceId, bridgeTokenId, AppliedOutcome, appliedAtUtc, keyGeneration, signingKeyId,
            payloadSha256, signature, validatePayloadHash)
    {
    }

    /// <summary>
    /// Validates each field in turn and throws at the first failure. validatePayloadHash is false
    /// only for the issuers' probe instances.
    /// </summary>
    private HybridEdgeExternalOrderProjectionAckV1(
        Guid ackId, Guid projectionId, Guid operationId, int businessId, Guid orderStableSyncId,
        long orderVersion, string canonicalGraphSha256, string projectionEnvelopeSha256, string nodeId,
        Guid bridgeDeviceId, Guid bridgeTokenId, string outcome, DateTimeOffset appliedAtUtc,
        long keyGeneration, string? signingKeyId, string payloadSha256, string? signature, bool validatePayloadHash)
    {
        if (ackId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(ackId));
        AckId = ackId;
        if (projectionId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(projectionId));
        ProjectionId = projectionId;
        if (operationId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(operationId));
        OperationId = operationId;
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        BusinessId = businessId;
        if (orderStableSyncId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(orderStableSyncId));
        OrderStableSyncId = orderStableSyncId;
        // The range is exclusive at both ends: 0 and 9007199254740991 are both rejected, so the
        // largest accepted value is 9007199254740990.
        if (orderVersion is <= 0 or >= 9007199254740991L)
            throw new ArgumentOutOfRangeException(nameof(orderVersion));
        OrderVersion = orderVersion;
        CanonicalGraphSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(
            canonicalGraphSha256, nameof(canonicalGraphSha256));
        ProjectionEnvelopeSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(
            projectionEnvelopeSha256, nameof(projectionEnvelopeSha256));
        NodeId = HybridEdgeExternalChannelCanonicalGuardV1.NodeId(nodeId, nameof(nodeId));
        if (bridgeDeviceId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(bridgeDeviceId));
        BridgeDeviceId = bridgeDeviceId;
        if (bridgeTokenId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(bridgeTokenId));
        BridgeTokenId = bridgeTokenId;
        if (!string.Equals(outcome, AppliedOutcome, StringComparison.Ordinal))
            throw new ArgumentException("The external-order projection outcome is invalid.", nameof(outcome));
        Outcome = outcome;
        // The offset must be exactly zero. The same instant given with a +02:00 offset is
        // rejected, not converted.
        if (appliedAtUtc == default || appliedAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("A canonical UTC apply timestamp is required.", nameof(appliedAtUtc));
        AppliedAtUtc = appliedAtUtc;
        // When the guard treats the triple as keyless, the passed key generation, key id and
        // signature are ignored and the properties keep their defaults. Otherwise all three are
        // validated.
        if (!HybridEdgeExternalChannelCanonicalGuardV1.IsKeyless(keyGeneration, signingKeyId, signature))
        {
            if (keyGeneration <= 0) throw new ArgumentOutOfRangeException(nameof(keyGeneration));
            KeyGeneration = keyGeneration;
            SigningKeyId = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(signingKeyId, nameof(signingKeyId));
            Signature = HybridEdgeExternalChannelCanonicalGuardV1.Identity(signature, 128, nameof(signature));
        }
        // PayloadSha256 is format-checked even for probes, which is why the issuers pass a zero
        // string of the full hex length.
        PayloadSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(payloadSha256, nameof(payloadSha256));
        // ComputePayloadSha256 serializes the properties set above, so this check has to stay
        // last. Setting any property after it would leave that field unchecked by the hash.
        if (validatePayloadHash && !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                PayloadSha256, ComputePayloadSha256()))
            throw new InvalidDataException("The external-order projection ACK hash is invalid.");
    }

    /// <summary>
    /// Probe pass: the first instance supplies the hash. Because payloadSha256 and signature are
    /// left out of the hashed bytes, the placeholder does not change the result. The second
    /// instance's check therefore passes.
    /// </summary>
    public static HybridEdgeExternalOrderProjectionAckV1 IssueKeyless(
        Guid ackId, HybridEdgeExternalOrderProjectionEnvelopeV1 projection, string nodeId,
        Guid bridgeDeviceId, Guid bridgeTokenId, DateTimeOffset appliedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(projection);
        var probe = new HybridEdgeExternalOrderProjectionAckV1(ackId, projection, nodeId, bridgeDeviceId,
            bridgeTokenId, appliedAtUtc, 0, null, new string('0', HybridEdgeCommandTransportGuardV1.Sha256HexLength),
            null, false);
        return new HybridEdgeExternalOrderProjectionAckV1(ackId, projection, nodeId, bridgeDeviceId, bridgeTokenId,
            appliedAtUtc, 0, null, probe.ComputePayloadSha256(), null, true);
    }

    /// <summary>
    /// Signed issue. The key id comes from the signing key and is part of the hashed bytes. The
    /// signature is left out of them, so the probe's placeholder signature only lets the probe
    /// through the signed validation branch.
    /// </summary>
    public static HybridEdgeExternalOrderProjectionAckV1 Issue(
        Guid ackId, HybridEdgeExternalOrderProjectionEnvelopeV1 projection, string nodeId,
        Guid bridgeDeviceId, Guid bridgeTokenId, DateTimeOffset appliedAtUtc, long keyGeneration, ECDsa signingKey)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(signingKey);
        var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(signingKey);
        var placeholder = new string('0', HybridEdgeCommandTransportGuardV1.Sha256HexLength);
        var probe = new HybridEdgeExternalOrderProjectionAckV1(ackId, projection, nodeId, bridgeDeviceId,
            bridgeTokenId, appliedAtUtc, keyGeneration, keyId, placeholder,
            HybridEdgeExternalChannelCanonicalGuardV1.PlaceholderSignature(), false);
        var payloadHash = probe.ComputePayloadSha256();
        return new HybridEdgeExternalOrderProjectionAckV1(ackId, projection, nodeId, bridgeDeviceId, bridgeTokenId,
            appliedAtUtc, keyGeneration, keyId, payloadHash,
            HybridEdgeExternalChannelCanonicalGuardV1.Sign(signingKey, payloadHash), true);
    }

    /// <summary>
    /// Keyless ACKs always fail verification. The payload hash being checked was already matched
    /// against the fields at construction.
    /// </summary>
    public bool Verify(ECDsa verificationKey) => !IsKeyless
        && HybridEdgeExternalChannelCanonicalGuardV1.Verify(verificationKey, SigningKeyId!, PayloadSha256, Signature!);

    /// <summary>
    /// Full wire form, including payloadSha256 and signature; Parse expects exactly this property
    /// set.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => Serialize(true);
    /// <summary>
    /// Hashes the evidence-free serialization under SignatureDomain. signingKeyId stays in the
    /// hashed bytes while the signature does not. The temporary buffer is zeroed whether hashing
    /// succeeds or throws.
    /// </summary>
    public string ComputePayloadSha256()
    {
        var bytes = Serialize(false);
        try
        {
            return HybridEdgeExternalChannelCanonicalGuardV1.ComputeDomainPayloadSha256(SignatureDomain, bytes);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public static HybridEdgeExternalOrderProjectionAckV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Starts as an empty array so the finally block can zero it even when
        // RequireCanonicalInput throws before assigning it.
        var owned = Array.Empty<byte>();
        try
        {
            HybridEdgeExternalChannelCanonicalGuardV1.RequireCanonicalInput(
                canonicalJsonUtf8, MaximumCanonicalBytes, out owned);
            using var document = JsonDocument.Parse(owned);
            var root = document.RootElement;
            // The 18 names match what Serialize(true) writes. Extra or missing properties fail
            // before any value is read.
            HybridEdgeExternalChannelCanonicalGuardV1.RequireExactProperties(root,
                "ackId", "appliedAtUtc", "bridgeDeviceId", "bridgeTokenId", "businessId", "canonicalGraphSha256",
                "contractVersion", "keyGeneration", "nodeId", "operationId", "orderStableSyncId", "orderVersion",
                "outcome", "payloadSha256", "projectionEnvelopeSha256", "projectionId", "signature", "signingKeyId");
            // The version is checked here because the constructor has no version parameter; the
            // property is constant.
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
                throw new InvalidDataException("The external-order projection ACK contract is invalid.");
            // Validation is on, so a payloadSha256 that does not match the parsed fields throws
            // InvalidDataException.
            return new HybridEdgeExternalOrderProjectionAckV1(
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "ackId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "projectionId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "operationId"),
                root.GetProperty("businessId").GetInt32(),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "orderStableSyncId"),
                root.GetProperty("orderVersion").GetInt64(),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "canonicalGraphSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "projectionEnvelopeSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "nodeId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "bridgeDeviceId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "bridgeTokenId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "outcome"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredTimestamp(root, "appliedAtUtc"),
                root.GetProperty("keyGeneration").GetInt64(),
                HybridEdgeExternalChannelCanonicalGuardV1.OptionalString(root, "signingKeyId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "payloadSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.OptionalString(root, "signature"), true);
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is ArgumentException or JsonException or FormatException
            or InvalidOperationException or OverflowException)
        {
            // Parse errors from the listed exception types are wrapped in one
            // InvalidDataException. InvalidDataException passes through unchanged, and any other
            // exception type propagates as is.
            throw new InvalidDataException("The external-order projection ACK is invalid.", exception);
        }
        finally { CryptographicOperations.ZeroMemory(owned); }
    }

    /// <summary>
    /// Writes properties in alphabetical order and then canonicalizes under the 24 KiB cap. A null
    /// signingKeyId or signature is written as JSON null rather than omitted, so the property set
    /// stays complete.
    /// </summary>
    private byte[] Serialize(bool includeEvidence)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // GUIDs use the "D" format: lowercase hex with hyphens.
            writer.WriteString("ackId", AckId.ToString("D"));
            writer.WriteString("appliedAtUtc", CanonicalUtcTimestampV1.Format(AppliedAtUtc));
            writer.WriteString("bridgeDeviceId", BridgeDeviceId.ToString("D"));
            writer.WriteString("bridgeTokenId", BridgeTokenId.ToString("D"));
            writer.WriteNumber("businessId", BusinessId);
            writer.WriteString("canonicalGraphSha256", CanonicalGraphSha256);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteNumber("keyGeneration", KeyGeneration);
            writer.WriteString("nodeId", NodeId);
            writer.WriteString("operationId", OperationId.ToString("D"));
            writer.WriteString("orderStableSyncId", OrderStableSyncId.ToString("D"));
            writer.WriteNumber("orderVersion", OrderVersion);
            writer.WriteString("outcome", Outcome);
            // Omitted from hashed bytes, since a hash cannot cover itself.
            if (includeEvidence) writer.WriteString("payloadSha256", PayloadSha256);
            writer.WriteString("projectionEnvelopeSha256", ProjectionEnvelopeSha256);
            writer.WriteString("projectionId", ProjectionId.ToString("D"));
            if (includeEvidence) { if (Signature is null) writer.WriteNull("signature"); else writer.WriteString("signature", Signature); }
            // Written in both modes, so the key identity is covered by the payload hash and the
            // signature.
            if (SigningKeyId is null) writer.WriteNull("signingKeyId"); else writer.WriteString("signingKeyId", SigningKeyId);
            writer.WriteEndObject();
        }
        return HybridEdgeExternalChannelCanonicalGuardV1.Canonicalize(stream.ToArray(), MaximumCanonicalBytes);
    }

    /// <summary>
    /// Hides scope fields and signature so logs do not expose them.
    /// </summary>
    public override string ToString() =>
        nameof(HybridEdgeExternalOrderProjectionAckV1) + " { " +
        $"ContractVersion = {ContractVersion}, Scope = [PROTECTED], " +
        "Signature = [PROTECTED] }";
}
