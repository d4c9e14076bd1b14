/*
 * Holds the transport records for resuming an edge/bridge session that already exists. The
 * descriptor checks its scope and evidence fields, writes them as compact JSON with keys in fixed
 * alphabetical order, caps the size and hashes those bytes through the shared SHA-256 helper. The
 * completion record carries the cloud's result. The challenge request bundles a code, a recovery
 * request id, a descriptor and a token commitment. Both overridden ToString methods print fixed
 * placeholders instead of identifiers.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Closed local descriptor for recovering one already-existing edge/bridge
/// session.
/// </summary>
public sealed record HybridEdgeBridgeSessionResumeDescriptorV1
{
    /// <summary>
    /// Upper bound on the serialized descriptor in bytes; larger output is zeroed and rejected with
    /// InvalidDataException.
    /// </summary>
    public const int MaximumCanonicalBytes = 4096;

    /// <summary>
    /// Only assigns the fields and checks nothing, so an instance can hold invalid values until
    /// Validate or GetCanonicalJsonUtf8 runs.
    /// </summary>
    public HybridEdgeBridgeSessionResumeDescriptorV1(
        int BusinessId,
        string NodeId,
        Guid CloudBridgeDeviceId,
        Guid BridgeTokenId,
        long CurrentKeyGeneration,
        string CurrentKeyId,
        string ActivationReceiptSha256)
    {
        this.BusinessId = BusinessId;
        this.NodeId = NodeId;
        this.CloudBridgeDeviceId = CloudBridgeDeviceId;
        this.BridgeTokenId = BridgeTokenId;
        this.CurrentKeyGeneration = CurrentKeyGeneration;
        this.CurrentKeyId = CurrentKeyId;
        this.ActivationReceiptSha256 = ActivationReceiptSha256;
    }

    public int BusinessId { get; init; }
    public string NodeId { get; init; }
    public Guid CloudBridgeDeviceId { get; init; }
    public Guid BridgeTokenId { get; init; }
    public long CurrentKeyGeneration { get; init; }
    public string CurrentKeyId { get; init; }
    public string ActivationReceiptSha256 { get; init; }

    public byte[] GetCanonicalJsonUtf8()
    {
        // Validating first makes bad fields throw before any bytes are produced.
        Validate();
        using MemoryStream stream = new();
        // The inner using block disposes the writer, which flushes it, before stream.ToArray reads
        // the buffer; reading earlier could miss buffered bytes.
        using (Utf8JsonWriter writer = new(stream))
        {
            // Keys are written in sorted order and without indentation, so equal field values
            // always yield identical bytes and thus the same hash.
            writer.WriteStartObject();
            writer.WriteString("activationReceiptSha256",
                ActivationReceiptSha256);
            writer.WriteString("bridgeTokenId", BridgeTokenId);
            writer.WriteNumber("businessId", BusinessId);
            writer.WriteString("cloudBridgeDeviceId", CloudBridgeDeviceId);
            writer.WriteNumber("currentKeyGeneration", CurrentKeyGeneration);
            writer.WriteString("currentKeyId", CurrentKeyId);
            writer.WriteString("nodeId", NodeId);
            writer.WriteEndObject();
        }

        byte[] canonical = stream.ToArray();
        // The rejected copy is wiped before throwing so its contents are not left in memory.
        if (canonical.Length > MaximumCanonicalBytes)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                canonical);
            throw new InvalidDataException(
                "The resume descriptor is oversized.");
        }

        return canonical;
    }

    public string ComputeCanonicalSha256()
    {
        // Any validation or size failure throws here, before the try, so there is no buffer to
        // wipe.
        byte[] canonical = GetCanonicalJsonUtf8();
        try
        {
            return HybridEdgeCommandTransportGuardV1.ComputeSha256(canonical);
        }
        finally
        {
            // Runs even if hashing throws, so the canonical bytes are always cleared after use.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                canonical);
        }
    }

    public void Validate()
    {
        // Scope fields are checked by the key bootstrap protocol's rules, then both hash-valued
        // strings by the transport guard.
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ValidateScope(
            BusinessId,
            NodeId,
            CloudBridgeDeviceId,
            BridgeTokenId,
            CurrentKeyGeneration);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(CurrentKeyId,
            nameof(CurrentKeyId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            ActivationReceiptSha256,
            nameof(ActivationReceiptSha256));
    }

    public override string ToString()
    {
        // A constant string, so logging a descriptor never reveals any of its field values.
        return "HybridEdgeBridgeSessionResumeDescriptorV1 { " +
            "Scope = [REDACTED], Generation = [REDACTED], Evidence = [REDACTED] " +
            "}";
    }
}

/// <summary>
/// Cloud completion result carrying the exact current receipt bytes.
/// </summary>
public sealed record HybridEdgeBridgeSessionResumeCompletionTransportV1(
    bool Rotated,
    bool ExactReplay,
    string CompletionReceiptCanonicalBase64Url,
    Guid RecoveryRequestId,
    Guid PairingCodeId,
    Guid ChallengeId,
    int BusinessId,
    string BusinessName,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    long CurrentKeyGeneration,
    string CurrentKeyId,
    string ActivationReceiptSha256,
    DateTimeOffset CompletedAtUtc)
{
    /// <summary>
    /// Redacts scope, business, token and key identifiers and receipt evidence so logging the
    /// completion result never exposes them, matching the redacted descriptor.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder builder = new();
        builder.Append(nameof(HybridEdgeBridgeSessionResumeCompletionTransportV1));
        builder.Append(" { ");
        // Only the two flags are printed; every identifier, name, receipt and timestamp is left
        // out.
        builder.Append($"Rotated = {Rotated}, ExactReplay = {ExactReplay}, ");
        builder.Append("Scope = [REDACTED], Generation = [REDACTED], Evidence = [REDACTED] ");
        builder.Append('}');
        return builder.ToString();
    }
}

/// <summary>
/// The record's built-in ToString prints Code, RecoveryRequestId and TokenCommitmentSha256 as they
/// are, while Descriptor appears through its redacted text.
/// </summary>
public sealed record BridgeSessionResumeChallengeRequestV1(
    string Code,
    Guid RecoveryRequestId,
    HybridEdgeBridgeSessionResumeDescriptorV1 Descriptor,
    string TokenCommitmentSha256);
