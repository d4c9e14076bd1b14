/*
 * Serves the recovery-only side of the node: it decides which HTTP requests may run in recovery
 * mode and strictly parses the legacy-operation discard body. It also classifies a prepared
 * context's activation window against a trusted current time, and persists a principal lease
 * rotation against the lease the device currently holds. These three parts share no state; each is
 * a static function of its inputs plus, for the rotation, one call to the device lease service.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePreActivationDiscardHttpContract
{
    internal const string Path = "/local-node/recovery/hybrid-edge/legacy-operation-discard";

    /// <summary>
    /// Outside recovery mode every request passes through. In recovery mode only GET on the two
    /// health paths and GET or POST on the discard path are allowed. For example, GET /healthz
    /// gives Health, POST /healthz falls through to Reject, and PUT on the discard path is Reject.
    /// Matching is case-insensitive but exact, so a trailing slash does not match.
    /// </summary>
    internal static HybridEdgePreActivationRecoveryRoute Classify(
        bool recoveryOnly,
        string method,
        string path)
    {
        if (!recoveryOnly)
        {
            return HybridEdgePreActivationRecoveryRoute.PassThrough;
        }
        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(path, "/healthz", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(path, "/local-node/health", StringComparison.OrdinalIgnoreCase)))
        {
            return HybridEdgePreActivationRecoveryRoute.Health;
        }
        if (string.Equals(path, Path, StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
                ? HybridEdgePreActivationRecoveryRoute.IssueDiscardChallenge
                : string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
                    ? HybridEdgePreActivationRecoveryRoute.AcceptDiscard
                    : HybridEdgePreActivationRecoveryRoute.Reject;
        }
        return HybridEdgePreActivationRecoveryRoute.Reject;
    }

    /// <summary>
    /// Returns false rather than throwing on malformed input; request is non-null only when the
    /// method returns true.
    /// </summary>
    internal static bool TryParseRequest(
        ReadOnlyMemory<byte> body,
        out HybridEdgeLegacyOperationDiscardRequest? request)
    {
        request = null;
        try
        {
            // Default options reject comments and trailing commas, so the body must be strict
            // JSON.
            using var document = System.Text.Json.JsonDocument.Parse(
                body,
                new System.Text.Json.JsonDocumentOptions());
            if (document.RootElement.ValueKind is not System.Text.Json.JsonValueKind.Object) return false;
            var properties = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // JsonDocument tolerates repeated names, so duplicates are rejected here
                // explicitly, together with any name outside the contract.
                if (!RequestProperties.Contains(property.Name) || !properties.Add(property.Name))
                    return false;
            }
            // With unknown and duplicate names already excluded, an equal count means all 18
            // contract properties are present.
            if (properties.Count != RequestProperties.Count) return false;
            var root = document.RootElement;
            // Values are only type-checked here. Ranges and contents, such as negative counts or
            // empty strings, are not checked by this method.
            request = new HybridEdgeLegacyOperationDiscardRequest(
                RequireInt32(root, "contractVersion"),
                RequireString(root, "challengeReceiptId"),
                RequireString(root, "cutoverOperationId"),
                RequireString(root, "challenge"),
                RequireInt32(root, "businessId"),
                RequireString(root, "nodeId"),
                RequireString(root, "operationStoreIdentitySha256"),
                RequireString(root, "legacyDatabasePathSha256"),
                RequireString(root, "legacyFileIdentitySha256"),
                RequireString(root, "legacySchemaFingerprintSha256"),
                RequireString(root, "legacyEvidenceSha256"),
                RequireInt32(root, "legacySyncCount"),
                RequireInt32(root, "legacyCommandCount"),
                RequireInt32(root, "currentCommandCount"),
                RequireInt32(root, "printCount"),
                RequireInt32(root, "conflictCount"),
                RequireInt32(root, "quarantineCount"),
                RequireString(root, "explicitDisposition"));
            return true;
        }
        catch (Exception exception) when (exception is
            System.Text.Json.JsonException or
            InvalidOperationException or
            KeyNotFoundException or
            OverflowException)
        {
            // Type errors raised by RequireInt32 and RequireString arrive here as JsonException,
            // as do parse errors from JsonDocument.Parse.
            request = null;
            return false;
        }
    }

    /// <summary>
    /// Names are compared ordinally, so a differently cased name such as "BusinessId" counts as
    /// unknown.
    /// </summary>
    private static readonly IReadOnlySet<string> RequestProperties =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "contractVersion",
            "challengeReceiptId",
            "cutoverOperationId",
            "challenge",
            "businessId",
            "nodeId",
            "operationStoreIdentitySha256",
            "legacyDatabasePathSha256",
            "legacyFileIdentitySha256",
            "legacySchemaFingerprintSha256",
            "legacyEvidenceSha256",
            "legacySyncCount",
            "legacyCommandCount",
            "currentCommandCount",
            "printCount",
            "conflictCount",
            "quarantineCount",
            "explicitDisposition"
        };

    /// <summary>
    /// The value must be a JSON number that fits in an Int32 as an integer. For example, 1.5,
    /// 3000000000 and the string "5" all throw.
    /// </summary>
    private static int RequireInt32(System.Text.Json.JsonElement root, string name)
    {
        var value = root.GetProperty(name);
        return value.ValueKind is System.Text.Json.JsonValueKind.Number &&
               value.TryGetInt32(out var result)
            ? result
            : throw new System.Text.Json.JsonException(name + " must be an Int32.");
    }

    /// <summary>
    /// A JSON null fails the String kind check and throws, while an empty string is accepted.
    /// </summary>
    private static string RequireString(System.Text.Json.JsonElement root, string name)
    {
        var value = root.GetProperty(name);
        return value.ValueKind is System.Text.Json.JsonValueKind.String
               && value.GetString() is { } result
            ? result
            : throw new System.Text.Json.JsonException(name + " must be a string.");
    }
}

internal static class HybridEdgePreparedContextActivationWaitV2
{
    /// <summary>
    /// The result is computed immediately and returned as a completed ValueTask. When now is at or
    /// after notBefore the context is Active; otherwise an empty window (notBefore at or after
    /// expiresAt) is Rejected, and a future window is Unavailable. For example, with now 10:00 and
    /// expiresAt 11:00, a notBefore of 10:05 gives Unavailable, while a notBefore and expiresAt
    /// both set to 10:05 give Rejected.
    /// </summary>
    internal static ValueTask<HybridEdgePreparedContextActivationWaitResultV2> EnsureActiveAsync(
        IHybridEdgeBundleClockHighWater trustedClock,
        DateTimeOffset trustedNowUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(trustedClock);
        cancellationToken.ThrowIfCancellationRequested();
        // Any timestamp that is not strict UTC makes the result Unavailable before any comparison.
        if (!HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(trustedNowUtc) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(notBeforeUtc) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(expiresAtUtc))
        {
            return ValueTask.FromResult(
                HybridEdgePreparedContextActivationWaitResultV2.Unavailable());
        }
        return trustedNowUtc >= notBeforeUtc
            ? ValueTask.FromResult(
                HybridEdgePreparedContextActivationWaitResultV2.Active(trustedNowUtc))
            : notBeforeUtc >= expiresAtUtc
                ? ValueTask.FromResult(
                    HybridEdgePreparedContextActivationWaitResultV2.Rejected())
                : ValueTask.FromResult(
                    HybridEdgePreparedContextActivationWaitResultV2.Unavailable());
    }
}

/// <summary>
/// TrustedNowUtc is set only for Active; Rejected and Unavailable carry null.
/// </summary>
internal readonly record struct HybridEdgePreparedContextActivationWaitResultV2(
    HybridEdgePreparedContextActivationWaitKindV2 Kind,
    DateTimeOffset? TrustedNowUtc)
{
    internal static HybridEdgePreparedContextActivationWaitResultV2 Active(DateTimeOffset trustedNowUtc) =>
        new(HybridEdgePreparedContextActivationWaitKindV2.Active, trustedNowUtc);

    internal static HybridEdgePreparedContextActivationWaitResultV2 Rejected() =>
        new(HybridEdgePreparedContextActivationWaitKindV2.Rejected, null);

    internal static HybridEdgePreparedContextActivationWaitResultV2 Unavailable() =>
        new(HybridEdgePreparedContextActivationWaitKindV2.Unavailable, null);
}

internal static class HybridEdgePrincipalLeaseAuthorityRotationV1
{
    /// <summary>
    /// Returns true only when the lease service confirms the swap from the lease's current token to
    /// the rotation token.
    /// </summary>
    internal static async Task<bool> TryPersistAsync(
        ConfigurationService configurationService,
        HybridEdgeFullOfflineShiftAuthorityAdmissionV1 fullOfflineShiftAuthorityAdmission,
        LocalNodeDeviceLeaseService deviceLeaseService,
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgePrincipalLeaseRotation rotation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        ArgumentNullException.ThrowIfNull(deviceLeaseService);
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(rotation);
        cancellationToken.ThrowIfCancellationRequested();
        // An incomplete or invalid lease returns false without calling the service. Positive ids
        // and a current token are required because the rotation request needs each of them.
        if (!lease.IsValid ||
            string.IsNullOrEmpty(lease.DeviceId) ||
            string.IsNullOrEmpty(lease.NodeId) ||
            string.IsNullOrEmpty(lease.UserId) ||
            !lease.BusinessId.HasValue ||
            lease.BusinessId.Value <= 0 ||
            !lease.RoleVersion.HasValue ||
            lease.RoleVersion.Value <= 0 ||
            string.IsNullOrEmpty(lease.PrincipalLeaseToken))
        {
            return false;
        }
        // The current token is sent as the expected value, so the service can refuse the swap if
        // the stored token has already changed.
        var result = await deviceLeaseService.TryRotatePrincipalLeaseAsync(
                new LocalNodePrincipalLeaseRotationRequest(
                    DeviceId: lease.DeviceId,
                    NodeId: lease.NodeId,
                    BusinessId: lease.BusinessId.Value,
                    UserId: lease.UserId,
                    RoleVersion: lease.RoleVersion.Value,
                    ExpectedCurrentPrincipalLeaseToken: lease.PrincipalLeaseToken,
                    PrincipalLeaseToken: rotation.Token,
                    PrincipalLeaseExpiresAtUtc: rotation.ExpiresAtUtc,
                    TrustedNowUtc: rotation.TrustedNowUtc),
                cancellationToken)
            .ConfigureAwait(false);
        // Success also requires the persisted expiry to equal the rotation's expiry exactly; a
        // successful call that stored a different expiry still returns false.
        return result is { IsSuccess: true, ExpiresAtUtc: { } persistedExpiresAtUtc } &&
               persistedExpiresAtUtc == rotation.ExpiresAtUtc;
    }
}
