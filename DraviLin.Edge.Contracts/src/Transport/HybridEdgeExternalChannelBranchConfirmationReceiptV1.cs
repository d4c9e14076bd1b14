using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Immutable receipt whose every instance has passed the constructor's field checks; signature
/// validity is not part of that and needs Verify.
/// </summary>
public sealed class HybridEdgeExternalChannelBranchConfirmationReceiptV1
{
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// Bound of 24576 bytes, applied both to the canonical bytes Serialize produces and to the raw
    /// input Parse accepts.
    /// </summary>
    public const int MaximumCanonicalBytes = 24 * 1024;
    public const string SignatureDomain =
        "DraviLin.HybridEdge.ExternalChannel.BranchConfirmation.v1";
    public const string ConfirmedOutcome = "received";
    /// <summary>
    /// Scope rejects any receipt whose ExpiresAtUtc minus IssuedAtUtc exceeds this: issued 10:00Z
    /// with expiry 10:00Z the next day passes, while 10:01Z the next day fails.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);

    private HybridEdgeExternalChannelBranchConfirmationReceiptV1(Guid receiptId, Guid requestId,
        int businessId, int? branchId, string nodeId, Guid bridgeDeviceId, Guid bridgeTokenId,
        string channel, string mutationKind, string externalOperationId,
        string semanticPayloadSha256, string ingressEnvelopeSha256, long authorityEpoch,
        string authorityStateDigestSha256, string outcome, DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc, long keyGeneration, string signingKeyId,
        string payloadSha256, string signature, bool validatePayloadHash)
    {
        if (receiptId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(receiptId));
        if (requestId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(requestId));
        // bridgeTokenId is passed as a non-null Guid?, so an empty token is rejected here. The
        // epoch must lie in 1..9007199254740991, and both timestamps must be non-default with a
        // zero offset, in strictly increasing order.
        HybridEdgeExternalChannelCanonicalGuardV1.Scope(businessId, branchId, bridgeDeviceId,
            bridgeTokenId, authorityEpoch, issuedAtUtc, expiresAtUtc, MaximumLifetime);
        ReceiptId = receiptId; RequestId = requestId; BusinessId = businessId; BranchId = branchId;
        // Besides the Identity rules, a node id may not contain whitespace anywhere, so "node a"
        // is rejected although it has no outer spaces.
        NodeId = HybridEdgeExternalChannelCanonicalGuardV1.NodeId(nodeId, nameof(nodeId));
        BridgeDeviceId = bridgeDeviceId; BridgeTokenId = bridgeTokenId;
        // Length caps differ per field: 32 characters for channel, 64 for mutation kind, 256 for
        // the external operation id.
        Channel = HybridEdgeExternalChannelCanonicalGuardV1.Identity(channel, 32, nameof(channel));
        MutationKind = HybridEdgeExternalChannelCanonicalGuardV1.Identity(mutationKind, 64, nameof(mutationKind));
        ExternalOperationId = HybridEdgeExternalChannelCanonicalGuardV1.Identity(externalOperationId, 256, nameof(externalOperationId));
        SemanticPayloadSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(semanticPayloadSha256, nameof(semanticPayloadSha256));
        IngressEnvelopeSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(ingressEnvelopeSha256, nameof(ingressEnvelopeSha256));
        AuthorityEpoch = authorityEpoch;
        AuthorityStateDigestSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(authorityStateDigestSha256, nameof(authorityStateDigestSha256));
        // Ordinal comparison, so "Received" or "received " fails; no other outcome can be
        // represented.
        if (!string.Equals(outcome, ConfirmedOutcome, StringComparison.Ordinal))
            throw new ArgumentException("Only the exact received outcome is supported.", nameof(outcome));
        Outcome = outcome; IssuedAtUtc = issuedAtUtc; ExpiresAtUtc = expiresAtUtc;
        // Zero and negative generations are rejected, so every receipt built here carries a real
        // signing generation.
        if (keyGeneration <= 0) throw new ArgumentOutOfRangeException(nameof(keyGeneration));
        KeyGeneration = keyGeneration;
        SigningKeyId = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(signingKeyId, nameof(signingKeyId));
        PayloadSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(payloadSha256, nameof(payloadSha256));
        // Only bounded by Identity's 128-character rule; whether it is a valid signature is
        // decided later by Verify.
        Signature = HybridEdgeExternalChannelCanonicalGuardV1.Identity(signature, 128, nameof(signature));
        // Must stay after every assignment, because ComputePayloadSha256 serializes the
        // properties. The recomputed hash is compared in fixed time with the claimed one, so a
        // parsed receipt with any edited field fails here.
        if (validatePayloadHash && !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(PayloadSha256, ComputePayloadSha256()))
            throw new InvalidDataException("The branch-confirmation payload hash is invalid.");
    }

    /// <summary>
    /// Always 1; it is serialized and Parse rejects any other value.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;
    public Guid ReceiptId { get; }
    public Guid RequestId { get; }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public string NodeId { get; }
    public Guid BridgeDeviceId { get; }
    public Guid BridgeTokenId { get; }
    public string Channel { get; }
    public string MutationKind { get; }
    public string ExternalOperationId { get; }
    public string SemanticPayloadSha256 { get; }
    public string IngressEnvelopeSha256 { get; }
    public long AuthorityEpoch { get; }
    public string AuthorityStateDigestSha256 { get; }
    public string Outcome { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public long KeyGeneration { get; }
    public string SigningKeyId { get; }
    public string PayloadSha256 { get; }
    public string Signature { get; }

    /// <summary>
    /// Derives all scope and operation fields from the ingress envelope, so the caller supplies
    /// only the receipt id, node, token, time window, generation and key.
    /// </summary>
    public static HybridEdgeExternalChannelBranchConfirmationReceiptV1 Issue(Guid receiptId,
        HybridEdgeExternalChannelIngressEnvelopeV1 ingress, string nodeId, Guid bridgeTokenId,
        DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc, long keyGeneration,
        ECDsa signingKey)
    {
        ArgumentNullException.ThrowIfNull(ingress); ArgumentNullException.ThrowIfNull(signingKey);
        // Storing the key id lets Verify refuse a key other than the one that signed.
        string signingKeyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(signingKey);
        // Binds the receipt to the exact envelope bytes and not only to its semantic payload hash.
        string ingressSha256 = ingress.ComputeCanonicalSha256();
        // The sixty-four zeros and the placeholder signature only have to satisfy the field
        // validators. Serialize(false) leaves out both properties, so they do not influence the
        // hash computed next.
        var template = new HybridEdgeExternalChannelBranchConfirmationReceiptV1(receiptId,
            ingress.RequestId, ingress.BusinessId, ingress.BranchId, nodeId, ingress.BridgeDeviceId,
            bridgeTokenId, ingress.Channel, ingress.MutationKind, ingress.ExternalOperationId,
            ingress.SemanticPayloadSha256, ingressSha256, ingress.AuthorityEpoch,
            ingress.AuthorityStateDigestSha256, ConfirmedOutcome, issuedAtUtc, expiresAtUtc,
            keyGeneration, signingKeyId, new string('0', 64),
            HybridEdgeExternalChannelCanonicalGuardV1.PlaceholderSignature(), false);
        string payloadSha256 = template.ComputePayloadSha256();
        // Second construction with validation on, so the freshly signed receipt is checked the
        // same way a parsed one would be.
        return new HybridEdgeExternalChannelBranchConfirmationReceiptV1(receiptId, ingress.RequestId,
            ingress.BusinessId, ingress.BranchId, nodeId, ingress.BridgeDeviceId, bridgeTokenId,
            ingress.Channel, ingress.MutationKind, ingress.ExternalOperationId,
            ingress.SemanticPayloadSha256, ingressSha256, ingress.AuthorityEpoch,
            ingress.AuthorityStateDigestSha256, ConfirmedOutcome, issuedAtUtc, expiresAtUtc,
            keyGeneration, signingKeyId, payloadSha256,
            HybridEdgeExternalChannelCanonicalGuardV1.Sign(signingKey, payloadSha256), true);
    }

    /// <summary>
    /// Returns false if the key is not P-256, if its key id differs from SigningKeyId, or if the
    /// signature does not match PayloadSha256. Expiry is not checked here.
    /// </summary>
    public bool Verify(ECDsa verificationKey) =>
        HybridEdgeExternalChannelCanonicalGuardV1.Verify(verificationKey, SigningKeyId,
            PayloadSha256, Signature);

    /// <summary>
    /// Issue time is inclusive and expiry exclusive: for 10:00Z–11:00Z, 10:00Z is current and
    /// 11:00Z is not. A clock value with a +02:00 offset returns false even for the same instant.
    /// </summary>
    public bool IsCurrentAt(DateTimeOffset trustedNowUtc) =>
        trustedNowUtc.Offset == TimeSpan.Zero && IssuedAtUtc <= trustedNowUtc &&
        trustedNowUtc < ExpiresAtUtc;

    /// <summary>
    /// Full form including payloadSha256 and signature; this is the byte sequence Parse accepts.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => Serialize(includeEvidence: true);
    /// <summary>
    /// Hash over the evidence-free form, separated by SignatureDomain; the intermediate bytes are
    /// zeroed afterwards.
    /// </summary>
    public string ComputePayloadSha256()
    {
        var payload = Serialize(includeEvidence: false);
        try { return HybridEdgeExternalChannelCanonicalGuardV1.ComputeDomainPayloadSha256(SignatureDomain, payload); }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    public static HybridEdgeExternalChannelBranchConfirmationReceiptV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Rejects empty input, input over 24576 bytes, and input that differs in any byte from its
        // canonicalized form, such as one with extra whitespace or reordered keys. On success,
        // copy holds the raw bytes.
        HybridEdgeExternalChannelCanonicalGuardV1.RequireCanonicalInput(canonicalJsonUtf8,
            MaximumCanonicalBytes, out byte[] copy);
        try
        {
            using var document = JsonDocument.Parse(copy);
            JsonElement root = document.RootElement;
            // Exactly these 22 names: a missing, extra or duplicated property fails before any
            // value is read.
            HybridEdgeExternalChannelCanonicalGuardV1.RequireExactProperties(root,
                "authorityEpoch", "authorityStateDigestSha256", "branchId", "bridgeDeviceId",
                "bridgeTokenId", "businessId", "channel", "contractVersion", "expiresAtUtc",
                "externalOperationId", "ingressEnvelopeSha256", "issuedAtUtc", "keyGeneration",
                "mutationKind", "nodeId", "outcome", "payloadSha256", "receiptId", "requestId",
                "semanticPayloadSha256", "signature", "signingKeyId");
            // A non-integer version throws inside GetInt32, and that exception is converted to
            // InvalidDataException below.
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
                throw new InvalidDataException("The branch-confirmation contract is invalid.");
            // Passing true recomputes the payload hash, but the signature is not checked; callers
            // still need Verify and IsCurrentAt.
            return new HybridEdgeExternalChannelBranchConfirmationReceiptV1(
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "receiptId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "requestId"),
                root.GetProperty("businessId").GetInt32(),
                HybridEdgeExternalChannelCanonicalGuardV1.OptionalInt32(root, "branchId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "nodeId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "bridgeDeviceId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "bridgeTokenId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "channel"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "mutationKind"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "externalOperationId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "semanticPayloadSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "ingressEnvelopeSha256"),
                root.GetProperty("authorityEpoch").GetInt64(),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "authorityStateDigestSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "outcome"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredTimestamp(root, "issuedAtUtc"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredTimestamp(root, "expiresAtUtc"),
                root.GetProperty("keyGeneration").GetInt64(),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "signingKeyId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "payloadSha256"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "signature"), true);
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is ArgumentException or JsonException or FormatException
            or InvalidOperationException or OverflowException)
        { throw new InvalidDataException("The branch-confirmation receipt is invalid.", exception); }
        finally { CryptographicOperations.ZeroMemory(copy); }
    }

    /// <summary>
    /// Properties are written in alphabetical order and then canonicalized. Without evidence,
    /// payloadSha256 and signature are left out, so the hash never covers itself.
    /// </summary>
    private byte[] Serialize(bool includeEvidence)
    {
        using MemoryStream stream = new();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("authorityEpoch", AuthorityEpoch);
            writer.WriteString("authorityStateDigestSha256", AuthorityStateDigestSha256);
            // Null is written explicitly so the property is always present, matching
            // RequireExactProperties and OptionalInt32 on parse.
            if (BranchId is { } branchId) writer.WriteNumber("branchId", branchId);
            else writer.WriteNull("branchId");
            // The "D" format matches the RequiredGuid ParseExact format, so ids round-trip.
            writer.WriteString("bridgeDeviceId", BridgeDeviceId.ToString("D"));
            writer.WriteString("bridgeTokenId", BridgeTokenId.ToString("D"));
            writer.WriteNumber("businessId", BusinessId);
            writer.WriteString("channel", Channel);
            writer.WriteNumber("contractVersion", ContractVersion);
            // Timestamps go through CanonicalUtcTimestampV1 and are read back with its TryParse.
            writer.WriteString("expiresAtUtc", CanonicalUtcTimestampV1.Format(ExpiresAtUtc));
            writer.WriteString("externalOperationId", ExternalOperationId);
            writer.WriteString("ingressEnvelopeSha256", IngressEnvelopeSha256);
            writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(IssuedAtUtc));
            writer.WriteNumber("keyGeneration", KeyGeneration);
            writer.WriteString("mutationKind", MutationKind);
            writer.WriteString("nodeId", NodeId);
            writer.WriteString("outcome", Outcome);
            if (includeEvidence) writer.WriteString("payloadSha256", PayloadSha256);
            writer.WriteString("receiptId", ReceiptId.ToString("D"));
            writer.WriteString("requestId", RequestId.ToString("D"));
            writer.WriteString("semanticPayloadSha256", SemanticPayloadSha256);
            if (includeEvidence) writer.WriteString("signature", Signature);
            writer.WriteString("signingKeyId", SigningKeyId);
            writer.WriteEndObject();
        }
        // Canonicalize also enforces the 24576-byte cap, so an overlong receipt throws
        // InvalidDataException while its hash is computed.
        return HybridEdgeExternalChannelCanonicalGuardV1.Canonicalize(stream.ToArray(),
            MaximumCanonicalBytes);
    }

    /// <summary>
    /// Prints only the version and masks scope, operation and signature.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeExternalChannelBranchConfirmationReceiptV1)} {{ " +
        $"ContractVersion = {ContractVersion}, Scope = [PROTECTED], " +
        $"Operation = [PROTECTED], Signature = [PROTECTED] }}";
}

/// <summary>
/// Field, JSON-shape and signature helpers shared by the receipt. Each validator returns its input
/// unchanged or throws.
/// </summary>
internal static class HybridEdgeExternalChannelCanonicalGuardV1
{
    internal static string Identity(string value, int maximumLength, string name)
    {
        // Rejects null, blank, over-long values, values with leading or trailing whitespace, and
        // values with any control character: " sms" fails while "a b" passes.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(char.IsControl)) throw new ArgumentException(
            "An exact bounded external-channel identity is required.", name);
        return value;
    }
    internal static string NodeId(string value, string name)
    {
        string canonical = Identity(value, 128, name);
        return canonical.Any(character => char.IsWhiteSpace(character) || char.IsControl(character))
            ? throw new ArgumentException("A canonical node identity is required.", name) : canonical;
    }
    internal static string Sha256(string value, string name)
    {
        // The explicit null check gives ArgumentNullException before the format check.
        if (value is null) throw new ArgumentNullException(name);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(value, name);
        return value;
    }
    internal static void Scope(int businessId, int? branchId, Guid bridgeDeviceId,
        Guid? bridgeTokenId, long authorityEpoch, DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc, TimeSpan maximumLifetime)
    {
        // A null branchId or bridgeTokenId skips its own check, but a present value must be
        // positive or non-empty. The span check uses DateTimeOffset subtraction after both offsets
        // are confirmed zero.
        if (businessId <= 0 || (branchId is { } branch && branch <= 0) ||
            bridgeDeviceId == Guid.Empty || (bridgeTokenId is { } token && token == Guid.Empty) ||
            authorityEpoch is <= 0 or > 9_007_199_254_740_991 || issuedAtUtc == default ||
            expiresAtUtc == default || issuedAtUtc.Offset != TimeSpan.Zero ||
            expiresAtUtc.Offset != TimeSpan.Zero || issuedAtUtc >= expiresAtUtc ||
            expiresAtUtc - issuedAtUtc > maximumLifetime)
            throw new ArgumentException("The external-channel authority scope is invalid.");
    }
    internal static byte[] Canonicalize(byte[] raw, int maximumBytes)
    {
        byte[] canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
        // An empty result is treated like an oversized one; the buffer is zeroed before throwing.
        if (canonical.Length is <= 0 || canonical.Length > maximumBytes)
        {
            CryptographicOperations.ZeroMemory(canonical);
            throw new InvalidDataException("The external-channel evidence is empty or oversized.");
        }
        return canonical;
    }
    internal static void RequireCanonicalInput(ReadOnlySpan<byte> input, int maximumBytes,
        out byte[] copy)
    {
        // Size is checked before copying, so oversized input is never duplicated.
        if (input.IsEmpty || input.Length > maximumBytes)
            throw new InvalidDataException("The external-channel evidence is empty or oversized.");
        copy = input.ToArray();
        byte[] canonical;
        try { canonical = Canonicalize(copy, maximumBytes); }
        catch { CryptographicOperations.ZeroMemory(copy); copy = Array.Empty<byte>(); throw; }
        try
        {
            // FixedTimeEquals also returns false when lengths differ, so a canonical form of
            // another length is rejected.
            if (!CryptographicOperations.FixedTimeEquals(copy, canonical))
                throw new InvalidDataException("The external-channel evidence is not canonical.");
        }
        finally { CryptographicOperations.ZeroMemory(canonical); }
    }
    internal static void RequireExactProperties(JsonElement value, params string[] names)
    {
        if (value.ValueKind is not JsonValueKind.Object)
            throw new InvalidDataException("The external-channel evidence shape is invalid.");
        string[] actual = value.EnumerateObject().Select(property => property.Name).ToArray();
        // Counting the names, checking for duplicates and checking that each expected name is
        // present together demand an exact match. Two names differing only in case count as
        // different.
        if (actual.Length != names.Length || actual.Distinct(StringComparer.Ordinal).Count() != actual.Length ||
            names.Any(name => !actual.Contains(name, StringComparer.Ordinal)))
            throw new InvalidDataException("The external-channel evidence shape is invalid.");
    }
    internal static string RequiredString(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind is JsonValueKind.String && root.GetProperty(name).GetString() is { } value
            ? value : throw new InvalidDataException($"The '{name}' member is invalid.");
    internal static string? OptionalString(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind is JsonValueKind.Null ? null : RequiredString(root, name);
    /// <summary>
    /// True only when the generation is 0 and both the key id and the signature are null.
    /// </summary>
    internal static bool IsKeyless(long keyGeneration, string? signingKeyId, string? signature) =>
        keyGeneration == 0 && signingKeyId is null && signature is null;
    internal static Guid RequiredGuid(JsonElement root, string name)
    {
        string value = RequiredString(root, name);
        // The canonical UUID check runs before ParseExact, so only the form the validator accepts
        // reaches parsing.
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value, name);
        return Guid.ParseExact(value, "D");
    }
    /// <summary>
    /// GetInt32 throws for a non-integer or out-of-range number, and Parse wraps that exception.
    /// </summary>
    internal static int? OptionalInt32(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind is JsonValueKind.Null ? null : root.GetProperty(name).GetInt32();
    internal static DateTimeOffset RequiredTimestamp(JsonElement root, string name) =>
        CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out var value)
            ? value : throw new InvalidDataException($"The '{name}' timestamp is invalid.");
    /// <summary>
    /// Delegates domain separation so that hashes for different domains over the same payload
    /// differ.
    /// </summary>
    internal static string ComputeDomainPayloadSha256(string domain, byte[] payload) =>
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ComputeDomainSeparatedSha256(domain, payload);
    internal static string Sign(ECDsa key, string payloadSha256)
    {
        // Only P-256 keys are accepted, matching the check Verify applies.
        if (!EdgeBundleSignatureProtocolV1.IsP256(key)) throw new CryptographicException("A P-256 signing identity is required.");
        byte[] hash = Convert.FromHexString(payloadSha256);
        byte[] raw = Array.Empty<byte>(); byte[] low = Array.Empty<byte>();
        try
        {
            // Signs the precomputed hash as fixed-width r||s, then passes it through
            // P256LowSSignature.Normalize before base64url encoding.
            raw = key.SignHash(hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            low = P256LowSSignature.Normalize(raw);
            return P256LowSSignature.EncodeBase64Url(low);
        }
        finally
        {
            // The hash and both signature buffers are wiped even when signing throws.
            CryptographicOperations.ZeroMemory(hash); CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(low);
        }
    }
    internal static bool Verify(ECDsa key, string signingKeyId, string payloadSha256, string signature)
    {
        byte[] hash = Array.Empty<byte>(); byte[] raw = Array.Empty<byte>();
        try
        {
            // The key id check rejects a valid P-256 key other than the one named in the receipt,
            // without attempting verification.
            if (!EdgeBundleSignatureProtocolV1.IsP256(key) ||
                !string.Equals(EdgeBundleSignatureProtocolV1.ComputeKeyId(key), signingKeyId, StringComparison.Ordinal))
                return false;
            hash = Convert.FromHexString(payloadSha256);
            raw = P256LowSSignature.DecodeBase64Url(signature);
            return key.VerifyHash(hash, raw, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException or FormatException) { return false; }
        finally { CryptographicOperations.ZeroMemory(hash); CryptographicOperations.ZeroMemory(raw); }
    }
    /// <summary>
    /// Signs a fixed dummy hash with a throwaway key created per call, giving a value shaped like a
    /// real signature that passes Identity's length rule.
    /// </summary>
    internal static string PlaceholderSignature()
    { using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256); return Sign(key, new string('1', 64)); }
    /// <summary>
    /// Encodes without a byte order mark and throws on invalid UTF-16 such as a lone surrogate.
    /// </summary>
    internal static byte[] Utf8(string value) => new UTF8Encoding(false, true).GetBytes(value);
}
