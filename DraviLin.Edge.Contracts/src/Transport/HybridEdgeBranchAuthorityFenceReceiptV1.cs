/*
 * Builds, signs, parses and checks a P-256 signed receipt that records a branch-authority
 * domain-intake fence and its pending counts. Issue first builds a draft with a placeholder hash
 * and signature, hashes the draft's serialization without those two members, signs that hash and
 * then builds the final instance. The constructor validates every field and can recompute the
 * payload hash to bind it to the fields. Parse accepts only bytes identical to what Serialize
 * emits, so one receipt has exactly one encoding. Verify checks the key id and the signature, and
 * IsCurrentAt checks the issue-to-expiry window.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// A P-256 edge-key signed receipt issued by the local branch-authority
/// service after its domain intake has stopped, carrying the counts of its
/// pending domains.
/// </summary>
public sealed class HybridEdgeBranchAuthorityFenceReceiptV1
{
    /// <summary>
    /// Caps ExpiresAtUtc minus IssuedAtUtc in Validate: issued 10:00:00 and expiring 10:02:00
    /// passes, but expiring 10:02:01 is rejected.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(2);

    public const int CurrentContractVersion = 1;

    /// <summary>
    /// Domain separator for the UTF-8 canonical JSON receipt payload.
    /// </summary>
    public const string SignatureDomain =
        "DraviLin.HybridEdge.BranchAuthority.DomainIntakeFence.v1";

    /// <summary>
    /// Parse rejects input over 32768 bytes before any JSON parsing happens.
    /// </summary>
    public const int MaximumCanonicalBytes = 32 * 1024;

    /// <summary>
    /// Compared against string.Length, so this counts UTF-16 code units, not bytes.
    /// </summary>
    public const int MaximumNodeIdLength = 128;

    /// <summary>
    /// Serialized as contractVersion, and Parse rejects any other value.
    /// </summary>
    public int ContractVersion => CurrentContractVersion;

    public Guid ReceiptId { get; }

    public int BusinessId { get; }

    public int? BranchId { get; }

    public string NodeId { get; }

    public Guid BridgeDeviceId { get; }

    public Guid BridgeTokenId { get; }

    public long AuthorityEpoch { get; }

    public string AuthorityStateDigestSha256 { get; }

    public string AuthorityDigestSha256 { get; }

    public DateTimeOffset AuthorityExpiresAtUtc { get; }

    public long DomainIntakeFenceRevision { get; }

    public DateTimeOffset DomainIntakeStoppedAtUtc { get; }

    public string PendingSnapshotSha256 { get; }

    public int PendingJournalCount { get; }

    public int AckUncertainCount { get; }

    public int OutboxCount { get; }

    public long JournalHighWater { get; }

    public DateTimeOffset IssuedAtUtc { get; }

    public DateTimeOffset ExpiresAtUtc { get; }

    public long KeyGeneration { get; }

    public string SigningKeyId { get; }

    public string PayloadSha256 { get; }

    public string Signature { get; }

    /// <summary>
    /// True only when all three counts are zero; JournalHighWater plays no part.
    /// </summary>
    public bool HasEmptyPendingFence =>
        PendingJournalCount == 0 && AckUncertainCount == 0 && OutboxCount == 0;

    /// <summary>
    /// Assigns the fields, then Validate throws ArgumentException for any bad binding. When
    /// validatePayloadHash is set, it also recomputes the payload hash from the fields and compares
    /// it in fixed time, throwing InvalidDataException on mismatch. Issue passes false only for its
    /// draft, whose hash is not yet known.
    /// </summary>
    private HybridEdgeBranchAuthorityFenceReceiptV1(
        Guid receiptId,
        int businessId,
        int? branchId,
        string nodeId,
        Guid bridgeDeviceId,
        Guid bridgeTokenId,
        long authorityEpoch,
        string authorityStateDigestSha256,
        string authorityDigestSha256,
        DateTimeOffset authorityExpiresAtUtc,
        long domainIntakeFenceRevision,
        DateTimeOffset domainIntakeStoppedAtUtc,
        string pendingSnapshotSha256,
        int pendingJournalCount,
        int ackUncertainCount,
        int outboxCount,
        long journalHighWater,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        long keyGeneration,
        string signingKeyId,
        string payloadSha256,
        string signature,
        bool validatePayloadHash)
    {
        ReceiptId = receiptId;
        BusinessId = businessId;
        BranchId = branchId;
        NodeId = nodeId;
        BridgeDeviceId = bridgeDeviceId;
        BridgeTokenId = bridgeTokenId;
        AuthorityEpoch = authorityEpoch;
        AuthorityStateDigestSha256 = authorityStateDigestSha256;
        AuthorityDigestSha256 = authorityDigestSha256;
        AuthorityExpiresAtUtc = authorityExpiresAtUtc;
        DomainIntakeFenceRevision = domainIntakeFenceRevision;
        DomainIntakeStoppedAtUtc = domainIntakeStoppedAtUtc;
        PendingSnapshotSha256 = pendingSnapshotSha256;
        PendingJournalCount = pendingJournalCount;
        AckUncertainCount = ackUncertainCount;
        OutboxCount = outboxCount;
        JournalHighWater = journalHighWater;
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        KeyGeneration = keyGeneration;
        SigningKeyId = signingKeyId;
        PayloadSha256 = payloadSha256;
        Signature = signature;
        // Validation runs before the hash check, so ComputePayloadSha256 only ever serializes
        // fields that passed the format rules.
        Validate();
        if (validatePayloadHash &&
            !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                PayloadSha256,
                ComputePayloadSha256()))
        {
            throw new InvalidDataException(
                "The branch-authority fence receipt payload hash is invalid.");
        }
    }

    public static HybridEdgeBranchAuthorityFenceReceiptV1 Issue(
        Guid receiptId,
        int businessId,
        int? branchId,
        string nodeId,
        Guid bridgeDeviceId,
        Guid bridgeTokenId,
        long authorityEpoch,
        string authorityStateDigestSha256,
        string authorityDigestSha256,
        DateTimeOffset authorityExpiresAtUtc,
        long domainIntakeFenceRevision,
        DateTimeOffset domainIntakeStoppedAtUtc,
        string pendingSnapshotSha256,
        int pendingJournalCount,
        int ackUncertainCount,
        int outboxCount,
        long journalHighWater,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        long keyGeneration,
        ECDsa signingKey)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        // Other curves are refused before any key id or hash work is done.
        if (!EdgeBundleSignatureProtocolV1.IsP256(signingKey))
        {
            throw new CryptographicException("A P-256 signing identity is required.");
        }
        var signingKeyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(signingKey);
        // The draft carries 64 '0' characters as its hash and a throwaway signature only so that
        // Validate's format checks pass. Neither member is written when includeEvidence is false,
        // so the hash computed from the draft equals the final receipt's payload hash.
        var unsigned = new HybridEdgeBranchAuthorityFenceReceiptV1(
            receiptId,
            businessId,
            branchId,
            nodeId,
            bridgeDeviceId,
            bridgeTokenId,
            authorityEpoch,
            authorityStateDigestSha256,
            authorityDigestSha256,
            authorityExpiresAtUtc,
            domainIntakeFenceRevision,
            domainIntakeStoppedAtUtc,
            pendingSnapshotSha256,
            pendingJournalCount,
            ackUncertainCount,
            outboxCount,
            journalHighWater,
            issuedAtUtc,
            expiresAtUtc,
            keyGeneration,
            signingKeyId,
            new string('0', 64),
            CreatePlaceholderSignature(),
            validatePayloadHash: false);
        // Both the key id and the times are already in the draft, so the signed payload covers
        // them.
        var payloadSha256 = unsigned.ComputePayloadSha256();
        // The final build uses validatePayloadHash: true, which recomputes the hash and confirms
        // it matches what was just signed.
        return new HybridEdgeBranchAuthorityFenceReceiptV1(
            receiptId,
            businessId,
            branchId,
            nodeId,
            bridgeDeviceId,
            bridgeTokenId,
            authorityEpoch,
            authorityStateDigestSha256,
            authorityDigestSha256,
            authorityExpiresAtUtc,
            domainIntakeFenceRevision,
            domainIntakeStoppedAtUtc,
            pendingSnapshotSha256,
            pendingJournalCount,
            ackUncertainCount,
            outboxCount,
            journalHighWater,
            issuedAtUtc,
            expiresAtUtc,
            keyGeneration,
            signingKeyId,
            payloadSha256,
            SignPayloadHash(signingKey, payloadSha256),
            validatePayloadHash: true);
    }

    /// <summary>
    /// Returns false rather than throwing for a non-P-256 key, a key whose computed id differs from
    /// SigningKeyId, or malformed hex or base64url. It verifies the stored PayloadSha256, which the
    /// constructor has already tied to the fields. Parse does not check the signature, so callers
    /// need this call to establish who issued the receipt.
    /// </summary>
    public bool Verify(ECDsa verificationKey)
    {
        ArgumentNullException.ThrowIfNull(verificationKey);
        if (!EdgeBundleSignatureProtocolV1.IsP256(verificationKey) ||
            !string.Equals(
                EdgeBundleSignatureProtocolV1.ComputeKeyId(verificationKey),
                SigningKeyId,
                StringComparison.Ordinal))
        {
            return false;
        }
        // These start empty so the finally block can zero whatever was allocated, even when
        // decoding throws partway through.
        var payloadHash = Array.Empty<byte>();
        var signature = Array.Empty<byte>();
        try
        {
            payloadHash = Convert.FromHexString(PayloadSha256);
            signature = P256LowSSignature.DecodeBase64Url(Signature);
            // The signature is fixed-width r followed by s, the same format SignPayloadHash
            // produces.
            return verificationKey.VerifyHash(
                payloadHash,
                signature,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (
            exception is ArgumentException or CryptographicException or FormatException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadHash);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>
    /// The window is half-open, with the start included and the end excluded: issued 10:00 and
    /// expiring 10:02 is current at 10:01:59 but not at 10:02. A clock value that is not in UTC
    /// offset zero is never current. AuthorityExpiresAtUtc is not consulted here.
    /// </summary>
    public bool IsCurrentAt(DateTimeOffset trustedNowUtc) =>
        trustedNowUtc.Offset == TimeSpan.Zero &&
        IssuedAtUtc <= trustedNowUtc &&
        trustedNowUtc < ExpiresAtUtc;

    /// <summary>
    /// The full form includes payloadSha256 and signature; it is the only byte sequence Parse
    /// accepts.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => Serialize(includeEvidence: true);

    /// <summary>
    /// Hashes the full form, so the result differs from PayloadSha256, which leaves out the
    /// evidence members and is domain-separated.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var utf8 = GetCanonicalJsonUtf8();
        try
        {
            return HybridEdgeCommandTransportGuardV1.ComputeSha256(utf8);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(utf8);
        }
    }

    /// <summary>
    /// The signed form leaves out payloadSha256 and signature so the hash does not depend on
    /// itself. The SignatureDomain prefix keeps this hash distinct from hashes of the same bytes
    /// used elsewhere.
    /// </summary>
    public string ComputePayloadSha256()
    {
        var utf8 = Serialize(includeEvidence: false);
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                .ComputeDomainSeparatedSha256(SignatureDomain, utf8);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(utf8);
        }
    }

    public static HybridEdgeBranchAuthorityFenceReceiptV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // An empty or oversized input fails before the input is copied or parsed.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw new InvalidDataException(
                "The branch-authority fence receipt is empty or oversized.");
        }
        // The copy gives an owned buffer that the later canonical comparison reads and the finally
        // block zeroes.
        var bytes = canonicalJsonUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Must match Serialize's write order, which is ordinal alphabetical. SequenceEqual
            // requires every member exactly once, in this order, with no extras, so a missing,
            // duplicated or unknown member fails the shape check.
            var expectedNames = new[]
            {
                "ackUncertainCount",
                "authorityDigestSha256",
                "authorityEpoch",
                "authorityExpiresAtUtc",
                "authorityStateDigestSha256",
                "branchId",
                "bridgeDeviceId",
                "bridgeTokenId",
                "businessId",
                "contractVersion",
                "domainIntakeFenceRevision",
                "domainIntakeStoppedAtUtc",
                "expiresAtUtc",
                "issuedAtUtc",
                "journalHighWater",
                "keyGeneration",
                "nodeId",
                "outboxCount",
                "payloadSha256",
                "pendingJournalCount",
                "pendingSnapshotSha256",
                "receiptId",
                "signature",
                "signingKeyId"
            };
            // contractVersion is read only after the name check has passed, so it is present. A
            // non-numeric value throws here and is wrapped below.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.EnumerateObject().Select(property => property.Name).SequenceEqual(
                    expectedNames,
                    StringComparer.Ordinal) ||
                root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
            {
                throw new InvalidDataException(
                    "The branch-authority fence receipt shape is invalid.");
            }
            var receiptId = RequiredGuid(root, "receiptId");
            // A non-number throws InvalidOperationException, and a value outside Int32 range such
            // as 3000000000 throws FormatException; the catch below turns both into
            // InvalidDataException.
            var businessId = root.GetProperty("businessId").GetInt32();
            // An explicit JSON null is allowed and means no branch.
            int? branchId = OptionalInt32(root, "branchId");
            var nodeId = RequiredString(root, "nodeId");
            var bridgeDeviceId = RequiredGuid(root, "bridgeDeviceId");
            var bridgeTokenId = RequiredGuid(root, "bridgeTokenId");
            var authorityEpoch = root.GetProperty("authorityEpoch").GetInt64();
            var authorityStateDigestSha256 = RequiredString(root, "authorityStateDigestSha256");
            var authorityDigestSha256 = RequiredString(root, "authorityDigestSha256");
            var authorityExpiresAtUtc = RequiredTimestamp(root, "authorityExpiresAtUtc");
            var domainIntakeFenceRevision =
                root.GetProperty("domainIntakeFenceRevision").GetInt64();
            var domainIntakeStoppedAtUtc =
                RequiredTimestamp(root, "domainIntakeStoppedAtUtc");
            var pendingSnapshotSha256 = RequiredString(root, "pendingSnapshotSha256");
            var pendingJournalCount = root.GetProperty("pendingJournalCount").GetInt32();
            var ackUncertainCount = root.GetProperty("ackUncertainCount").GetInt32();
            var outboxCount = root.GetProperty("outboxCount").GetInt32();
            var journalHighWater = root.GetProperty("journalHighWater").GetInt64();
            var issuedAtUtc = RequiredTimestamp(root, "issuedAtUtc");
            var expiresAtUtc = RequiredTimestamp(root, "expiresAtUtc");
            var keyGeneration = root.GetProperty("keyGeneration").GetInt64();
            var signingKeyId = RequiredString(root, "signingKeyId");
            var payloadSha256 = RequiredString(root, "payloadSha256");
            var signature = RequiredString(root, "signature");
            // The constructor revalidates every field and checks that payloadSha256 matches the
            // fields, but it does not check the signature.
            var parsed = new HybridEdgeBranchAuthorityFenceReceiptV1(
                receiptId,
                businessId,
                branchId,
                nodeId,
                bridgeDeviceId,
                bridgeTokenId,
                authorityEpoch,
                authorityStateDigestSha256,
                authorityDigestSha256,
                authorityExpiresAtUtc,
                domainIntakeFenceRevision,
                domainIntakeStoppedAtUtc,
                pendingSnapshotSha256,
                pendingJournalCount,
                ackUncertainCount,
                outboxCount,
                journalHighWater,
                issuedAtUtc,
                expiresAtUtc,
                keyGeneration,
                signingKeyId,
                payloadSha256,
                signature,
                validatePayloadHash: true);
            // Reserializing and comparing bytes rejects any alternate spelling the reader
            // tolerates, such as extra whitespace, escaped characters or other number forms.
            // FixedTimeEquals also returns false when the lengths differ.
            canonical = parsed.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(bytes, canonical))
            {
                throw new InvalidDataException(
                    "The branch-authority fence receipt is not canonical.");
            }
            return parsed;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException or
                FormatException or OverflowException)
        {
            throw new InvalidDataException(
                "The branch-authority fence receipt is invalid.",
                exception);
        }
        finally
        {
            // Both buffers are cleared on success and on every failure path.
            CryptographicOperations.ZeroMemory(bytes);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Identifiers and counters must be positive, or non-negative for the counts; a null BranchId
    /// passes. AuthorityEpoch is capped at 2^53 - 1, which is 9007199254740991, the largest integer
    /// a double holds exactly. The times must satisfy stop ≤ issued &lt; expiry ≤ issued + 2
    /// minutes, and all four must be at UTC offset zero. Because &amp;&amp; binds tighter than ||,
    /// authority expiry may fall before the intake stop only when IsDurableEpoch returns true for
    /// the epoch.
    /// </summary>
    private void Validate()
    {
        if (ReceiptId == Guid.Empty ||
            BusinessId <= 0 ||
            BranchId is <= 0 ||
            BridgeDeviceId == Guid.Empty ||
            BridgeTokenId == Guid.Empty ||
            AuthorityEpoch <= 0 ||
            AuthorityEpoch > (1L << 53) - 1 ||
            DomainIntakeFenceRevision <= 0 ||
            PendingJournalCount < 0 ||
            AckUncertainCount < 0 ||
            OutboxCount < 0 ||
            JournalHighWater < 0 ||
            KeyGeneration <= 0 ||
            !IsCanonicalNodeId(NodeId) ||
            AuthorityExpiresAtUtc.Offset != TimeSpan.Zero ||
            DomainIntakeStoppedAtUtc.Offset != TimeSpan.Zero ||
            IssuedAtUtc.Offset != TimeSpan.Zero ||
            ExpiresAtUtc.Offset != TimeSpan.Zero ||
            AuthorityExpiresAtUtc < DomainIntakeStoppedAtUtc &&
                !HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(AuthorityEpoch) ||
            DomainIntakeStoppedAtUtc > IssuedAtUtc ||
            IssuedAtUtc >= ExpiresAtUtc ||
            ExpiresAtUtc - IssuedAtUtc > MaximumLifetime)
        {
            throw new ArgumentException(
                "The branch-authority fence receipt binding is invalid.");
        }
        // Each digest-like string, including the key id, must pass the SHA-256 text format check.
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            AuthorityStateDigestSha256,
            nameof(AuthorityStateDigestSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            AuthorityDigestSha256,
            nameof(AuthorityDigestSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            PendingSnapshotSha256,
            nameof(PendingSnapshotSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            SigningKeyId,
            nameof(SigningKeyId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            PayloadSha256,
            nameof(PayloadSha256));
        // The signature is decoded only to prove it is well-formed, and the bytes are discarded.
        // It is not checked against any key here.
        var signature = P256LowSSignature.DecodeBase64Url(Signature);
        CryptographicOperations.ZeroMemory(signature);
    }

    /// <summary>
    /// Writes members in ordinal alphabetical order, the order Parse expects, without indentation.
    /// When includeEvidence is false, payloadSha256 and signature are omitted. The writer's using
    /// block closes before ToArray so its buffered output is flushed into the stream first.
    /// </summary>
    private byte[] Serialize(bool includeEvidence)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("ackUncertainCount", AckUncertainCount);
            writer.WriteString("authorityDigestSha256", AuthorityDigestSha256);
            writer.WriteNumber("authorityEpoch", AuthorityEpoch);
            writer.WriteString(
                "authorityExpiresAtUtc",
                CanonicalUtcTimestampV1.Format(AuthorityExpiresAtUtc));
            writer.WriteString("authorityStateDigestSha256", AuthorityStateDigestSha256);
            // A missing branch is written as an explicit null so the member is always present, as
            // Parse requires.
            if (BranchId is { } branchId)
            {
                writer.WriteNumber("branchId", branchId);
            }
            else
            {
                writer.WriteNull("branchId");
            }
            // Guids are written in D format, which RequiredGuid reads back with ParseExact "D".
            writer.WriteString("bridgeDeviceId", BridgeDeviceId);
            writer.WriteString("bridgeTokenId", BridgeTokenId);
            writer.WriteNumber("businessId", BusinessId);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteNumber("domainIntakeFenceRevision", DomainIntakeFenceRevision);
            writer.WriteString(
                "domainIntakeStoppedAtUtc",
                CanonicalUtcTimestampV1.Format(DomainIntakeStoppedAtUtc));
            writer.WriteString(
                "expiresAtUtc",
                CanonicalUtcTimestampV1.Format(ExpiresAtUtc));
            writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(IssuedAtUtc));
            writer.WriteNumber("journalHighWater", JournalHighWater);
            writer.WriteNumber("keyGeneration", KeyGeneration);
            writer.WriteString("nodeId", NodeId);
            writer.WriteNumber("outboxCount", OutboxCount);
            if (includeEvidence)
            {
                writer.WriteString("payloadSha256", PayloadSha256);
            }
            writer.WriteNumber("pendingJournalCount", PendingJournalCount);
            writer.WriteString("pendingSnapshotSha256", PendingSnapshotSha256);
            writer.WriteString("receiptId", ReceiptId);
            if (includeEvidence)
            {
                writer.WriteString("signature", Signature);
            }
            writer.WriteString("signingKeyId", SigningKeyId);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Signs the hash bytes directly with SignHash, so the signature covers exactly the
    /// domain-separated hash. The result is normalized to low-S and then base64url-encoded, and
    /// every intermediate buffer is zeroed.
    /// </summary>
    private static string SignPayloadHash(ECDsa key, string payloadSha256)
    {
        var payload = Convert.FromHexString(payloadSha256);
        var raw = Array.Empty<byte>();
        var normalized = Array.Empty<byte>();
        try
        {
            raw = key.SignHash(payload, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            normalized = P256LowSSignature.Normalize(raw);
            return P256LowSSignature.EncodeBase64Url(normalized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    /// <summary>
    /// A fresh key signs a fixed dummy hash only so the draft holds a well-formed signature. The
    /// key is discarded, and the value never reaches a returned receipt.
    /// </summary>
    private static string CreatePlaceholderSignature()
    {
#pragma warning disable CA5401
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
#pragma warning restore CA5401
        return SignPayloadHash(key, new string('1', 64));
    }

    /// <summary>
    /// Accepts 1 to 128 characters with no whitespace or control character anywhere in the value.
    /// </summary>
    private static bool IsCanonicalNodeId(string value)
    {
        var length = value.Length;
        return length > 0 &&
            length <= MaximumNodeIdLength &&
            string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
            !value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character));
    }

    /// <summary>
    /// Rejects every non-string kind, including JSON null and numbers.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
    {
        if (root.GetProperty(name).ValueKind == JsonValueKind.String &&
            root.GetProperty(name).GetString() is { } value)
        {
            return value;
        }
        throw new InvalidDataException($"The '{name}' member is invalid.");
    }

    /// <summary>
    /// The text must pass the canonical UUID check before ParseExact "D" converts it.
    /// </summary>
    private static Guid RequiredGuid(JsonElement root, string name)
    {
        var text = RequiredString(root, name);
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(text, name);
        return Guid.ParseExact(text, "D");
    }

    /// <summary>
    /// Only an explicit JSON null gives null; any other non-number throws in GetInt32. Zero or
    /// negative values get through here and are rejected later by Validate.
    /// </summary>
    private static int? OptionalInt32(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind == JsonValueKind.Null
            ? null
            : root.GetProperty(name).GetInt32();

    /// <summary>
    /// The text must match the canonical UTC timestamp form, and a failed parse throws.
    /// </summary>
    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name)
    {
        if (!CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out var value))
        {
            throw new InvalidDataException($"The '{name}' timestamp is invalid.");
        }
        return value;
    }

    /// <summary>
    /// Only the receipt id, business id and epoch appear; digests, node and bridge ids, and the
    /// signature are left out.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeBranchAuthorityFenceReceiptV1)} {{ " +
        $"ReceiptId = {ReceiptId:D}, BusinessId = {BusinessId}, " +
        $"AuthorityEpoch = {AuthorityEpoch}, Evidence = [REDACTED] }}";
}
