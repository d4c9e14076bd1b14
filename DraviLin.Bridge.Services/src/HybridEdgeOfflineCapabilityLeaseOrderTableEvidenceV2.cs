/*
 * Checks offline capability lease evidence for three commands: table move, table merge and table
 * operational state change. TryCreateCommandEvidence checks a runtime plan against the acquisition
 * binding and copies it into immutable evidence. TryPrepare later checks that evidence again
 * against the cloud authority, the principal expectation and the registered descriptor, and
 * requires a bootstrap pin followed by a floor pin. It then parses the canonical payload into a
 * typed cloud request body. Before a kernel parser runs, the payload must have exactly the
 * expected JSON property names. The aggregate id and version in the evidence must then match the
 * parsed command.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Json = System.Text.Json;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOfflineCapabilityLeaseOrderTableEvidenceV2
{
    /// <summary>
    /// Applied both when evidence is created and when it is prepared: empty payloads and payloads
    /// over 2048 bytes are rejected.
    /// </summary>
    private const int MaximumPayloadBytes = 2048;
    private const int MaximumSnapshotVersionLength = 256;
    /// <summary>
    /// Current-format snapshot versions are the prefix plus exactly 32 lowercase hex characters, so
    /// "pos-floor-v3-" (13 characters) gives a required length of 45.
    /// </summary>
    private const int SnapshotGenerationHashLength = 32;
    private const string BootstrapSnapshotPrefix = "pos-bootstrap-v1-";
    /// <summary>
    /// Legacy prefixes end in a colon rather than a hyphen and accept any suffix, as long as the
    /// whole value is at most 256 characters.
    /// </summary>
    private const string LegacyBootstrapSnapshotPrefix = "pos-bootstrap-v1:";
    private const string FloorSnapshotPrefix = "pos-floor-v3-";
    private const string LegacyFloorSnapshotPrefix = "pos-floor-v3:";
    /// <summary>
    /// Each set is the exact list of top-level payload property names for one command type,
    /// compared ordinally so case matters; a payload must contain every name once and nothing else.
    /// </summary>
    private static readonly IReadOnlySet<string> MoveProperties = new HashSet<string>(StringComparer.Ordinal)
    {
        "expectedFloorSha256","expectedOrderVersion","expectedSourceTableOccupancyVersion",
        "expectedTargetTableOccupancyVersion","orderSyncId","sourceTableSyncId","targetTableSyncId",
    };
    private static readonly IReadOnlySet<string> MergeProperties = new HashSet<string>(StringComparer.Ordinal)
    {
        "expectedFloorSha256","expectedSourceOrderVersion","expectedSourceTableOccupancyVersion",
        "expectedTargetOrderVersion","expectedTargetTableOccupancyVersion","sourceOrderSyncId",
        "sourceTableSyncId","targetOrderSyncId","targetTableSyncId",
    };
    private static readonly IReadOnlySet<string> TableStateProperties = new HashSet<string>(StringComparer.Ordinal)
    {
        "expectedFloorSha256","expectedTableVersion","tableSyncId","targetState",
    };

    /// <summary>
    /// A null descriptor gives a null CommandType, which matches none of the patterns, so the
    /// result is false.
    /// </summary>
    internal static bool IsOrderTableDescriptor(HybridEdgePosCommandDescriptorV2? descriptor)
        => descriptor?.CommandType is "order.table-move-requested" or "order.table-merge-requested"
            or "table.operational-state-changed";

    /// <summary>
    /// Builds evidence only when the plan agrees with the binding on business, role version, node,
    /// device, user and user scope hash, and the binding has no branch. The evidence gets its own
    /// copy of the payload and a new instance of each pin through CopyPin, so it shares no pin
    /// objects with the plan. The pin count is not checked here, but TryPrepare later requires
    /// exactly two pins.
    /// </summary>
    internal static bool TryCreateCommandEvidence(
        string sourceOperationId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgePosCommandRuntimePlanV2 plan,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        out HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2? evidence)
    {
        evidence = null;
        // sourceOperationId must be a lowercase, non-empty GUID in hyphenated form; see
        // IsCanonicalGuid.
        if (!IsOrderTableDescriptor(descriptor) || plan is null || binding is null ||
            !IsCanonicalGuid(sourceOperationId) || plan.CanonicalPayload is not { Length: > 0 } payload ||
            payload.Length > MaximumPayloadBytes || plan.Pins.IsDefaultOrEmpty ||
            plan.BusinessId != binding.BusinessId || binding.BranchId is not null ||
            plan.RoleVersion != binding.RoleVersion ||
            !string.Equals(plan.NodeId, binding.NodeId, StringComparison.Ordinal) ||
            !string.Equals(plan.DeviceId, binding.DeviceId, StringComparison.Ordinal) ||
            !string.Equals(plan.UserId, binding.UserId, StringComparison.Ordinal) ||
            !string.Equals(plan.UserScopeSha256, binding.UserScopeSha256, StringComparison.Ordinal))
        {
            return false;
        }

        evidence = new HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2(
            sourceOperationId,
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            descriptor.EngineVersion,
            plan.BusinessId,
            plan.NodeId,
            plan.DeviceId,
            plan.UserId,
            plan.UserScopeSha256,
            plan.RoleVersion,
            plan.AggregateId,
            plan.ExpectedAggregateVersion,
            ImmutableArray.CreateRange(plan.CanonicalPayload),
            plan.Pins.Select(CopyPin).ToImmutableArray());
        return true;
    }

    /// <summary>
    /// Checks identity, descriptor, pins and payload size before parsing anything, so malformed
    /// JSON is only ever parsed from evidence that already matches the caller's authority and
    /// principal.
    /// </summary>
    internal static bool TryPrepare(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest? request,
        HybridEdgePosCommandDescriptorV2? descriptor,
        out HybridEdgeOfflineCapabilityLeaseOrderTableRequestV2? prepared)
    {
        prepared = null;
        if (request?.CloudAuthority is not { } authority ||
            request.PrincipalExpectation is not { } principal ||
            request.CommandEvidence is not { } evidence || descriptor is null ||
            !HasExactIdentity(authority, principal, evidence) ||
            !HasExactDescriptor(descriptor, evidence) ||
            !TryRequireExactPins(evidence, out var floorPin) ||
            evidence.CanonicalPayload.IsDefaultOrEmpty ||
            evidence.CanonicalPayload.Length > MaximumPayloadBytes)
        {
            return false;
        }

        // The evidence's immutable payload is copied into a mutable array so that this copy can be
        // zeroed in the finally block, whether parsing succeeds, fails or throws.
        var payload = evidence.CanonicalPayload.ToArray();
        try
        {
            // Each arm's when guard runs the matching Try method. If that method returns false,
            // the switch falls through to the discard arm and yields null.
            object? body = descriptor.CommandType switch
            {
                "order.table-move-requested" when TryCreateMoveBody(payload, descriptor, evidence, out var move) => move,
                "order.table-merge-requested" when TryCreateMergeBody(payload, descriptor, evidence, out var merge) => merge,
                "table.operational-state-changed" when TryCreateTableStateBody(payload, descriptor, evidence, out var state) => state,
                _ => null,
            };
            if (body is null)
            {
                return false;
            }

            // floorPin is set whenever TryRequireExactPins returns true, which is why the
            // null-forgiving operator holds here; the pin is copied again so the prepared request
            // owns its own instance.
            prepared = new HybridEdgeOfflineCapabilityLeaseOrderTableRequestV2(
                evidence.SourceOperationId,
                descriptor,
                evidence.BusinessId,
                evidence.NodeId,
                evidence.DeviceId,
                evidence.UserScopeSha256,
                evidence.RoleVersion,
                CopyPin(floorPin!),
                body);
            return true;
        }
        catch (Exception exception) when (exception is Json.JsonException or ArgumentException or
            InvalidDataException or InvalidOperationException or OverflowException)
        {
            prepared = null;
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// The property-name check runs first, so the kernel parser never sees a payload with missing
    /// or extra fields. For a move, the evidence aggregate must be the order being moved, and its
    /// version must equal the payload's expected order version. The leading 1 is passed unchanged
    /// to every body type.
    /// </summary>
    private static bool TryCreateMoveBody(
        byte[] payload,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2 evidence,
        out HybridEdgeOrderTableMoveCapabilityLeaseCloudRequestV2? body)
    {
        body = null;
        if (!HasExactPayloadProperties(payload, MoveProperties))
        {
            return false;
        }

        var command = PosOrderTableMoveCommandPayloadParser.Parse(payload);
        if (!string.Equals(evidence.AggregateId, command.OrderStableSyncId, StringComparison.Ordinal) ||
            evidence.ExpectedAggregateVersion != command.ExpectedOrderVersion)
        {
            return false;
        }

        body = new HybridEdgeOrderTableMoveCapabilityLeaseCloudRequestV2(
            1,
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            descriptor.EngineVersion,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.SourceTableStableSyncId,
            command.ExpectedSourceTableOccupancyVersion,
            command.TargetTableStableSyncId,
            command.ExpectedTargetTableOccupancyVersion,
            command.ExpectedFloorSha256);
        return true;
    }

    /// <summary>
    /// For a merge, the evidence aggregate is the source order, and the target order only appears
    /// in the body; it is not checked against the evidence.
    /// </summary>
    private static bool TryCreateMergeBody(
        byte[] payload,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2 evidence,
        out HybridEdgeOrderTableMergeCapabilityLeaseCloudRequestV2? body)
    {
        body = null;
        if (!HasExactPayloadProperties(payload, MergeProperties))
        {
            return false;
        }

        var command = PosOrderMergeCommandPayloadParser.Parse(payload);
        if (!string.Equals(evidence.AggregateId, command.SourceOrderStableSyncId, StringComparison.Ordinal) ||
            evidence.ExpectedAggregateVersion != command.ExpectedSourceOrderVersion)
        {
            return false;
        }

        body = new HybridEdgeOrderTableMergeCapabilityLeaseCloudRequestV2(
            1,
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            descriptor.EngineVersion,
            command.SourceOrderStableSyncId,
            command.ExpectedSourceOrderVersion,
            command.TargetOrderStableSyncId,
            command.ExpectedTargetOrderVersion,
            command.SourceTableStableSyncId,
            command.ExpectedSourceTableOccupancyVersion,
            command.TargetTableStableSyncId,
            command.ExpectedTargetTableOccupancyVersion,
            command.ExpectedFloorSha256);
        return true;
    }

    /// <summary>
    /// For a table state change, the aggregate is the table itself. The parsed target state is sent
    /// in its string form.
    /// </summary>
    private static bool TryCreateTableStateBody(
        byte[] payload,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2 evidence,
        out HybridEdgeTableOperationalStateCapabilityLeaseCloudRequestV2? body)
    {
        body = null;
        if (!HasExactPayloadProperties(payload, TableStateProperties))
        {
            return false;
        }

        var command = PosTableOperationalStateCommandPayloadParser.Parse(payload);
        if (!string.Equals(evidence.AggregateId, command.TableStableSyncId, StringComparison.Ordinal) ||
            evidence.ExpectedAggregateVersion != command.ExpectedTableVersion)
        {
            return false;
        }

        body = new HybridEdgeTableOperationalStateCapabilityLeaseCloudRequestV2(
            1,
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            descriptor.EngineVersion,
            command.TableStableSyncId,
            command.ExpectedTableVersion,
            command.TargetState.ToString(),
            command.ExpectedFloorSha256);
        return true;
    }

    /// <summary>
    /// Requires canonical GUIDs for the operation and aggregate, a positive aggregate version, and
    /// a non-empty user GUID. The user scope hash is recomputed from that GUID and must equal the
    /// one in the evidence. The device id must match both the principal and the cloud authority,
    /// and business and role version must be positive.
    /// </summary>
    private static bool HasExactIdentity(
        HybridEdgeOfflineCapabilityLeaseCloudAuthority authority,
        HybridEdgePrincipalLeaseLocatorExpectation principal,
        HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2 evidence)
    {
        if (!IsCanonicalGuid(evidence.SourceOperationId) || !IsCanonicalGuid(evidence.AggregateId) ||
            evidence.ExpectedAggregateVersion <= 0 ||
            !Guid.TryParseExact(evidence.UserId, "D", out var userId) || userId == Guid.Empty)
        {
            return false;
        }

        var expectedUserScopeSha256 = EdgeUserScopeV1.ComputeSha256(userId);
        return evidence.BusinessId == principal.BusinessId && evidence.BusinessId > 0 &&
            evidence.RoleVersion == principal.RoleVersion && evidence.RoleVersion > 0 &&
            userId == principal.UserId && string.Equals(evidence.NodeId, principal.NodeId, StringComparison.Ordinal) &&
            string.Equals(evidence.DeviceId, principal.LocalDeviceId, StringComparison.Ordinal) &&
            string.Equals(evidence.DeviceId, authority.LocalDeviceId, StringComparison.Ordinal) &&
            string.Equals(evidence.UserScopeSha256, expectedUserScopeSha256, StringComparison.Ordinal);
    }

    /// <summary>
    /// Besides matching field values, the descriptor must be the very instance the registry returns
    /// for the evidence's type and versions, so an equal-looking copy fails. Registry lookups that
    /// throw the two listed exception types become false.
    /// </summary>
    private static bool HasExactDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2 evidence)
    {
        if (!IsOrderTableDescriptor(descriptor) || !string.Equals(descriptor.CommandType, evidence.CommandType, StringComparison.Ordinal) ||
            descriptor.CommandContractVersion != evidence.CommandContractVersion ||
            !string.Equals(descriptor.EngineVersion, evidence.EngineVersion, StringComparison.Ordinal))
        {
            return false;
        }

        try { return ReferenceEquals(descriptor, HybridEdgePosCommandRegistryV2.Require(evidence.CommandType, evidence.CommandContractVersion, evidence.EngineVersion)); }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException) { return false; }
    }

    /// <summary>
    /// The order of the two pins is fixed: index 0 must be the bootstrap pin and index 1 the floor
    /// pin, so reversed pins fail. A default array or any count other than 2 is rejected.
    /// </summary>
    private static bool TryRequireExactPins(
        HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2 evidence,
        out HybridEdgeCommandDispatchBundlePinV2? floorPin)
    {
        floorPin = null;
        if (evidence.ExactPins.IsDefault || evidence.ExactPins.Length != 2)
        {
            return false;
        }

        var bootstrapPin = evidence.ExactPins[0];
        var candidateFloorPin = evidence.ExactPins[1];
        if (!HasExactPin(bootstrapPin, evidence, "pos-bootstrap-v1", BootstrapSnapshotPrefix, LegacyBootstrapSnapshotPrefix) ||
            !HasExactPin(candidateFloorPin, evidence, "pos-floor-v3", FloorSnapshotPrefix, LegacyFloorSnapshotPrefix))
        {
            return false;
        }

        floorPin = candidateFloorPin;
        return true;
    }

    /// <summary>
    /// Each pin must have the given bundle type, no branch, and the same business, role version,
    /// user scope, node and device as the evidence. Its generation id and payload hash must both be
    /// 64 lowercase hex characters.
    /// </summary>
    private static bool HasExactPin(
        HybridEdgeCommandDispatchBundlePinV2? pin,
        HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2 evidence,
        string bundleType,
        string snapshotPrefix,
        string legacySnapshotPrefix)
        => pin is not null && string.Equals(pin.BundleType, bundleType, StringComparison.Ordinal) &&
           pin.BusinessId == evidence.BusinessId && pin.BranchId is null &&
           pin.RoleVersion == evidence.RoleVersion &&
           string.Equals(pin.UserScopeSha256, evidence.UserScopeSha256, StringComparison.Ordinal) &&
           string.Equals(pin.NodeId, evidence.NodeId, StringComparison.Ordinal) &&
           string.Equals(pin.DeviceId, evidence.DeviceId, StringComparison.Ordinal) &&
           IsLowercaseSha256(pin.GenerationId) && IsLowercaseSha256(pin.PayloadSha256) &&
           HasAcceptedSnapshotVersion(pin.SnapshotVersion, snapshotPrefix, legacySnapshotPrefix);

    /// <summary>
    /// Rejects null values, values with leading or trailing whitespace, and values with control
    /// characters.
    /// </summary>
    private static bool HasAcceptedSnapshotVersion(
        string? value,
        string currentPrefix,
        string legacyPrefix)
    {
        if (value is null || !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(char.IsControl))
        {
            return false;
        }
        // For example, "pos-floor-v3-" followed by 32 hex characters has the right length and
        // enters this branch. A single uppercase hex character then returns false at once, without
        // trying the legacy form.
        if (value.Length == currentPrefix.Length + SnapshotGenerationHashLength &&
            value.StartsWith(currentPrefix, StringComparison.Ordinal))
        {
            var suffix = value.AsSpan(currentPrefix.Length);
            foreach (var character in suffix)
            {
                if ((character is < '0' or > '9') && (character is < 'a' or > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        // A value with the current prefix but the wrong length reaches this check and fails,
        // because the legacy prefix ends in a colon.
        return value is { Length: > 0 } &&
            value.Length <= MaximumSnapshotVersionLength &&
            value.StartsWith(legacyPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Parses strictly, with no trailing commas, no comments and a maximum depth of 4. Parse errors
    /// throw JsonException, which TryPrepare turns into false.
    /// </summary>
    private static bool HasExactPayloadProperties(
        byte[] payload,
        IReadOnlySet<string> expected)
    {
        using var document = Json.JsonDocument.Parse(
            payload.AsMemory(),
            new Json.JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = Json.JsonCommentHandling.Disallow,
                MaxDepth = 4,
            });
        var root = document.RootElement;
        if (root.ValueKind != Json.JsonValueKind.Object)
        {
            return false;
        }

        // Used to find repeated names: a second "orderSyncId" in a move payload fails at Add.
        // SetEquals then catches any expected names that are missing.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!expected.Contains(property.Name) || !names.Add(property.Name))
            {
                return false;
            }
        }
        return names.SetEquals(expected);
    }

    /// <summary>
    /// Guid.ToString("D") produces lowercase, so the round-trip comparison also rejects uppercase
    /// or otherwise non-canonical spellings that would still parse.
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
        => value?.Length == 36 && Guid.TryParseExact(value, "D", out var parsed) &&
           parsed != Guid.Empty && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Accepts exactly 64 characters, each of them 0-9 or a-f.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value?.Length == 64 && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    /// <summary>
    /// The constructor takes the user scope hash before the role version, which is not the order in
    /// which HasExactPin reads them, so keep this argument order if the pin type changes.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 CopyPin(HybridEdgeCommandDispatchBundlePinV2 pin)
        => new(
            pin.BundleType,
            pin.BusinessId,
            pin.BranchId,
            pin.UserScopeSha256,
            pin.RoleVersion,
            pin.NodeId,
            pin.DeviceId,
            pin.GenerationId,
            pin.SnapshotVersion,
            pin.PayloadSha256);
}
