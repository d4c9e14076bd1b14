/*
 * Builds, signs, parses and checks a cloud-signed receipt tying a bridge's drained local state to
 * a new proposed authority epoch. Every instance passes through the private constructor, which
 * assigns fields, runs Validate and can recheck the payload hash. Issue constructs twice: first
 * with placeholder evidence so Validate passes and the evidence-free payload hash can be computed,
 * then with that hash and a low-S P-256 signature over it. Parse accepts only bytes that equal the
 * re-serialized canonical form of the receipt they describe. Verify checks the key identity and
 * signature, IsCurrentAt checks the validity window, and byte buffers are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Cloud-signed proof that the bridge drained one post-emergency state generation and
/// domain intake remained closed until this new generation was recorded.
/// </summary>
public sealed class HybridEdgeBranchReconciliationReceiptV1
{
    /// <summary>
    /// Written as contractVersion, and Parse rejects any other value.
    /// </summary>
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// Parse rejects input above 32 * 1024 = 32768 bytes before any JSON parsing.
    /// </summary>
    public const int MaximumCanonicalBytes = 32 * 1024;
    /// <summary>
    /// Length cap that Validate applies to AppliedCloudWatermark; NodeId has its own cap of 128.
    /// </summary>
    public const int MaximumWatermarkLength = 256;
    /// <summary>
    /// Passed as the domain, together with the evidence-free serialization, to the domain-separated
    /// hash that yields PayloadSha256, so changing it changes every payload hash.
    /// </summary>
    public const string SignatureDomain = "DraviLin.HybridEdge.BranchAuthority.Reconciliation.v1";
    /// <summary>
    /// Validate rejects ExpiresAt minus IssuedAt above two minutes; exactly two minutes is
    /// accepted.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// IssuedAt must be at least 60 seconds after CloudAuthorityChangedAt: changed at 12:00:00 and
    /// issued at 12:00:59 gives 59 seconds and is rejected, issued at 12:01:00 is accepted.
    /// </summary>
    public static readonly TimeSpan MinimumEmergencyCooldown = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Single construction path for Issue and Parse, so every instance has passed Validate;
    /// validatePayloadHash is false only for Issue's first pass, whose placeholder hash cannot
    /// match.
    /// </summary>
    private HybridEdgeBranchReconciliationReceiptV1(
        Guid receiptId,
        int businessId,
        int? branchId,
        string nodeId,
        Guid bridgeDeviceId,
        Guid bridgeTokenId,
        long sourceBridgeAuthorityEpoch,
        string sourceBridgeStateDigestSha256,
        long cloudAuthorityEpoch,
        string cloudAuthorityStateDigestSha256,
        DateTimeOffset cloudAuthorityChangedAtUtc,
        long proposedBridgeAuthorityEpoch,
        long domainIntakeFenceRevision,
        DateTimeOffset domainIntakeStoppedAtUtc,
        string pendingSnapshotSha256,
        int pendingJournalCount,
        int ackUncertainCount,
        int outboxCount,
        long journalHighWater,
        long cloudAppliedJournalHighWater,
        Guid cloudSnapshotId,
        string appliedCloudWatermark,
        string appliedCloudSnapshotSha256,
        DateTimeOffset bridgeAppliedAtUtc,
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
        SourceBridgeAuthorityEpoch = sourceBridgeAuthorityEpoch;
        SourceBridgeStateDigestSha256 = sourceBridgeStateDigestSha256;
        CloudAuthorityEpoch = cloudAuthorityEpoch;
        CloudAuthorityStateDigestSha256 = cloudAuthorityStateDigestSha256;
        CloudAuthorityChangedAtUtc = cloudAuthorityChangedAtUtc;
        ProposedBridgeAuthorityEpoch = proposedBridgeAuthorityEpoch;
        DomainIntakeFenceRevision = domainIntakeFenceRevision;
        DomainIntakeStoppedAtUtc = domainIntakeStoppedAtUtc;
        PendingSnapshotSha256 = pendingSnapshotSha256;
        PendingJournalCount = pendingJournalCount;
        AckUncertainCount = ackUncertainCount;
        OutboxCount = outboxCount;
        JournalHighWater = journalHighWater;
        CloudAppliedJournalHighWater = cloudAppliedJournalHighWater;
        CloudSnapshotId = cloudSnapshotId;
        AppliedCloudWatermark = appliedCloudWatermark;
        AppliedCloudSnapshotSha256 = appliedCloudSnapshotSha256;
        BridgeAppliedAtUtc = bridgeAppliedAtUtc;
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        KeyGeneration = keyGeneration;
        SigningKeyId = signingKeyId;
        PayloadSha256 = payloadSha256;
        Signature = signature;

        // Validate runs before the hash check, so the hash is recomputed only over validated
        // fields; its ArgumentException becomes InvalidDataException when reached through Parse.
        Validate();
        // The recomputed hash comes from Serialize(false), which omits payloadSha256 and
        // signature, so the stored hash can be checked against the fields without depending on
        // itself.
        if (validatePayloadHash &&
            !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(PayloadSha256, ComputePayloadSha256()))
        {
            throw new InvalidDataException("The reconciliation receipt payload hash is invalid.");
        }
    }

    public int ContractVersion => CurrentContractVersion;
    public Guid ReceiptId { get; }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public string NodeId { get; }
    public Guid BridgeDeviceId { get; }
    public Guid BridgeTokenId { get; }
    public long SourceBridgeAuthorityEpoch { get; }
    public string SourceBridgeStateDigestSha256 { get; }
    public long CloudAuthorityEpoch { get; }
    public string CloudAuthorityStateDigestSha256 { get; }
    public DateTimeOffset CloudAuthorityChangedAtUtc { get; }
    public long ProposedBridgeAuthorityEpoch { get; }
    public long DomainIntakeFenceRevision { get; }
    public DateTimeOffset DomainIntakeStoppedAtUtc { get; }
    public string PendingSnapshotSha256 { get; }
    public int PendingJournalCount { get; }
    public int AckUncertainCount { get; }
    public int OutboxCount { get; }
    public long JournalHighWater { get; }
    public long CloudAppliedJournalHighWater { get; }
    public Guid CloudSnapshotId { get; }
    public string AppliedCloudWatermark { get; }
    public string AppliedCloudSnapshotSha256 { get; }
    public DateTimeOffset BridgeAppliedAtUtc { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public long KeyGeneration { get; }
    public string SigningKeyId { get; }
    public string PayloadSha256 { get; }
    public string Signature { get; }

    /// <summary>
    /// Repeats conditions Validate already enforces (zero counts, cloud high water at or above the
    /// local one), so it is true for every constructed instance.
    /// </summary>
    public bool HasExactlyDrainedLocalState =>
        PendingJournalCount == 0 &&
        AckUncertainCount == 0 &&
        OutboxCount == 0 &&
        CloudAppliedJournalHighWater >= JournalHighWater;

    /// <summary>
    /// Rejects a null or non-P-256 key, derives the signing key id from the key, then builds the
    /// receipt twice so the payload hash can be computed on a fully validated instance before
    /// signing.
    /// </summary>
    public static HybridEdgeBranchReconciliationReceiptV1 Issue(
        Guid receiptId,
        int businessId,
        int? branchId,
        string nodeId,
        Guid bridgeDeviceId,
        Guid bridgeTokenId,
        long sourceBridgeAuthorityEpoch,
        string sourceBridgeStateDigestSha256,
        long cloudAuthorityEpoch,
        string cloudAuthorityStateDigestSha256,
        DateTimeOffset cloudAuthorityChangedAtUtc,
        long proposedBridgeAuthorityEpoch,
        long domainIntakeFenceRevision,
        DateTimeOffset domainIntakeStoppedAtUtc,
        string pendingSnapshotSha256,
        int pendingJournalCount,
        int ackUncertainCount,
        int outboxCount,
        long journalHighWater,
        long cloudAppliedJournalHighWater,
        Guid cloudSnapshotId,
        string appliedCloudWatermark,
        string appliedCloudSnapshotSha256,
        DateTimeOffset bridgeAppliedAtUtc,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        long keyGeneration,
        ECDsa signingKey)
    {
        ArgumentNullException.ThrowIfNull(signingKey);
        if (!EdgeBundleSignatureProtocolV1.IsP256(signingKey))
        {
            throw new CryptographicException("A P-256 signing identity is required.");
        }
        // Serialize(false) still writes signingKeyId, so the key id is part of the hashed and
        // signed payload.
        string keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(signingKey);
        // First pass: 64 '0' characters and a throwaway signature only need to pass Validate's
        // format checks, and both are excluded from the payload hash.
        var unsigned = new HybridEdgeBranchReconciliationReceiptV1(
            receiptId,
            businessId,
            branchId,
            nodeId,
            bridgeDeviceId,
            bridgeTokenId,
            sourceBridgeAuthorityEpoch,
            sourceBridgeStateDigestSha256,
            cloudAuthorityEpoch,
            cloudAuthorityStateDigestSha256,
            cloudAuthorityChangedAtUtc,
            proposedBridgeAuthorityEpoch,
            domainIntakeFenceRevision,
            domainIntakeStoppedAtUtc,
            pendingSnapshotSha256,
            pendingJournalCount,
            ackUncertainCount,
            outboxCount,
            journalHighWater,
            cloudAppliedJournalHighWater,
            cloudSnapshotId,
            appliedCloudWatermark,
            appliedCloudSnapshotSha256,
            bridgeAppliedAtUtc,
            issuedAtUtc,
            expiresAtUtc,
            keyGeneration,
            keyId,
            new string('0', 64),
            CreatePlaceholderSignature(),
            validatePayloadHash: false);
        // Placeholders do not affect this hash because the evidence-free serialization leaves out
        // payloadSha256 and signature.
        string payloadSha256 = unsigned.ComputePayloadSha256();
        // Final instance carries the real hash and signature; validatePayloadHash true recomputes
        // the hash once more against the fields.
        return new HybridEdgeBranchReconciliationReceiptV1(
            receiptId,
            businessId,
            branchId,
            nodeId,
            bridgeDeviceId,
            bridgeTokenId,
            sourceBridgeAuthorityEpoch,
            sourceBridgeStateDigestSha256,
            cloudAuthorityEpoch,
            cloudAuthorityStateDigestSha256,
            cloudAuthorityChangedAtUtc,
            proposedBridgeAuthorityEpoch,
            domainIntakeFenceRevision,
            domainIntakeStoppedAtUtc,
            pendingSnapshotSha256,
            pendingJournalCount,
            ackUncertainCount,
            outboxCount,
            journalHighWater,
            cloudAppliedJournalHighWater,
            cloudSnapshotId,
            appliedCloudWatermark,
            appliedCloudSnapshotSha256,
            bridgeAppliedAtUtc,
            issuedAtUtc,
            expiresAtUtc,
            keyGeneration,
            keyId,
            payloadSha256,
            SignPayloadHash(signingKey, payloadSha256),
            validatePayloadHash: true);
    }

    /// <summary>
    /// Returns false rather than throwing for a wrong key, a non-P-256 key or malformed evidence;
    /// only a null key throws.
    /// </summary>
    public bool Verify(ECDsa verificationKey)
    {
        ArgumentNullException.ThrowIfNull(verificationKey);
        // A key whose computed id differs from SigningKeyId is rejected before any signature math.
        if (!EdgeBundleSignatureProtocolV1.IsP256(verificationKey) ||
            !string.Equals(EdgeBundleSignatureProtocolV1.ComputeKeyId(verificationKey), SigningKeyId, StringComparison.Ordinal))
        {
            return false;
        }

        // Starting as empty arrays lets the finally block zero whichever buffers were actually
        // decoded.
        byte[] payloadHash = Array.Empty<byte>();
        byte[] lowS = Array.Empty<byte>();
        try
        {
            payloadHash = Convert.FromHexString(PayloadSha256);
            lowS = P256LowSSignature.DecodeBase64Url(Signature);
            // Verifies against the stored PayloadSha256 rather than a recomputed one; construction
            // already proved that hash matches the fields.
            return verificationKey.VerifyHash(payloadHash, lowS, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException or FormatException)
        {
            // Hex, base64url or crypto decoding failures all count as an invalid signature.
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadHash);
            CryptographicOperations.ZeroMemory(lowS);
        }
    }

    /// <summary>
    /// A non-zero offset returns false; the window includes IssuedAt and excludes ExpiresAt, so
    /// with expiry at 10:02:00 a trusted time of exactly 10:02:00 is no longer current.
    /// </summary>
    public bool IsCurrentAt(DateTimeOffset trustedNowUtc) =>
        trustedNowUtc.Offset == TimeSpan.Zero &&
        IssuedAtUtc <= trustedNowUtc &&
        trustedNowUtc < ExpiresAtUtc;

    /// <summary>
    /// Full form including payloadSha256 and signature; Parse requires input bytes to equal this
    /// exactly.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => Serialize(true);

    /// <summary>
    /// Plain SHA-256 of the full canonical bytes, evidence included, unlike the payload hash, which
    /// omits evidence and adds the signature domain.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        byte[] bytes = GetCanonicalJsonUtf8();
        try
        {
            return HybridEdgeCommandTransportGuardV1.ComputeSha256(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// This is the value that gets signed: domain-separated hash of the serialization without
    /// payloadSha256 and signature.
    /// </summary>
    public string ComputePayloadSha256()
    {
        byte[] bytes = Serialize(false);
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ComputeDomainSeparatedSha256(
                SignatureDomain,
                bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Size check, exact member list and order, typed reads, constructor validation with hash
    /// check, then byte-for-byte canonical comparison; every rejection surfaces as
    /// InvalidDataException.
    /// </summary>
    public static HybridEdgeBranchReconciliationReceiptV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Empty input and anything above MaximumCanonicalBytes are rejected before allocation or
        // parsing.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw new InvalidDataException("The reconciliation receipt is empty or oversized.");
        }
        // Copied to an array so it can be compared with the re-serialized bytes and zeroed
        // afterwards.
        byte[] candidateBytes = canonicalJsonUtf8.ToArray();
        byte[] canonicalBytes = Array.Empty<byte>();
        try
        {
            using JsonDocument document = JsonDocument.Parse(candidateBytes);
            JsonElement root = document.RootElement;
            // Names are in ordinal order and match Serialize's write order; a field added to
            // Serialize must be inserted here at the same sorted position.
            string[] names =
            [
                "ackUncertainCount", "appliedCloudSnapshotSha256", "appliedCloudWatermark", "branchId",
                "bridgeAppliedAtUtc", "bridgeDeviceId", "bridgeTokenId", "businessId",
                "cloudAppliedJournalHighWater", "cloudAuthorityChangedAtUtc", "cloudAuthorityEpoch",
                "cloudAuthorityStateDigestSha256", "cloudSnapshotId", "contractVersion",
                "domainIntakeFenceRevision", "domainIntakeStoppedAtUtc", "expiresAtUtc", "issuedAtUtc",
                "journalHighWater", "keyGeneration", "nodeId", "outboxCount", "payloadSha256",
                "pendingJournalCount", "pendingSnapshotSha256", "proposedBridgeAuthorityEpoch",
                "receiptId", "signature", "signingKeyId", "sourceBridgeAuthorityEpoch",
                "sourceBridgeStateDigestSha256"
            ];
            // SequenceEqual over the enumerated names rejects missing, extra, duplicated or
            // reordered members, so the GetProperty calls below always find their member.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.EnumerateObject().Select(static value => value.Name).SequenceEqual(names, StringComparer.Ordinal) ||
                root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
            {
                throw new InvalidDataException("The reconciliation receipt shape is invalid.");
            }

            Guid receiptId = RequiredGuid(root, "receiptId");
            // GetInt32 and GetInt64 throw on non-numbers or out-of-range values; those exceptions
            // are wrapped below.
            int businessId = root.GetProperty("businessId").GetInt32();
            // Only branchId may be JSON null; OptionalInt32 maps it to a null value.
            int? branchId = OptionalInt32(root, "branchId");
            string nodeId = RequiredString(root, "nodeId");
            Guid bridgeDeviceId = RequiredGuid(root, "bridgeDeviceId");
            Guid bridgeTokenId = RequiredGuid(root, "bridgeTokenId");
            long sourceAuthorityEpoch = root.GetProperty("sourceBridgeAuthorityEpoch").GetInt64();
            string sourceDigest = RequiredString(root, "sourceBridgeStateDigestSha256");
            long cloudAuthorityEpoch = root.GetProperty("cloudAuthorityEpoch").GetInt64();
            string cloudDigest = RequiredString(root, "cloudAuthorityStateDigestSha256");
            DateTimeOffset cloudAuthorityChangedAt = RequiredTimestamp(root, "cloudAuthorityChangedAtUtc");
            long proposedEpoch = root.GetProperty("proposedBridgeAuthorityEpoch").GetInt64();
            long fenceRevision = root.GetProperty("domainIntakeFenceRevision").GetInt64();
            DateTimeOffset stoppedAt = RequiredTimestamp(root, "domainIntakeStoppedAtUtc");
            string pendingDigest = RequiredString(root, "pendingSnapshotSha256");
            int pendingJournalCount = root.GetProperty("pendingJournalCount").GetInt32();
            int ackUncertainCount = root.GetProperty("ackUncertainCount").GetInt32();
            int outboxCount = root.GetProperty("outboxCount").GetInt32();
            long journalHighWater = root.GetProperty("journalHighWater").GetInt64();
            long cloudHighWater = root.GetProperty("cloudAppliedJournalHighWater").GetInt64();
            Guid cloudSnapshotId = RequiredGuid(root, "cloudSnapshotId");
            string appliedWatermark = RequiredString(root, "appliedCloudWatermark");
            string appliedDigest = RequiredString(root, "appliedCloudSnapshotSha256");
            DateTimeOffset appliedAt = RequiredTimestamp(root, "bridgeAppliedAtUtc");
            DateTimeOffset issuedAt = RequiredTimestamp(root, "issuedAtUtc");
            DateTimeOffset expiresAt = RequiredTimestamp(root, "expiresAtUtc");
            long keyGeneration = root.GetProperty("keyGeneration").GetInt64();
            string signingKeyId = RequiredString(root, "signingKeyId");
            string payloadSha256 = RequiredString(root, "payloadSha256");
            string signature = RequiredString(root, "signature");

            // The constructor applies every binding rule and checks that payloadSha256 matches the
            // parsed fields.
            var parsed = new HybridEdgeBranchReconciliationReceiptV1(
                receiptId,
                businessId,
                branchId,
                nodeId,
                bridgeDeviceId,
                bridgeTokenId,
                sourceAuthorityEpoch,
                sourceDigest,
                cloudAuthorityEpoch,
                cloudDigest,
                cloudAuthorityChangedAt,
                proposedEpoch,
                fenceRevision,
                stoppedAt,
                pendingDigest,
                pendingJournalCount,
                ackUncertainCount,
                outboxCount,
                journalHighWater,
                cloudHighWater,
                cloudSnapshotId,
                appliedWatermark,
                appliedDigest,
                appliedAt,
                issuedAt,
                expiresAt,
                keyGeneration,
                signingKeyId,
                payloadSha256,
                signature,
                validatePayloadHash: true);
            // Re-serializing and comparing bytes rejects any variation the typed reads would
            // accept, such as extra whitespace or a different string escaping.
            canonicalBytes = parsed.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(candidateBytes, canonicalBytes))
            {
                throw new InvalidDataException("The reconciliation receipt is not canonical.");
            }
            return parsed;
        }
        catch (InvalidDataException)
        {
            // Own errors pass through unchanged so their specific messages survive.
            throw;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            // Parser, format, range and Validate errors are all wrapped as InvalidDataException
            // with the cause attached.
            throw new InvalidDataException("The reconciliation receipt is invalid.", ex);
        }
        finally
        {
            // Both buffers are zeroed on success and failure; canonicalBytes is still empty if
            // failure came before re-serialization.
            CryptographicOperations.ZeroMemory(candidateBytes);
            CryptographicOperations.ZeroMemory(canonicalBytes);
        }
    }

    /// <summary>
    /// Epochs must strictly increase from source to cloud to proposed, e.g. 5, 6, 7 is accepted
    /// while 5, 6, 6 is not, and proposed may not exceed 2^53 − 1; timestamps must run stopped and
    /// changed no later than applied, applied no later than issued, and issued before expiry.
    /// </summary>
    private void Validate()
    {
        // BranchId is <= 0 matches only a non-null value, so a null branch passes; all three
        // backlog counts must be exactly zero.
        if (ReceiptId == Guid.Empty ||
            BusinessId <= 0 ||
            BranchId is <= 0 ||
            BridgeDeviceId == Guid.Empty ||
            BridgeTokenId == Guid.Empty ||
            SourceBridgeAuthorityEpoch <= 0 ||
            CloudAuthorityEpoch <= SourceBridgeAuthorityEpoch ||
            ProposedBridgeAuthorityEpoch <= CloudAuthorityEpoch ||
            ProposedBridgeAuthorityEpoch > 9007199254740991L ||
            DomainIntakeFenceRevision <= 0 ||
            PendingJournalCount != 0 ||
            AckUncertainCount != 0 ||
            OutboxCount != 0 ||
            JournalHighWater < 0 ||
            CloudAppliedJournalHighWater < JournalHighWater ||
            CloudSnapshotId == Guid.Empty ||
            KeyGeneration <= 0 ||
            !IsCanonicalIdentity(NodeId, 128) ||
            !IsCanonicalIdentity(AppliedCloudWatermark, MaximumWatermarkLength) ||
            !AreUtc() ||
            DomainIntakeStoppedAtUtc > BridgeAppliedAtUtc ||
            CloudAuthorityChangedAtUtc > BridgeAppliedAtUtc ||
            BridgeAppliedAtUtc > IssuedAtUtc ||
            IssuedAtUtc >= ExpiresAtUtc ||
            IssuedAtUtc - CloudAuthorityChangedAtUtc < MinimumEmergencyCooldown ||
            ExpiresAtUtc - IssuedAtUtc > MaximumLifetime)
        {
            throw new ArgumentException("The reconciliation receipt binding is invalid.");
        }
        // Every digest field, SigningKeyId included, must pass the transport guard's SHA-256 text
        // check.
        foreach (string digest in new[]
                 {
                     SourceBridgeStateDigestSha256, CloudAuthorityStateDigestSha256, PendingSnapshotSha256,
                     AppliedCloudSnapshotSha256, SigningKeyId, PayloadSha256
                 })
        {
            HybridEdgeCommandTransportGuardV1.ValidateSha256(digest, "hash");
        }
        // Decoding only checks that the signature is well formed, throwing if it is not; the bytes
        // are then zeroed and discarded.
        byte[] requiredSignature = P256LowSSignature.DecodeBase64Url(Signature);
        CryptographicOperations.ZeroMemory(requiredSignature);
    }

    /// <summary>
    /// Each stored timestamp must carry a zero offset; a value with any other offset fails even if
    /// it names the same instant.
    /// </summary>
    private bool AreUtc() =>
        CloudAuthorityChangedAtUtc.Offset == TimeSpan.Zero &&
        DomainIntakeStoppedAtUtc.Offset == TimeSpan.Zero &&
        BridgeAppliedAtUtc.Offset == TimeSpan.Zero &&
        IssuedAtUtc.Offset == TimeSpan.Zero &&
        ExpiresAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// Members are written in a fixed ordinal order that Parse's name list mirrors; includeEvidence
    /// false drops payloadSha256 and signature to form the signed payload.
    /// </summary>
    private byte[] Serialize(bool includeEvidence)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("ackUncertainCount", AckUncertainCount);
            writer.WriteString("appliedCloudSnapshotSha256", AppliedCloudSnapshotSha256);
            writer.WriteString("appliedCloudWatermark", AppliedCloudWatermark);
            // branchId is always written, as null when absent, because Parse requires every listed
            // member to be present.
            if (BranchId.HasValue) writer.WriteNumber("branchId", BranchId.Value); else writer.WriteNull("branchId");
            // Timestamps go through CanonicalUtcTimestampV1 on write and read, so they round-trip
            // to identical text for the canonical comparison.
            writer.WriteString("bridgeAppliedAtUtc", Format(BridgeAppliedAtUtc));
            writer.WriteString("bridgeDeviceId", BridgeDeviceId);
            writer.WriteString("bridgeTokenId", BridgeTokenId);
            writer.WriteNumber("businessId", BusinessId);
            writer.WriteNumber("cloudAppliedJournalHighWater", CloudAppliedJournalHighWater);
            writer.WriteString("cloudAuthorityChangedAtUtc", Format(CloudAuthorityChangedAtUtc));
            writer.WriteNumber("cloudAuthorityEpoch", CloudAuthorityEpoch);
            writer.WriteString("cloudAuthorityStateDigestSha256", CloudAuthorityStateDigestSha256);
            writer.WriteString("cloudSnapshotId", CloudSnapshotId);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteNumber("domainIntakeFenceRevision", DomainIntakeFenceRevision);
            writer.WriteString("domainIntakeStoppedAtUtc", Format(DomainIntakeStoppedAtUtc));
            writer.WriteString("expiresAtUtc", Format(ExpiresAtUtc));
            writer.WriteString("issuedAtUtc", Format(IssuedAtUtc));
            writer.WriteNumber("journalHighWater", JournalHighWater);
            writer.WriteNumber("keyGeneration", KeyGeneration);
            writer.WriteString("nodeId", NodeId);
            writer.WriteNumber("outboxCount", OutboxCount);
            if (includeEvidence) writer.WriteString("payloadSha256", PayloadSha256);
            writer.WriteNumber("pendingJournalCount", PendingJournalCount);
            writer.WriteString("pendingSnapshotSha256", PendingSnapshotSha256);
            writer.WriteNumber("proposedBridgeAuthorityEpoch", ProposedBridgeAuthorityEpoch);
            writer.WriteString("receiptId", ReceiptId);
            if (includeEvidence) writer.WriteString("signature", Signature);
            writer.WriteString("signingKeyId", SigningKeyId);
            writer.WriteNumber("sourceBridgeAuthorityEpoch", SourceBridgeAuthorityEpoch);
            writer.WriteString("sourceBridgeStateDigestSha256", SourceBridgeStateDigestSha256);
            writer.WriteEndObject();
        }
        // The writer's using block has ended, so it has been flushed before the stream is copied
        // out.
        return stream.ToArray();
    }

    /// <summary>
    /// Signs the 32 bytes decoded from the hex hash directly with SignHash, in fixed r||s form,
    /// then passes them through the low-S normalizer before base64url encoding.
    /// </summary>
    private static string SignPayloadHash(ECDsa key, string payloadSha256)
    {
        byte[] payloadHash = Convert.FromHexString(payloadSha256);
        byte[] signature = Array.Empty<byte>();
        byte[] lowS = Array.Empty<byte>();
        try
        {
            signature = key.SignHash(payloadHash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            lowS = P256LowSSignature.Normalize(signature);
            return P256LowSSignature.EncodeBase64Url(lowS);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadHash);
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(lowS);
        }
    }

    /// <summary>
    /// An ephemeral P-256 key signs a fixed hash of 64 '1' characters, yielding a well-formed
    /// signature for Issue's first pass; the key is disposed and the signature is replaced in the
    /// final instance.
    /// </summary>
    private static string CreatePlaceholderSignature()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return SignPayloadHash(key, new string('1', 64));
    }

    /// <summary>
    /// Requires length from 1 to the maximum, no leading or trailing whitespace and no control
    /// characters, so " node1" or "node\t1" fails.
    /// </summary>
    private static bool IsCanonicalIdentity(string value, int maximumLength) =>
        value.Length is > 0 && value.Length <= maximumLength &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(char.IsControl);

    /// <summary>
    /// A JSON null, number or other kind fails the string-kind check and throws with the member
    /// name.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind == JsonValueKind.String && root.GetProperty(name).GetString() is { } value
            ? value
            : throw new InvalidDataException("The '" + name + "' member is invalid.");

    /// <summary>
    /// Text must pass the canonical UUID check before ParseExact with "D", the hyphenated
    /// 36-character form.
    /// </summary>
    private static Guid RequiredGuid(JsonElement root, string name)
    {
        string value = RequiredString(root, name);
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value, name);
        return Guid.ParseExact(value, "D");
    }

    /// <summary>
    /// JSON null yields null; any other kind goes to GetInt32, whose exceptions Parse wraps.
    /// </summary>
    private static int? OptionalInt32(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind == JsonValueKind.Null
            ? null
            : root.GetProperty(name).GetInt32();

    /// <summary>
    /// Timestamp text must parse in the canonical UTC format or the member is rejected by name.
    /// </summary>
    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name) =>
        CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out DateTimeOffset value)
            ? value
            : throw new InvalidDataException("The '" + name + "' member is invalid.");

    /// <summary>
    /// Shared formatter, so Serialize and Parse use one timestamp text format.
    /// </summary>
    private static string Format(DateTimeOffset value) => CanonicalUtcTimestampV1.Format(value);
}
