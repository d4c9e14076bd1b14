/*
 * Builds, checks, serializes and parses a time-limited ingress record that ties an
 * external-channel request to a business, an optional branch, a bridge device and an authority
 * state. Create and Parse both go through the private constructor, so every instance has passed
 * the same guard checks wherever it came from. GetCanonicalJsonUtf8 writes the fields in a fixed
 * key order and passes the result through the canonical guard with a 16384-byte bound.
 * ComputeCanonicalSha256 hashes that output, and Parse admits input through the matching guard
 * before checking for exactly the written key set.
 */
using System;
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Time-limited ingress evidence for an external-channel request, serialized as canonical JSON.
/// The quoted digest represents the serialized request body; it is not a semantic payload digest.
/// </summary>
public sealed class HybridEdgeExternalChannelIngressEnvelopeV1
{
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// 16 * 1024 = 16384 bytes; it is the bound both when canonicalizing output and when admitting
    /// input to Parse, so both directions share one limit.
    /// </summary>
    public const int MaximumCanonicalBytes = 16 * 1024;
    /// <summary>
    /// Handed to the Scope guard with the enqueued and expiry times; IsCurrentAt does not consult
    /// it and checks only the stored window.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);

    private HybridEdgeExternalChannelIngressEnvelopeV1(Guid requestId, int businessId, int? branchId,
        string channel, string mutationKind, string externalOperationId, string semanticPayloadSha256,
        Guid bridgeDeviceId, long authorityEpoch, string authorityStateDigestSha256, DateTimeOffset enqueuedAtUtc,
        DateTimeOffset expiresAtUtc)
    {
        // Checked before the shared Scope guard; on the Parse path this
        // ArgumentOutOfRangeException is an ArgumentException, so it reaches the caller wrapped in
        // InvalidDataException.
        if (requestId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(requestId));
        // Scope receives null where the heartbeat passes a bridge token id, because this envelope
        // carries none.
        HybridEdgeExternalChannelCanonicalGuardV1.Scope(businessId, branchId, bridgeDeviceId, null, authorityEpoch,
            enqueuedAtUtc, expiresAtUtc, MaximumLifetime);
        RequestId = requestId;
        BusinessId = businessId;
        BranchId = branchId;
        Channel = HybridEdgeExternalChannelCanonicalGuardV1.Identity(channel, 32, nameof(channel));
        MutationKind = HybridEdgeExternalChannelCanonicalGuardV1.Identity(mutationKind, 64, nameof(mutationKind));
        ExternalOperationId = HybridEdgeExternalChannelCanonicalGuardV1.Identity(externalOperationId, 256, nameof(externalOperationId));
        // This is the request-body hash described on the property, not a hash of this envelope;
        // ComputeCanonicalSha256 provides that.
        SemanticPayloadSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(
            semanticPayloadSha256, nameof(semanticPayloadSha256));
        BridgeDeviceId = bridgeDeviceId;
        AuthorityEpoch = authorityEpoch;
        AuthorityStateDigestSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(
            authorityStateDigestSha256, nameof(authorityStateDigestSha256));
        EnqueuedAtUtc = enqueuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
    }

    /// <summary>
    /// Tied to the constant rather than stored, so every instance reports 1; Parse rejects any
    /// other value before construction.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;
    public Guid RequestId { get; }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public string Channel { get; }
    public string MutationKind { get; }
    public string ExternalOperationId { get; }

    /// <summary>
    /// SHA-256 of the serialized request body.
    /// </summary>
    public string SemanticPayloadSha256 { get; }
    public Guid BridgeDeviceId { get; }
    public long AuthorityEpoch { get; }
    public string AuthorityStateDigestSha256 { get; }
    public DateTimeOffset EnqueuedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }

    public static HybridEdgeExternalChannelIngressEnvelopeV1 Create(Guid requestId, int businessId,
        int? branchId, string channel, string mutationKind, string externalOperationId, string semanticPayloadSha256,
        Guid bridgeDeviceId, long authorityEpoch, string authorityStateDigestSha256,
        DateTimeOffset enqueuedAtUtc, DateTimeOffset expiresAtUtc)
    {
        return new HybridEdgeExternalChannelIngressEnvelopeV1(requestId, businessId, branchId, channel, mutationKind,
            externalOperationId, semanticPayloadSha256, bridgeDeviceId, authorityEpoch,
            authorityStateDigestSha256, enqueuedAtUtc, expiresAtUtc);
    }

    /// <summary>
    /// Half-open window with a UTC-only clock: for enqueued 10:00Z and expiry 11:00Z, 10:00Z and
    /// 10:59:59Z are current but 11:00Z is not; 11:30+01:00 is rejected for its offset even though
    /// it is the instant 10:30Z.
    /// </summary>
    public bool IsCurrentAt(DateTimeOffset trustedNowUtc) => trustedNowUtc.Offset == TimeSpan.Zero &&
        EnqueuedAtUtc <= trustedNowUtc && trustedNowUtc < ExpiresAtUtc;

    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        // The writer sits in its own using block so that it is disposed, and its buffered output
        // flushed to the stream, before stream.ToArray() reads the bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Keys are written in ordinal alphabetical order, the same order Parse lists them, so
            // equal field values give identical bytes and an identical hash.
            writer.WriteStartObject();
            writer.WriteNumber("authorityEpoch", AuthorityEpoch);
            writer.WriteString("authorityStateDigestSha256", AuthorityStateDigestSha256);
            // A missing branch is written as an explicit null so the key is always present, which
            // the exact key check in Parse requires.
            if (BranchId is not null) writer.WriteNumber("branchId", BranchId.Value);
            else writer.WriteNull("branchId");
            // The "D" format gives the hyphenated Guid text without braces, so each id has a
            // single written form.
            writer.WriteString("bridgeDeviceId", BridgeDeviceId.ToString("D"));
            writer.WriteNumber("businessId", BusinessId);
            writer.WriteString("channel", Channel);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteString("enqueuedAtUtc", CanonicalUtcTimestampV1.Format(EnqueuedAtUtc));
            writer.WriteString("expiresAtUtc", CanonicalUtcTimestampV1.Format(ExpiresAtUtc));
            writer.WriteString("externalOperationId", ExternalOperationId);
            writer.WriteString("mutationKind", MutationKind);
            writer.WriteString("requestId", RequestId.ToString("D"));
            writer.WriteString("semanticPayloadSha256", SemanticPayloadSha256);
            writer.WriteEndObject();
        }
        // The raw writer output goes through the canonical guard with the 16384-byte bound before
        // it is returned.
        return HybridEdgeExternalChannelCanonicalGuardV1.Canonicalize(stream.ToArray(), MaximumCanonicalBytes);
    }

    /// <summary>
    /// The serialized bytes are zeroed in the finally block whether hashing succeeds or throws.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var bytes = GetCanonicalJsonUtf8();
        try { return HybridEdgeCommandTransportGuardV1.ComputeSha256(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public static HybridEdgeExternalChannelIngressEnvelopeV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // The guard returns its own byte array through bytes; the call is outside the try, so if
        // it throws, the finally block has nothing to zero.
        HybridEdgeExternalChannelCanonicalGuardV1.RequireCanonicalInput(canonicalJsonUtf8, MaximumCanonicalBytes, out var bytes);
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Checks the property set against the thirteen keys that GetCanonicalJsonUtf8 writes.
            HybridEdgeExternalChannelCanonicalGuardV1.RequireExactProperties(root,
                "authorityEpoch", "authorityStateDigestSha256", "branchId", "bridgeDeviceId", "businessId", "channel",
                "contractVersion", "enqueuedAtUtc", "expiresAtUtc", "externalOperationId", "mutationKind",
                "requestId", "semanticPayloadSha256");
            // The version is checked before any other field is read, and its InvalidDataException
            // passes through the first catch unchanged.
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion) throw new InvalidDataException("The external-channel ingress contract is invalid.");
            // Values are read in constructor parameter order, so parsed input gets the same field
            // checks as Create.
            return new HybridEdgeExternalChannelIngressEnvelopeV1(
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "requestId"),
                root.GetProperty("businessId").GetInt32(),
                HybridEdgeExternalChannelCanonicalGuardV1.OptionalInt32(root, "branchId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "channel"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "mutationKind"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "externalOperationId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "semanticPayloadSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "bridgeDeviceId"),
                root.GetProperty("authorityEpoch").GetInt64(),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "authorityStateDigestSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredTimestamp(root, "enqueuedAtUtc"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredTimestamp(root, "expiresAtUtc"));
        }
        catch (InvalidDataException)
        {
            // An InvalidDataException that is already raised keeps its own message and is not
            // wrapped a second time.
            throw;
        }
        catch (Exception error) when (error is ArgumentException or JsonException or FormatException or InvalidOperationException or OverflowException)
        {
            // JsonException covers malformed JSON and ArgumentException covers guard and
            // constructor failures; a businessId of 3000000000 does not fit Int32, so GetInt32
            // raises FormatException, which is also wrapped here.
            throw new InvalidDataException("The external-channel ingress envelope is invalid.", error);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Prints only the contract version and masks the scope and operation fields.
    /// </summary>
    public override string ToString() => $"{nameof(HybridEdgeExternalChannelIngressEnvelopeV1)} {{ " +
        $"ContractVersion = {ContractVersion}, Scope = [PROTECTED], " +
        "Operation = [PROTECTED] }";
}
