/*
 * Builds, serializes and verifies the descriptor for a writer-grant parent authority, and turns it
 * into branch authority state. CreateDescriptor copies a leader identity and adds the token and
 * policy data. GetCanonicalUtf8 turns the descriptor into one exact byte form. Parse accepts bytes
 * only if they re-serialize to exactly the same bytes, so the SHA-256 of those bytes is stable.
 * CreateState and MatchesState both derive the authority digest through
 * ComputeAuthorityDigestSha256, so stored state can be rechecked against a descriptor later.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeWriterGrantParentAuthorityV1
{
    internal const string SourceKind = "verified_writer_grant_parent_authority_v1";
    internal const string BindingKind = "writer-grant";
    internal const string Reason = "bridge_authority_active";
    private const int DescriptorVersion = 1;

    /// <summary>
    /// Rejects an empty token id or a revision of zero or less. The profile id and the profile
    /// tuple hash are fixed values here, not caller inputs.
    /// </summary>
    internal static Descriptor CreateDescriptor(
        HybridEdgeWriterIdentityV1 leader,
        Guid bridgeTokenId,
        long runtimePolicyRevision)
    {
        ArgumentNullException.ThrowIfNull(leader);
        if (bridgeTokenId == Guid.Empty || runtimePolicyRevision <= 0)
            throw new ArgumentException("The writer-grant parent authority inputs are invalid.");
        return new Descriptor(
            leader.BusinessId,
            leader.BridgeDeviceId,
            leader.NodeId,
            leader.FencingEpoch,
            leader.IssuedAtUtc,
            leader.ExpiresAtUtc,
            bridgeTokenId,
            runtimePolicyRevision,
            "HybridEdgePosBranchOperationsCurrent",
            FullOfflineShiftAuthorityProfileV1.CommandTupleSha256);
    }

    /// <summary>
    /// Property order, the version 1 tag and the kind tag are fixed. GUIDs use lowercase "D" format
    /// and instants go through FormatUtc, so equal descriptors always give identical bytes. A
    /// non-UTC instant throws ArgumentException from FormatUtc.
    /// </summary>
    internal static byte[] GetCanonicalUtf8(Descriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        using var output = new MemoryStream();
        using (var writer = new Utf8JsonWriter(output))
        {
            writer.WriteStartObject();
            writer.WriteNumber("v", DescriptorVersion);
            writer.WriteString("kind", SourceKind);
            writer.WriteNumber("businessId", descriptor.BusinessId);
            writer.WriteString("bridgeDeviceId", descriptor.BridgeDeviceId.ToString("D"));
            writer.WriteString("nodeId", descriptor.NodeId);
            writer.WriteNumber("fencingEpoch", descriptor.FencingEpoch);
            writer.WriteString("issuedAtUtc", FormatUtc(descriptor.IssuedAtUtc));
            writer.WriteString("expiresAtUtc", FormatUtc(descriptor.ExpiresAtUtc));
            writer.WriteString("bridgeTokenId", descriptor.BridgeTokenId.ToString("D"));
            writer.WriteNumber("runtimePolicyRevision", descriptor.RuntimePolicyRevision);
            writer.WriteString("profileId", descriptor.ProfileId);
            writer.WriteString("profileTupleSha256", descriptor.ProfileTupleSha256);
            writer.WriteEndObject();
        }
        return output.ToArray();
    }

    /// <summary>
    /// Library exceptions from reading, parsing or formatting are wrapped in InvalidDataException.
    /// ParseCore's own InvalidDataException is not in the filter, so it propagates as is.
    /// </summary>
    internal static Descriptor Parse(ReadOnlySpan<byte> canonicalUtf8)
    {
        try { return ParseCore(canonicalUtf8); }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
            or FormatException or OverflowException or ArgumentException)
        {
            throw new InvalidDataException(
                "The writer-grant parent authority descriptor is invalid.",
                ex);
        }
    }

    private static Descriptor ParseCore(ReadOnlySpan<byte> canonicalUtf8)
    {
        // JsonDocument cannot hold a span, so the bytes are first copied into an array.
        using var document = JsonDocument.Parse(canonicalUtf8.ToArray());
        var root = document.RootElement;
        // The version and kind are checked before any other field is read, so a descriptor of
        // another kind is rejected here and not through a missing-property error.
        if (root.ValueKind != JsonValueKind.Object ||
            root.GetProperty("v").GetInt32() != DescriptorVersion ||
            !string.Equals(
                root.GetProperty("kind").GetString(),
                SourceKind,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The writer-grant parent authority descriptor is invalid.");
        }
        // A missing property throws KeyNotFoundException and a wrong JSON type throws
        // InvalidOperationException, and Parse wraps both.
        var descriptor = new Descriptor(
            root.GetProperty("businessId").GetInt32(),
            Guid.ParseExact(
                root.GetProperty("bridgeDeviceId").GetString()!,
                "D"),
            root.GetProperty("nodeId").GetString()!,
            root.GetProperty("fencingEpoch").GetInt64(),
            ParseUtc(root.GetProperty("issuedAtUtc").GetString()!),
            ParseUtc(root.GetProperty("expiresAtUtc").GetString()!),
            Guid.ParseExact(
                root.GetProperty("bridgeTokenId").GetString()!,
                "D"),
            root.GetProperty("runtimePolicyRevision").GetInt64(),
            root.GetProperty("profileId").GetString()!,
            root.GetProperty("profileTupleSha256").GetString()!);
        // Re-serializing and comparing bytes rejects every non-canonical input: added whitespace,
        // reordered or extra properties, or uppercase GUIDs. For example, an added unknown
        // property is dropped on re-serialization, so the bytes no longer match.
        var canonical = GetCanonicalUtf8(descriptor);
        try
        {
            // Beyond the byte match, the business id and revision must be positive, both GUIDs
            // non-empty, and the node id non-blank.
            if (!canonicalUtf8.SequenceEqual(canonical) ||
                descriptor.BusinessId <= 0 ||
                descriptor.BridgeDeviceId == Guid.Empty ||
                descriptor.BridgeTokenId == Guid.Empty ||
                descriptor.RuntimePolicyRevision <= 0 ||
                string.IsNullOrWhiteSpace(descriptor.NodeId))
            {
                throw new InvalidDataException(
                    "The writer-grant parent authority descriptor is not canonical.");
            }
        }
        finally
        {
            // The temporary canonical buffer is cleared whether the checks pass or throw.
            CryptographicOperations.ZeroMemory(canonical);
        }
        return descriptor;
    }

    /// <summary>
    /// Returns lowercase hex of the hash of the exact bytes given. It is only stable for bytes that
    /// Parse accepts.
    /// </summary>
    internal static string ComputeDescriptorSha256(ReadOnlySpan<byte> canonicalUtf8) =>
        Convert.ToHexStringLower(SHA256.HashData(canonicalUtf8));

    /// <summary>
    /// Hashes the leader identity together with the revision and profile. CreateState and
    /// MatchesState both call this, so a stored digest can be recomputed and compared.
    /// </summary>
    internal static string ComputeAuthorityDigestSha256(Descriptor descriptor) =>
        HybridEdgeBranchAuthorityStateV1.ComputeBranchOperationalWriterBindingSha256(
            descriptor.Leader,
            descriptor.RuntimePolicyRevision,
            descriptor.ProfileId,
            descriptor.ProfileTupleSha256,
            null,
            2);

    /// <summary>
    /// The state has no branch, and it uses the bridge device id as both device id and authority
    /// id. Its epoch is the fencing epoch and its change time is the issue time. The two journal
    /// counts are passed through unchanged.
    /// </summary>
    internal static HybridEdgeBranchAuthorityStateV1 CreateState(
        Descriptor descriptor,
        int pendingJournalCount,
        int ackUncertainCount) =>
        HybridEdgeBranchAuthorityStateV1.RestoreValidated(
            descriptor.BusinessId,
            branchId: null,
            mode: "BridgeOperational",
            writer: "Bridge",
            authorityEpoch: descriptor.FencingEpoch,
            bridgeDeviceId: descriptor.BridgeDeviceId,
            authorityId: descriptor.BridgeDeviceId,
            authorityDigestSha256: ComputeAuthorityDigestSha256(descriptor),
            authorityIssuedAtUtc: descriptor.IssuedAtUtc,
            authorityExpiresAtUtc: descriptor.ExpiresAtUtc,
            pendingJournalCount: pendingJournalCount,
            ackUncertainCount: ackUncertainCount,
            changedAtUtc: descriptor.IssuedAtUtc,
            reason: Reason,
            contractVersion: 2,
            parentAuthorityContractVersion: 2);

    /// <summary>
    /// Checks each value that CreateState sets. The node id comes from the caller because it is
    /// compared separately. ChangedAtUtc may be any instant from IssuedAtUtc up to, but not
    /// including, ExpiresAtUtc. Because of short-circuiting, the digest is recomputed only after
    /// all cheaper checks pass, and it is compared in fixed time. A null stored digest gives false.
    /// </summary>
    internal static bool MatchesState(
        HybridEdgeBranchAuthorityStateV1 state,
        string? storedNodeId,
        Descriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(descriptor);
        return string.Equals(state.Mode, "BridgeOperational", StringComparison.Ordinal) &&
            string.Equals(state.Writer, "Bridge", StringComparison.Ordinal) &&
            state.ContractVersion == 2 &&
            state.ParentAuthorityContractVersion == 2 &&
            state.BusinessId == descriptor.BusinessId &&
            state.BranchId is null &&
            state.BridgeDeviceId == descriptor.BridgeDeviceId &&
            state.AuthorityId == descriptor.BridgeDeviceId &&
            state.AuthorityEpoch == descriptor.FencingEpoch &&
            state.AuthorityIssuedAtUtc == descriptor.IssuedAtUtc &&
            state.AuthorityExpiresAtUtc == descriptor.ExpiresAtUtc &&
            state.ChangedAtUtc >= descriptor.IssuedAtUtc &&
            state.ChangedAtUtc < descriptor.ExpiresAtUtc &&
            string.Equals(storedNodeId, descriptor.NodeId, StringComparison.Ordinal) &&
            state.AuthorityDigestSha256 is { } digest &&
            HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                ComputeAuthorityDigestSha256(descriptor),
                digest);
    }

    /// <summary>
    /// Seven fractional digits keep full tick precision, so ParseUtc gets back the same instant. An
    /// instant with a +01:00 offset is rejected rather than converted.
    /// </summary>
    private static string FormatUtc(DateTimeOffset value)
    {
        if (value.Offset != TimeSpan.Zero)
            throw new ArgumentException("The writer-grant instant must be UTC.");
        return value.UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Needs exactly seven fractional digits and a literal Z. The result has a zero offset, so
    /// FormatUtc accepts it again during the canonical byte check.
    /// </summary>
    private static DateTimeOffset ParseUtc(string value) =>
        new(
            DateTime.SpecifyKind(
                DateTime.ParseExact(
                    value,
                    "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                DateTimeKind.Utc),
            TimeSpan.Zero);

    /// <summary>
    /// The record has value equality. Leader rebuilds the writer identity from the first six
    /// fields, so that ComputeAuthorityDigestSha256 can use it.
    /// </summary>
    internal sealed record Descriptor(
        int BusinessId,
        Guid BridgeDeviceId,
        string NodeId,
        long FencingEpoch,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        Guid BridgeTokenId,
        long RuntimePolicyRevision,
        string ProfileId,
        string ProfileTupleSha256)
    {
        internal HybridEdgeWriterIdentityV1 Leader =>
            new(
                BusinessId,
                BridgeDeviceId,
                NodeId,
                FencingEpoch,
                IssuedAtUtc,
                ExpiresAtUtc);
    }
}
