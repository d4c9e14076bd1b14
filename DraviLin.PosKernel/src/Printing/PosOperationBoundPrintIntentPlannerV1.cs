/*
 * Turns kernel side-effect intents into print intents, and builds, validates, serializes and
 * parses print evidence, without calling any printer. FromKernelSideEffects filters and orders the
 * effects. WithKitchenTicket can add a kitchen effect to the list before that call.
 * CreateLineageReceiptId derives deterministic GUIDs from route fields. CreateEvidence sorts and
 * validates evidence, while GetCanonicalEvidenceJson and ParseCanonicalEvidence round-trip it
 * through one fixed JSON form. ComputeSha256 gives the lowercase hex digests that validation
 * compares against.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraviLin.PosKernel.Printing;

/// <summary>Canonicalizes kernel side effects into print evidence without invoking any printer adapter.</summary>
public static class PosOperationBoundPrintIntentPlannerV1
{
    public const int EvidenceSchemaVersion = 1;
    private const string RequiredCapability = "printer.dispatch.operation-bound-v1";
    /// <summary>
    /// Counted in UTF-16 chars (string.Length). It applies both to the shared payload given to
    /// FromKernelSideEffects and to the whole evidence JSON read by ParseCanonicalEvidence.
    /// </summary>
    private const int MaximumPayloadLength = 1_048_576;
    /// <summary>
    /// Serializing and parsing share this one instance, so the canonical comparison sees identical
    /// settings. Web defaults write camelCase names, and changing them would make previously
    /// produced evidence strings fail the canonical check.
    /// </summary>
    private static readonly JsonSerializerOptions EvidenceJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Same inputs always yield the same GUID, and each copy gets its own. For example, copyOrdinal
    /// 1 and 2 on the same route give different IDs.
    /// </summary>
    public static Guid CreateLineageReceiptId(int businessId, string sourceOperationId, string routeKey, string kind, int copyOrdinal)
    {
        // When both values are invalid, the exception names businessId.
        if (businessId <= 0 || copyOrdinal <= 0) throw new ArgumentOutOfRangeException(businessId <= 0 ? nameof(businessId) : nameof(copyOrdinal));
        RequireIdentity(sourceOperationId, 160, nameof(sourceOperationId));
        RequireIdentity(routeKey, 512, nameof(routeKey));
        RequireIdentity(kind, 64, nameof(kind));
        // RequireIdentity rejects control characters, including newline, so no field can contain
        // the separator. Distinct field tuples therefore always hash distinct inputs.
        var input = Encoding.UTF8.GetBytes($"print-lineage-v1\n{businessId}\n{sourceOperationId}\n{routeKey}\n{kind}\n{copyOrdinal}");
        try
        {
            var digest = SHA256.HashData(input);
            try
            {
                Span<byte> id = stackalloc byte[16];
                digest.AsSpan(0, 16).CopyTo(id);
                // Uses the first 16 digest bytes and sets the UUID version nibble to 5. In Guid's
                // little-endian field layout, byte 7 is the high byte of the third field.
                id[7] = (byte)((id[7] & 0x0f) | 0x50);
                // Forces the top two bits to 10, the RFC 4122 variant.
                id[8] = (byte)((id[8] & 0x3f) | 0x80);
                return new Guid(id);
            }
            finally { CryptographicOperations.ZeroMemory(digest); }
        }
        finally { CryptographicOperations.ZeroMemory(input); }
    }

    /// <summary>
    /// Produces one print intent per recognised effect, and every intent carries the same payload.
    /// Empty input, or input with no print kinds, yields an empty array. Other kinds are dropped,
    /// not rejected.
    /// </summary>
    public static ImmutableArray<PosOperationBoundPrintIntentV1> FromKernelSideEffects(string sourceOperationId, string commandType, ImmutableArray<PosSideEffectIntent> sideEffects, string canonicalPayloadJson)
    {
        RequireIdentity(sourceOperationId, 160, nameof(sourceOperationId));
        RequireIdentity(commandType, 128, nameof(commandType));
        if (sideEffects.IsDefault || string.IsNullOrWhiteSpace(canonicalPayloadJson) || canonicalPayloadJson.Length > MaximumPayloadLength)
            throw new ArgumentException("The kernel print side-effect input is invalid.");
        var builder = ImmutableArray.CreateBuilder<PosOperationBoundPrintIntentV1>();
        // Ordinal sort by Kind, then TargetStableId, so output order does not depend on input
        // order. For example, "receipt.print-requested" sorts after "kitchen.order-created"
        // because 'k' < 'r'.
        foreach (var sideEffect in sideEffects.Where(IsPhysicalPrintEffect).OrderBy(static value => value.Kind, StringComparer.Ordinal).ThenBy(static value => value.TargetStableId, StringComparer.Ordinal))
        {
            RequireIdentity(sideEffect.TargetStableId, 160, nameof(sideEffect.TargetStableId));
            var (jobType, kind) = sideEffect.Kind switch
            {
                "kitchen.order-created" => ("KITCHEN", "KITCHEN"),
                "kitchen.order-updated" => ("KITCHEN", "KITCHEN"),
                "kitchen.order-item-cancelled" => ("KITCHEN", "KITCHEN_CANCELLATION"),
                "receipt.print-requested" => ("RECEIPT", "RECEIPT"),
                _ => throw new InvalidDataException("The kernel print effect is not registered.")
            };
            builder.Add(new(RequiredCapability, sourceOperationId, commandType, jobType, kind, sideEffect.TargetStableId, canonicalPayloadJson));
        }
        return builder.ToImmutable();
    }
    /// <summary>
    /// Adds a kitchen ticket effect only if no created or updated kitchen effect is already
    /// present; otherwise it returns the input array unchanged. A cancellation effect alone does
    /// not count, so a list holding only "kitchen.order-item-cancelled" gets the new effect
    /// appended.
    /// </summary>
    public static ImmutableArray<PosSideEffectIntent> WithKitchenTicket(ImmutableArray<PosSideEffectIntent> sideEffects, string kitchenEffectKind, string targetStableId)
    { if (sideEffects.IsDefault || kitchenEffectKind is not ("kitchen.order-created" or "kitchen.order-updated")) throw new ArgumentException("The kitchen ticket print input is invalid."); RequireIdentity(targetStableId, 160, nameof(targetStableId)); return sideEffects.Any(value => value?.Kind is "kitchen.order-created" or "kitchen.order-updated") ? sideEffects : sideEffects.Add(new(kitchenEffectKind, targetStableId)); }

    public static PosOperationBoundPrintEvidenceV1 CreateEvidence(int businessId, string nodeId, string localDeviceId, Guid cloudBridgeDeviceId, string userId, string userScopeSha256, int roleVersion, string commandType, string engineVersion, string permissionLeaseId, long fencingEpoch, string sourceOperationId, string printerSettingsSnapshotSha256, IEnumerable<PosOperationBoundPrintMaterializationV1> materializations)
    {
        ArgumentNullException.ThrowIfNull(materializations);
        // Schema version and capability are fixed here rather than taken from callers.
        // Materializations are ordered by LineageReceiptId so that the same set gives the same
        // serialized order.
        var value = new PosOperationBoundPrintEvidenceV1(EvidenceSchemaVersion, businessId, nodeId, localDeviceId, cloudBridgeDeviceId, userId, userScopeSha256, roleVersion, commandType, engineVersion, permissionLeaseId, fencingEpoch, RequiredCapability, sourceOperationId, printerSettingsSnapshotSha256, [.. materializations.OrderBy(static value => value.LineageReceiptId)]);
        ValidateEvidence(value);
        return value;
    }

    /// <summary>
    /// Validates before serializing, so invalid evidence never gets a canonical string.
    /// </summary>
    public static string GetCanonicalEvidenceJson(PosOperationBoundPrintEvidenceV1 evidence) { ValidateEvidence(evidence); return JsonSerializer.Serialize(evidence, EvidenceJsonOptions); }

    public static PosOperationBoundPrintEvidenceV1 ParseCanonicalEvidence(string canonicalJson)
    {
        // Rejects leading or trailing whitespace up front, before any parsing.
        if (string.IsNullOrWhiteSpace(canonicalJson) || canonicalJson.Length > MaximumPayloadLength || !string.Equals(canonicalJson, canonicalJson.Trim(), StringComparison.Ordinal)) throw new InvalidDataException("The operation-bound print evidence is invalid.");
        var evidence = JsonSerializer.Deserialize<PosOperationBoundPrintEvidenceV1>(canonicalJson, EvidenceJsonOptions) ?? throw new InvalidDataException("The operation-bound print evidence is invalid.");
        ValidateEvidence(evidence);
        // Re-serializes the evidence and requires an ordinal match. Any other spelling of the same
        // data, such as different whitespace, property order, name casing or escaping, is
        // rejected, so each evidence value has exactly one accepted string.
        if (!string.Equals(canonicalJson, JsonSerializer.Serialize(evidence, EvidenceJsonOptions), StringComparison.Ordinal)) throw new InvalidDataException("The operation-bound print evidence is not canonical.");
        return evidence;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters, the only form IsSha256
    /// accepts.
    /// </summary>
    public static string ComputeSha256(string canonicalJson) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalJson)));

    private static void ValidateEvidence(PosOperationBoundPrintEvidenceV1 evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Throws InvalidDataException for binding failures, whereas the identity checks below
        // throw ArgumentException. An empty materialization array passes, but more than 64 entries
        // fail.
        if (evidence.SchemaVersion != EvidenceSchemaVersion || evidence.BusinessId <= 0 || evidence.CloudBridgeDeviceId == Guid.Empty || evidence.RoleVersion <= 0 || evidence.FencingEpoch <= 0 || !string.Equals(evidence.Capability, RequiredCapability, StringComparison.Ordinal) || !IsSha256(evidence.UserScopeSha256) || !IsSha256(evidence.PrinterSettingsSnapshotSha256) || evidence.Materializations.IsDefault || evidence.Materializations.Length > 64) throw new InvalidDataException("The operation-bound print evidence binding is invalid.");
        RequireIdentity(evidence.NodeId, 128, nameof(evidence.NodeId));
        RequireIdentity(evidence.LocalDeviceId, 128, nameof(evidence.LocalDeviceId));
        RequireIdentity(evidence.UserId, 64, nameof(evidence.UserId));
        RequireIdentity(evidence.CommandType, 128, nameof(evidence.CommandType));
        RequireIdentity(evidence.EngineVersion, 128, nameof(evidence.EngineVersion));
        RequireIdentity(evidence.PermissionLeaseId, 64, nameof(evidence.PermissionLeaseId));
        RequireIdentity(evidence.SourceOperationId, 160, nameof(evidence.SourceOperationId));
        // Catches duplicate lineage IDs, because Add returns false on a repeat.
        var lineageIds = new HashSet<Guid>();
        foreach (var materialization in evidence.Materializations)
        {
            // Copy ordinals must be from 1 to 5, and each payload must be at most 262,144 chars.
            // The stored hash must also equal a fresh ComputeSha256 of the payload, so editing a
            // payload without rehashing it fails.
            if (materialization.LineageReceiptId == Guid.Empty || !lineageIds.Add(materialization.LineageReceiptId) || materialization.PrinterId <= 0 || materialization.CopyOrdinal is <= 0 or > 5 || materialization.JobType is not ("KITCHEN" or "RECEIPT") || materialization.Kind is not ("KITCHEN" or "KITCHEN_CANCELLATION" or "RECEIPT") || string.IsNullOrWhiteSpace(materialization.CanonicalPayloadJson) || materialization.CanonicalPayloadJson.Length > 262_144 || !IsSha256(materialization.CanonicalPayloadSha256) || !string.Equals(materialization.CanonicalPayloadSha256, ComputeSha256(materialization.CanonicalPayloadJson), StringComparison.Ordinal)) throw new InvalidDataException("An operation-bound print materialization is invalid.");
            RequireIdentity(materialization.TargetStableId, 160, nameof(materialization.TargetStableId));
            RequireIdentity(materialization.RouteKey, 512, nameof(materialization.RouteKey));
            RequireIdentity(materialization.TargetPrinterName, 512, nameof(materialization.TargetPrinterName));
        }
    }

    /// <summary>
    /// Uppercase hex fails, so the value must be exactly 64 characters of 0-9 and a-f.
    /// </summary>
    private static bool IsSha256(string? value) => value?.Length == 64 && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static bool IsPhysicalPrintEffect(PosSideEffectIntent value) => value.Kind is "kitchen.order-created" or "kitchen.order-updated" or "kitchen.order-item-cancelled" or "receipt.print-requested";
    /// <summary>
    /// Requires at least one char, no more than maximumLength, no leading or trailing whitespace,
    /// and no control characters.
    /// </summary>
    private static void RequireIdentity(string value, int maximumLength, string parameterName)
    { if (value is null || value.Length < 1 || value.Length > maximumLength || !string.Equals(value, value.Trim(), StringComparison.Ordinal) || value.Any(char.IsControl)) throw new ArgumentException("A canonical bounded identity is required.", parameterName); }
}
