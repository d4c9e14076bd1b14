/*
 * Holds one validated generation record of a reconciliation bundle: bounded identity strings,
 * SHA-256 digests, a positive role version and three zero-offset instants. The constructor rejects
 * any bad field, so no instance exists in an invalid state. WriteCanonical emits every member in
 * ordinal key order with canonical timestamps. Parse first demands exactly that member set and
 * then goes through the same constructor, so parsed and built objects meet identical rules. The
 * internal static helpers hold the field-level checks used by both paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeBranchReconciliationBundleGenerationV1
{
    /// <summary>
    /// Kept in the ordinal order WriteCanonical writes, though RequireExactProperties compares them
    /// only as a set.
    /// </summary>
    private static readonly string[] BundleProperties = ["bundleType", "freshUntilUtc", "generationId", "issuedAtUtc", "payloadSha256", "roleVersion", "signingKeyId", "snapshotVersion", "staleUntilUtc", "userScopeSha256"];
    private readonly string bundleType; private readonly string generationId; private readonly string snapshotVersion; private readonly string payloadSha256; private readonly string signingKeyId; private readonly string? userScopeSha256; private readonly int roleVersion;
    private readonly DateTimeOffset issuedAtUtc; private readonly DateTimeOffset freshUntilUtc; private readonly DateTimeOffset staleUntilUtc;

    public HybridEdgeBranchReconciliationBundleGenerationV1(string bundleType, string generationId, string snapshotVersion, string payloadSha256, string signingKeyId, string? userScopeSha256, int roleVersion, DateTimeOffset issuedAtUtc, DateTimeOffset freshUntilUtc, DateTimeOffset staleUntilUtc)
    {
        this.bundleType = RequireIdentity(bundleType, 128, nameof(bundleType)); this.generationId = RequireSha(generationId, nameof(generationId));
        this.snapshotVersion = RequireIdentity(snapshotVersion, 128, nameof(snapshotVersion)); this.payloadSha256 = RequireSha(payloadSha256, nameof(payloadSha256));
        // A null user scope is allowed and stays null, but a non-null one must still be a valid
        // digest.
        this.signingKeyId = RequireIdentity(signingKeyId, 80, nameof(signingKeyId)); this.userScopeSha256 = userScopeSha256 is null ? null : RequireSha(userScopeSha256, nameof(userScopeSha256));
        // The window must satisfy issued < freshUntil <= staleUntil. For example, issued 10:00
        // with freshUntil 10:00 fails, while freshUntil 11:00 with staleUntil 11:00 passes. An
        // instant with a +02:00 offset fails even if it names the same moment as a UTC value.
        if (roleVersion <= 0 || !IsStrictUtc(issuedAtUtc) || !IsStrictUtc(freshUntilUtc) || !IsStrictUtc(staleUntilUtc) || freshUntilUtc <= issuedAtUtc || staleUntilUtc < freshUntilUtc)
        { throw new ArgumentException("The reconciliation bundle generation is invalid."); }
        this.roleVersion = roleVersion; this.issuedAtUtc = issuedAtUtc; this.freshUntilUtc = freshUntilUtc; this.staleUntilUtc = staleUntilUtc;
    }

    public string BundleType => bundleType; public string GenerationId => generationId; public string SnapshotVersion => snapshotVersion; public string PayloadSha256 => payloadSha256;
    public string SigningKeyId => signingKeyId; public string? UserScopeSha256 => userScopeSha256; public int RoleVersion => roleVersion;
    public DateTimeOffset IssuedAtUtc => issuedAtUtc; public DateTimeOffset FreshUntilUtc => freshUntilUtc; public DateTimeOffset StaleUntilUtc => staleUntilUtc;
    /// <summary>
    /// The module version named by the kind's trailing "-vN", e.g. 3 for pos-floor-v3; 0 when the kind carries none.
    /// </summary>
    public int BundleModuleVersion => bundleType.LastIndexOf("-v", StringComparison.Ordinal) is var index and >= 0 && int.TryParse(bundleType.AsSpan(index + 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var version) ? version : 0;
    /// <summary>
    /// userScopeSha256 is written as an explicit JSON null rather than omitted, because Parse
    /// requires all ten members to be present. The keys are written in the same order as
    /// BundleProperties.
    /// </summary>
    internal void WriteCanonical(Utf8JsonWriter writer) { writer.WriteStartObject(); writer.WriteString("bundleType", BundleType); writer.WriteString("freshUntilUtc", CanonicalUtcTimestampV1.Format(FreshUntilUtc)); writer.WriteString("generationId", GenerationId); writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(IssuedAtUtc)); writer.WriteString("payloadSha256", PayloadSha256); writer.WriteNumber("roleVersion", RoleVersion); writer.WriteString("signingKeyId", SigningKeyId); writer.WriteString("snapshotVersion", SnapshotVersion); writer.WriteString("staleUntilUtc", CanonicalUtcTimestampV1.Format(StaleUntilUtc)); if (UserScopeSha256 is null) { writer.WriteNull("userScopeSha256"); } else { writer.WriteString("userScopeSha256", UserScopeSha256); } writer.WriteEndObject(); }
    /// <summary>
    /// The shape check runs before any member read, so extra or missing members fail as
    /// InvalidDataException. GetInt32 throws on a non-integer roleVersion. Constructor rule
    /// failures surface as ArgumentException, so callers see both exception kinds.
    /// </summary>
    internal static HybridEdgeBranchReconciliationBundleGenerationV1 Parse(JsonElement value) { RequireExactProperties(value, BundleProperties); return new(RequiredString(value, "bundleType"), RequiredString(value, "generationId"), RequiredString(value, "snapshotVersion"), RequiredString(value, "payloadSha256"), RequiredString(value, "signingKeyId"), OptionalString(value, "userScopeSha256"), value.GetProperty("roleVersion").GetInt32(), RequiredTimestamp(value, "issuedAtUtc"), RequiredTimestamp(value, "freshUntilUtc"), RequiredTimestamp(value, "staleUntilUtc")); }
    internal static string RequireSha(string value, string name) { HybridEdgeCommandTransportGuardV1.ValidateSha256(value, name); return value; }
    /// <summary>
    /// A value fails if it is longer than the limit, has leading or trailing whitespace, or
    /// contains any control character. For example, " pos-floor-v3" differs from its trimmed form
    /// and is rejected.
    /// </summary>
    internal static string RequireIdentity(string value, int maximumLength, string name) { ArgumentException.ThrowIfNullOrWhiteSpace(value, name); if (value.Length > maximumLength || !string.Equals(value, value.Trim(), StringComparison.Ordinal) || value.Any(char.IsControl)) { throw new ArgumentException("Identity is not canonical.", name); } return value; }
    /// <summary>
    /// default(DateTimeOffset) already has a zero offset, so it must be rejected explicitly to keep
    /// unset timestamps out.
    /// </summary>
    internal static bool IsStrictUtc(DateTimeOffset value) => value != default && value.Offset == TimeSpan.Zero;
    /// <summary>
    /// Only a JSON string passes; a number or null for the member throws InvalidDataException
    /// instead of being coerced.
    /// </summary>
    internal static string RequiredString(JsonElement root, string name) => root.GetProperty(name).ValueKind == JsonValueKind.String ? root.GetProperty(name).GetString()! : throw new InvalidDataException($"The '{name}' member is invalid.");
    /// <summary>
    /// Only JSON null maps to null. Any other non-string kind falls through to RequiredString and
    /// is rejected there.
    /// </summary>
    internal static string? OptionalString(JsonElement root, string name) => root.GetProperty(name).ValueKind == JsonValueKind.Null ? null : RequiredString(root, name);
    /// <summary>
    /// The text must round-trip through the canonical timestamp parser; otherwise the member is
    /// reported as invalid.
    /// </summary>
    internal static DateTimeOffset RequiredTimestamp(JsonElement root, string name) => CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out var value) ? value : throw new InvalidDataException($"The '{name}' member is invalid.");
    /// <summary>
    /// Duplicates are caught while enumerating, because GetProperty would silently match only the
    /// last definition. Once duplicates are excluded, equal counts plus every expected name being
    /// present means the two sets are exactly equal.
    /// </summary>
    internal static void RequireExactProperties(JsonElement value, IReadOnlyCollection<string> expected) { if (value.ValueKind != JsonValueKind.Object) { throw new InvalidDataException("A canonical object is required."); } var actual = new HashSet<string>(StringComparer.Ordinal); foreach (var property in value.EnumerateObject()) { if (!actual.Add(property.Name)) { throw new InvalidDataException("Duplicate JSON member."); } } if (actual.Count != expected.Count || expected.Any(name => !actual.Contains(name))) { throw new InvalidDataException("The canonical object shape is invalid."); } }
}
