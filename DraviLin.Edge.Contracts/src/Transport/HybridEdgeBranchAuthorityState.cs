/*
 * Defines the allowed writer names for a branch authority, a record that checks the evidence for
 * an emergency Cloud takeover, and a codec that turns a branch authority state into canonical
 * UTF-8 JSON and back. The writer emits every property in fixed ordinal order and writes absent
 * values as explicit nulls. The parser restores a state only when the property names match its
 * version's list exactly and re-serializing that state gives identical bytes, so each accepted
 * state has a single byte form. JSON buffers are zeroed after use, and every parse failure
 * surfaces as InvalidDataException with one shared message.
 */
using System.Buffers;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Lists the three writer names a state may carry; IsKnown uses exact, case-sensitive string
/// equality, so "cloud" or a null value returns false.
/// </summary>
public static class HybridEdgeBranchAuthorityWritersV1
{
    public const string None = "None";
    public const string Bridge = "Bridge";
    public const string Cloud = "Cloud";

    public static bool IsKnown(string value) => value is None or Bridge or Cloud;
}

/// <summary>
/// Holds the evidence that Cloud may take over writing for a business while its bridge is
/// unavailable; the constructor rejects any inconsistent combination, and the get-only properties
/// cannot change afterwards.
/// </summary>
internal sealed record HybridEdgeEmergencyCloudTakeoverProofV1
{
    /// <summary>
    /// The bridgeDeviceId may be null, and only Guid.Empty is rejected. All three timestamps need a
    /// zero offset, and neither bridgeUnavailableSinceUtc nor cloudHealthObservedAtUtc may be later
    /// than observedAtUtc; equal times pass. Example: signed_domain_intake_fence evidence with a
    /// non-empty receipt id, a digest, outboxCount 0 and pendingJournalCount 3 passes, but the same
    /// evidence with outboxCount 1 throws.
    /// </summary>
    internal HybridEdgeEmergencyCloudTakeoverProofV1(
        Guid observationId,
        int businessId,
        Guid? bridgeDeviceId,
        long fencedAuthorityEpoch,
        string fencedStateDigestSha256,
        DateTimeOffset bridgeUnavailableSinceUtc,
        DateTimeOffset observedAtUtc,
        DateTimeOffset cloudHealthObservedAtUtc,
        string pendingSnapshotSha256,
        int pendingJournalCount,
        int ackUncertainCount,
        int outboxCount,
        bool pendingDecisionSafe,
        string evidenceKind,
        Guid? fenceReceiptId,
        string fenceReceiptCanonicalSha256)
    {
        // Expired-authority evidence must carry no receipt and zero journal, ack-uncertain and
        // outbox counts; a fence receipt needs a non-empty id and an empty outbox.
        if (observationId == Guid.Empty || businessId <= 0 ||
            bridgeDeviceId == Guid.Empty || fencedAuthorityEpoch <= 0 ||
            bridgeUnavailableSinceUtc.Offset != TimeSpan.Zero || observedAtUtc.Offset != TimeSpan.Zero ||
            cloudHealthObservedAtUtc.Offset != TimeSpan.Zero ||
            bridgeUnavailableSinceUtc > observedAtUtc || cloudHealthObservedAtUtc > observedAtUtc ||
            pendingJournalCount < 0 || ackUncertainCount < 0 || outboxCount < 0 ||
            evidenceKind is not ("signed_domain_intake_fence" or "expired_authority") ||
            evidenceKind == "signed_domain_intake_fence" &&
                (fenceReceiptId is null || fenceReceiptId == Guid.Empty ||
                 fenceReceiptCanonicalSha256 is null || outboxCount != 0) ||
            evidenceKind == "expired_authority" &&
                (fenceReceiptId is not null || fenceReceiptCanonicalSha256 is not null ||
                 pendingJournalCount != 0 || ackUncertainCount != 0 || outboxCount != 0))
        {
            throw new ArgumentException("The emergency Cloud takeover observation is invalid.");
        }

        // Digests are checked after the field rules, so a bad combination reports the generic
        // message before any digest error.
        HybridEdgeCommandTransportGuardV1.ValidateSha256(fencedStateDigestSha256, nameof(fencedStateDigestSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(pendingSnapshotSha256, nameof(pendingSnapshotSha256));
        // Only the signed-fence kind reaches here with a digest, because expired-authority
        // evidence must carry null.
        if (fenceReceiptCanonicalSha256 is not null)
        {
            HybridEdgeCommandTransportGuardV1.ValidateSha256(
                fenceReceiptCanonicalSha256,
                nameof(fenceReceiptCanonicalSha256));
        }

        // Properties are assigned only after every check has passed, so a rejected call never
        // produces an instance.
        ObservationId = observationId;
        BusinessId = businessId;
        BridgeDeviceId = bridgeDeviceId;
        FencedAuthorityEpoch = fencedAuthorityEpoch;
        FencedStateDigestSha256 = fencedStateDigestSha256;
        BridgeUnavailableSinceUtc = bridgeUnavailableSinceUtc;
        ObservedAtUtc = observedAtUtc;
        CloudHealthObservedAtUtc = cloudHealthObservedAtUtc;
        PendingSnapshotSha256 = pendingSnapshotSha256;
        PendingJournalCount = pendingJournalCount;
        AckUncertainCount = ackUncertainCount;
        OutboxCount = outboxCount;
        // No rule above reads pendingDecisionSafe, so either value is stored as given.
        PendingDecisionSafe = pendingDecisionSafe;
        EvidenceKind = evidenceKind;
        FenceReceiptId = fenceReceiptId;
        FenceReceiptCanonicalSha256 = fenceReceiptCanonicalSha256;
    }

    internal Guid ObservationId { get; }
    internal int BusinessId { get; }
    internal Guid? BridgeDeviceId { get; }
    internal long FencedAuthorityEpoch { get; }
    internal string FencedStateDigestSha256 { get; }
    internal DateTimeOffset BridgeUnavailableSinceUtc { get; }
    internal DateTimeOffset ObservedAtUtc { get; }
    internal DateTimeOffset CloudHealthObservedAtUtc { get; }
    internal string PendingSnapshotSha256 { get; }
    internal int PendingJournalCount { get; }
    internal int AckUncertainCount { get; }
    internal int OutboxCount { get; }
    internal bool PendingDecisionSafe { get; }
    internal string EvidenceKind { get; }
    internal Guid? FenceReceiptId { get; }
    internal string? FenceReceiptCanonicalSha256 { get; }
}

/// <summary>
/// Serializes and strictly re-reads branch authority state, keeping the writer and the reader in
/// agreement on names, order, null handling and byte form.
/// </summary>
public static class HybridEdgeBranchAuthorityStateCodecV1
{
    /// <summary>
    /// 16 * 1024 is 16384 bytes. The same bound caps the writer's output and the parser's input, so
    /// anything the writer returns is small enough to be read back.
    /// </summary>
    public const int MaximumCanonicalJsonBytes = 16 * 1024;

    /// <summary>
    /// Both lists are kept in ordinal order because RequireExactRoot compares them position by
    /// position with the parsed property order.
    /// </summary>
    private static readonly string[] LegacyExactPropertyNames =
    [
        "ackUncertainCount", "authorityDigestSha256", "authorityEpoch", "authorityExpiresAtUtc", "authorityId",
        "authorityIssuedAtUtc", "branchId", "bridgeDeviceId", "businessId", "changedAtUtc", "contractVersion",
        "mode", "pendingJournalCount", "reason", "stateDigestSha256", "writer"
    ];

    /// <summary>
    /// Version 2 differs from version 1 only by parentAuthorityContractVersion, which sits between
    /// mode and pendingJournalCount in ordinal order.
    /// </summary>
    private static readonly string[] CurrentExactPropertyNames =
    [
        "ackUncertainCount", "authorityDigestSha256", "authorityEpoch", "authorityExpiresAtUtc", "authorityId",
        "authorityIssuedAtUtc", "branchId", "bridgeDeviceId", "businessId", "changedAtUtc", "contractVersion",
        "mode", "parentAuthorityContractVersion", "pendingJournalCount", "reason", "stateDigestSha256", "writer"
    ];

    /// <summary>
    /// Properties are written in the same ordinal order as the exact-name lists, so output for a
    /// version round-trips through RequireExactRoot.
    /// </summary>
    public static byte[] GetCanonicalJsonUtf8(HybridEdgeBranchAuthorityStateV1 state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The stream is read only after the writer's using block ends, because disposing
        // Utf8JsonWriter flushes its buffered bytes into the stream; calling ToArray inside the
        // block could return incomplete output.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // With default options Utf8JsonWriter writes compact JSON with no whitespace, and that
            // exact byte form is what ParseAndValidate compares against.
            writer.WriteStartObject();
            writer.WriteNumber("ackUncertainCount", state.AckUncertainCount);
            WriteOptionalString(writer, "authorityDigestSha256", state.AuthorityDigestSha256);
            writer.WriteNumber("authorityEpoch", state.AuthorityEpoch);
            WriteOptionalTimestamp(writer, "authorityExpiresAtUtc", state.AuthorityExpiresAtUtc);
            WriteOptionalGuid(writer, "authorityId", state.AuthorityId);
            WriteOptionalTimestamp(writer, "authorityIssuedAtUtc", state.AuthorityIssuedAtUtc);
            // branchId is always written, as null when absent, because the reader demands the full
            // name set.
            if (state.BranchId is { } branchId)
            {
                writer.WriteNumber("branchId", branchId);
            }
            else
            {
                writer.WriteNull("branchId");
            }
            WriteOptionalGuid(writer, "bridgeDeviceId", state.BridgeDeviceId);
            writer.WriteNumber("businessId", state.BusinessId);
            // changedAtUtc is required, so it is always written as a string and never as null,
            // unlike the optional authority timestamps.
            writer.WriteString("changedAtUtc", CanonicalUtcTimestampV1.Format(state.ChangedAtUtc));
            writer.WriteNumber("contractVersion", state.ContractVersion);
            // These strings go through the writer's default encoder, which escapes non-ASCII and
            // HTML-sensitive characters, so stored bytes that hold such characters unescaped fail
            // the parser's byte comparison.
            writer.WriteString("mode", state.Mode);
            // Only version 2 emits the parent version; any other version writes the version 1
            // field set.
            if (state.ContractVersion == 2)
            {
                // A version 2 state writes the parent version as JSON null when it has none, so
                // the property name is still present for RequireExactRoot.
                if (state.ParentAuthorityContractVersion is null)
                {
                    writer.WriteNull("parentAuthorityContractVersion");
                }
                else
                {
                    writer.WriteNumber("parentAuthorityContractVersion", state.ParentAuthorityContractVersion.Value);
                }
            }

            writer.WriteNumber("pendingJournalCount", state.PendingJournalCount);
            writer.WriteString("reason", state.Reason);
            writer.WriteString("stateDigestSha256", state.StateDigestSha256);
            writer.WriteString("writer", state.Writer);
            writer.WriteEndObject();
        }

        // The size is checked only after full serialization; output over 16 KiB (16384 bytes) is
        // zeroed before throwing, so the caller never gets it.
        var bytes = stream.ToArray();
        if (bytes.Length > MaximumCanonicalJsonBytes)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw InvalidState();
        }

        return bytes;
    }

    /// <summary>
    /// Reads a stored state back: exact member set for its version, every state rule, the stored
    /// digest equal to the recomputed one and the bytes equal to what GetCanonicalJsonUtf8 writes.
    /// Any failure is an InvalidDataException.
    /// </summary>
    public static HybridEdgeBranchAuthorityStateV1 ParseAndValidate(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Empty or oversized input is rejected before any copy or parse, so a 16385-byte input
        // fails at once.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalJsonBytes)
        {
            throw InvalidState();
        }

        // Copying the input gives the finally block a buffer this method owns to zero; the
        // caller's span is never modified.
        var original = canonicalJsonUtf8.ToArray();
        // canonical starts as an empty array so the finally block can zero it even when parsing
        // fails before serialization.
        var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(original);
            var root = document.RootElement;
            // contractVersion is read before the name check because it selects the expected list.
            // If it is missing, GetProperty throws KeyNotFoundException; if it is not a number,
            // TryGetInt32 throws InvalidOperationException. The catch below wraps both.
            var contractVersion = root.ValueKind == JsonValueKind.Object
                ? ReadInt32(root, "contractVersion")
                : throw InvalidState();
            RequireExactRoot(root, contractVersion);
            // Version 1 input passes null as the parent version because its name set has no such
            // property.
            var state = HybridEdgeBranchAuthorityStateV1.RestoreValidated(
                ReadInt32(root, "businessId"),
                ReadOptionalInt32(root, "branchId"),
                ReadString(root, "mode"),
                ReadString(root, "writer"),
                ReadInt64(root, "authorityEpoch"),
                ReadOptionalGuid(root, "bridgeDeviceId"),
                ReadOptionalGuid(root, "authorityId"),
                ReadOptionalString(root, "authorityDigestSha256"),
                ReadOptionalTimestamp(root, "authorityIssuedAtUtc"),
                ReadOptionalTimestamp(root, "authorityExpiresAtUtc"),
                ReadInt32(root, "pendingJournalCount"),
                ReadInt32(root, "ackUncertainCount"),
                ReadTimestamp(root, "changedAtUtc"),
                ReadString(root, "reason"),
                contractVersion,
                contractVersion == 2 ? ReadOptionalInt32(root, "parentAuthorityContractVersion") : null);
            canonical = GetCanonicalJsonUtf8(state);
            // The stored digest is compared ordinally with the restored state's StateDigestSha256.
            // FixedTimeEquals returns false when the lengths differ, and otherwise its time does
            // not depend on where the bytes differ.
            if (!string.Equals(ReadString(root, "stateDigestSha256"), state.StateDigestSha256, StringComparison.Ordinal)
                || !CryptographicOperations.FixedTimeEquals(original, canonical))
            {
                throw InvalidState();
            }

            return state;
        }
        catch (InvalidDataException)
        {
            // An InvalidDataException from the helpers passes through as it is rather than being
            // wrapped in a second one.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or
            InvalidOperationException or FormatException or KeyNotFoundException)
        {
            // Only these exception types are converted, keeping the original as the inner
            // exception; any other type propagates as it is, after the finally block runs.
            throw InvalidState(exception);
        }
        finally
        {
            // Both buffers are zeroed on every exit, including rethrows. The returned state holds
            // separate strings and values, not these arrays.
            CryptographicOperations.ZeroMemory(original);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Example: a version 1 object that carries parentAuthorityContractVersion has 17 names against
    /// the expected 16 and fails the length check, and a version 2 object without it fails the same
    /// way.
    /// </summary>
    private static void RequireExactRoot(JsonElement root, int contractVersion)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw InvalidState();
        }

        // An unknown version maps to an empty list, so any object, even an empty one, is rejected
        // because it has at least one name or the version was never readable.
        var expected = contractVersion switch
        {
            1 => LegacyExactPropertyNames,
            2 => CurrentExactPropertyNames,
            _ => Array.Empty<string>()
        };
        // Order counts: the same names in another order, or a duplicate, fail the positional
        // comparison.
        var names = root.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length != expected.Length || !names.AsSpan().SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw InvalidState();
        }
    }

    /// <summary>
    /// A missing property throws KeyNotFoundException from GetProperty, which ParseAndValidate
    /// wraps; a null or non-string value throws InvalidDataException directly.
    /// </summary>
    private static string ReadString(JsonElement root, string name) =>
        root.GetProperty(name).ValueKind == JsonValueKind.String && root.GetProperty(name).GetString() is { } value
            ? value
            : throw InvalidState();

    /// <summary>
    /// JSON null becomes a null result, while a number, boolean, array or object is rejected rather
    /// than converted to text.
    /// </summary>
    private static string? ReadOptionalString(JsonElement root, string name)
    {
        var value = root.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? throw InvalidState(),
            JsonValueKind.Null => null,
            _ => throw InvalidState()
        };
    }

    /// <summary>
    /// TryGetInt32 fails on fractions and on out-of-range values such as 2147483648. On a
    /// non-number kind, including null, it throws InvalidOperationException, so a required count
    /// can never be null.
    /// </summary>
    private static int ReadInt32(JsonElement root, string name) =>
        root.GetProperty(name).TryGetInt32(out var value) ? value : throw InvalidState();

    /// <summary>
    /// The when guard sends a fractional or out-of-range number to the rejecting branch, where it
    /// fails with InvalidDataException instead of being read.
    /// </summary>
    private static int? ReadOptionalInt32(JsonElement root, string name)
    {
        var value = root.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.Null => null,
            _ => throw InvalidState()
        };
    }

    /// <summary>
    /// The authority epoch is read in 64-bit range, so values above int.MaxValue are accepted here,
    /// unlike the Int32 fields.
    /// </summary>
    private static long ReadInt64(JsonElement root, string name) =>
        root.GetProperty(name).TryGetInt64(out var value) ? value : throw InvalidState();

    private static Guid? ReadOptionalGuid(JsonElement root, string name)
    {
        var text = ReadOptionalString(root, name);
        if (text is null)
        {
            return null;
        }

        // The round-trip comparison rejects uppercase hex, so only the lowercase hyphenated form
        // the writer emits is accepted.
        return Guid.TryParseExact(text, "D", out var value) && string.Equals(text, value.ToString("D"), StringComparison.Ordinal)
            ? value
            : throw InvalidState();
    }

    /// <summary>
    /// Parsing is left to CanonicalUtcTimestampV1, the same type the writer formats with, so
    /// accepted text can round-trip through the byte comparison.
    /// </summary>
    private static DateTimeOffset ReadTimestamp(JsonElement root, string name) =>
        CanonicalUtcTimestampV1.TryParse(ReadString(root, name), out var value) ? value : throw InvalidState();

    private static DateTimeOffset? ReadOptionalTimestamp(JsonElement root, string name)
    {
        var text = ReadOptionalString(root, name);
        if (text is null)
        {
            return null;
        }

        return CanonicalUtcTimestampV1.TryParse(text, out var value) ? value : throw InvalidState();
    }

    /// <summary>
    /// Absent values are written as explicit nulls so the property name is always present for the
    /// exact-name check.
    /// </summary>
    private static void WriteOptionalGuid(Utf8JsonWriter writer, string name, Guid? value)
    {
        if (value is null)
        {
            writer.WriteNull(name);
            return;
        }

        // The "D" format gives 32 lowercase hex digits in 8-4-4-4-12 hyphenated groups, which is
        // the only form ReadOptionalGuid accepts.
        writer.WriteString(name, value.Value.ToString("D"));
    }

    private static void WriteOptionalString(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null)
        {
            writer.WriteNull(name);
            return;
        }

        writer.WriteString(name, value);
    }

    private static void WriteOptionalTimestamp(Utf8JsonWriter writer, string name, DateTimeOffset? value)
    {
        if (value is null)
        {
            writer.WriteNull(name);
            return;
        }

        // Uses the same formatter as the required changedAtUtc field, so optional and required
        // timestamps share one text form.
        writer.WriteString(name, CanonicalUtcTimestampV1.Format(value.Value));
    }

    /// <summary>
    /// Every format failure shares one message, so callers learn only that the state is invalid.
    /// </summary>
    private static InvalidDataException InvalidState(Exception? innerException = null) =>
        new("The canonical branch authority state is invalid.", innerException);
}
