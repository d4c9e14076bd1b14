/*
 * Prepares a cloud reconciliation snapshot for a bridge device and then downloads bundles pinned
 * to it. PrepareAsync posts the local authority state to a fixed prepare route and returns a
 * descriptor only after the response passes shape, digest and binding checks against the request.
 * FetchPinnedBundleAsync then fetches one bundle under the prepared snapshot's id. Both calls
 * build the URL from the configured API base, add binding headers, read bodies through a bounded
 * reader under a linked timeout, and turn each non-success status into a Denied result carrying a
 * disposition string.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeBranchReconciliationCloudSnapshotClient
{
    /// <summary>
    /// Cap on a successful prepare response body: 262,144 bytes, which is 256 KiB.
    /// </summary>
    private const int MaximumResponseBytes = 262_144;
    /// <summary>
    /// Failure bodies get a much smaller cap, because they are only accepted as a one-property
    /// disposition object.
    /// </summary>
    private const int MaximumFailureResponseBytes = 4_096;
    /// <summary>
    /// Upper length bound that a disposition must meet before the allow-list lookup is reached.
    /// </summary>
    private const int MaximumFailureDispositionLength = 128;
    /// <summary>
    /// Both timeouts are applied through a token linked to the caller's token, so whichever fires
    /// first cancels the request.
    /// </summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan PinnedBundleRequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The prepare response must carry exactly these top-level names; ParseResponse denies the
    /// response if any name is missing, extra or repeated.
    /// </summary>
    private static readonly string[] ExpectedResponseProperties =
    [
        "canonicalDescriptorBase64",
        "canonicalDescriptorSha256",
        "cloudAuthorityEpoch",
        "disposition",
        "expiresAtUtc",
        "proposedBridgeAuthorityEpoch",
        "snapshotId"
    ];
    /// <summary>
    /// Failure dispositions that both fetch paths may pass through to callers unchanged. Matching
    /// is ordinal, so a value differing only in case is not found.
    /// </summary>
    private static readonly ImmutableHashSet<string> AllowedCloudSnapshotFailureDispositions =
        ImmutableHashSet.Create(StringComparer.Ordinal,
            "reconciliation_bridge_epoch_unavailable",
            "reconciliation_bundle_snapshot_expired",
            "reconciliation_bundle_snapshot_unavailable",
            "reconciliation_cloud_authority_unavailable",
            "reconciliation_cloud_dispatch_not_exact",
            "reconciliation_cloud_freeze_failed",
            "reconciliation_emergency_lineage_mismatch",
            "reconciliation_snapshot_authorization_denied",
            "reconciliation_snapshot_authorization_mismatch",
            "reconciliation_snapshot_authorization_not_current",
            "reconciliation_snapshot_authorization_unavailable",
            "reconciliation_snapshot_build_unavailable",
            "reconciliation_snapshot_preparer_unavailable",
            "reconciliation_snapshot_principal_invalid",
            "reconciliation_snapshot_request_invalid",
            "reconciliation_snapshot_resume_unavailable",
            "reconciliation_snapshot_rotation_failed",
            "reconciliation_snapshot_store_failed");

    private IHttpClientFactory httpClientFactory;
    private ConfigurationService configurationService;

    public HybridEdgeBranchReconciliationCloudSnapshotClient(
        IHttpClientFactory httpClientFactory,
        ConfigurationService configurationService)
    {
        this.httpClientFactory = httpClientFactory;
        this.configurationService = configurationService;
    }

    internal async Task<HybridEdgeBranchReconciliationCloudSnapshotFetchResult> PrepareAsync(
        HybridEdgeBranchAuthorityStateV1 localAuthority,
        HybridEdgeBundleAcquisitionRequest acquisition,
        Guid bridgeDeviceId,
        CancellationToken cancellationToken)
    {
        // An unusable API URL is denied before any network call is made.
        if (!TryCreateEndpoint(configurationService.GetConfiguration().ApiUrl, out Uri endpoint)) return Denied("reconciliation_cloud_snapshot_client_unavailable");
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(RequestTimeout);
        using HttpClient client = httpClientFactory.CreateClient("CloudAsync");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        // Prepare requests carry only the binding headers; the managed LAN session header is added
        // on the pinned-bundle path alone.
        HybridEdgeBranchReconciliationCloudSnapshotBindingV1.AddHeaders(request, acquisition);
        request.Content = HybridEdgeBranchReconciliationCloudSnapshotBindingV1.CreateJsonContent(localAuthority, bridgeDeviceId);
        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        // Both 201 and 200 count as success. Only these bodies are parsed as a snapshot, under the
        // larger response cap.
        if (response.StatusCode is HttpStatusCode.Created or HttpStatusCode.OK)
            return ParseResponse(await ReadBoundedExactAsync(response.Content, MaximumResponseBytes, timeout.Token).ConfigureAwait(false),
                localAuthority, acquisition, bridgeDeviceId);
        // For 401, 403 and 409 the cloud's own disposition is passed on when it passes the
        // allow-list. Any other body, including an empty one, collapses to a generic rejection.
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
        {
            string disposition = await ReadCloudSnapshotFailureDispositionAsync(response.Content, timeout.Token).ConfigureAwait(false);
            // The reader already returns an empty string for anything not allowed. The empty
            // string fails the length check here and falls through to the generic rejection.
            if (IsAllowedCloudSnapshotFailureDisposition(disposition))
                return Denied(disposition);
            return Denied("reconciliation_cloud_snapshot_rejected");
        }
        // 410 maps to expired. Every other status, such as a 5xx or a redirect, is reported as an
        // unsafe response.
        return Denied(response.StatusCode == HttpStatusCode.Gone
            ? "reconciliation_cloud_snapshot_expired"
            : "reconciliation_cloud_snapshot_response_unsafe");
    }

    /// <summary>
    /// Extracts a disposition from a failure body, returning an empty string for any body that does
    /// not meet the rules below.
    /// </summary>
    private static async Task<string> ReadCloudSnapshotFailureDispositionAsync(
        HttpContent content, CancellationToken cancellationToken)
    {
        byte[] bytes = await HybridEdgeBoundedHttpBodyReader.ReadAsync(
            content, MaximumFailureResponseBytes, cancellationToken).ConfigureAwait(false);
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { AllowTrailingCommas = false });
            // Arrays, strings and other non-object roots yield no disposition.
            if (parsed.RootElement.ValueKind != JsonValueKind.Object) return string.Empty;
            HashSet<string> seen = new(StringComparer.Ordinal);
            // JsonDocument itself accepts repeated property names, so duplicates are detected by
            // hand and the whole body is refused.
            foreach (JsonProperty property in parsed.RootElement.EnumerateObject())
                if (!seen.Add(property.Name)) return string.Empty;
            // The object must hold exactly one property, named disposition, with a string value.
            if (seen.Count != 1 || !seen.Contains("disposition") ||
                parsed.RootElement.GetProperty("disposition").GetString() is not { } disposition)
                return string.Empty;
            return IsAllowedCloudSnapshotFailureDisposition(disposition)
                ? disposition
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Checks the format first, then allow-list membership. Example: "reconciliation_Store_failed"
    /// fails the character check because of the uppercase S. A value without the "reconciliation_"
    /// prefix fails before the set is consulted.
    /// </summary>
    private static bool IsAllowedCloudSnapshotFailureDisposition(string disposition)
    {
        if (disposition is null || disposition.Length is < 1 or > MaximumFailureDispositionLength ||
            !disposition.StartsWith("reconciliation_", StringComparison.Ordinal) ||
            !disposition.All(static character =>
                character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_'))
            return false;
        return AllowedCloudSnapshotFailureDispositions.Contains(disposition);
    }

    /// <summary>
    /// Downloads one bundle for an already prepared snapshot. The descriptor supplies the snapshot
    /// id; the expected generation supplies the bundle type, generation id and module version that
    /// the request and response are held to.
    /// </summary>
    internal async Task<HybridEdgeBranchReconciliationPinnedBundleFetchResult> FetchPinnedBundleAsync(
        HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 descriptor,
        HybridEdgeBranchReconciliationBundleGenerationV1 expected,
        HybridEdgeBundleAcquisitionRequest acquisition,
        Guid bridgeDeviceId,
        CancellationToken cancellationToken)
    {
        // The stricter authorization shape is required only when the expected generation has a
        // positive bundle module version.
        if (expected.BundleModuleVersion > 0 && !HasExactAuthorizationShape(acquisition))
            return PinnedDenied("reconciliation_snapshot_principal_invalid");
        if (!TryCreatePinnedBundleEndpoint(configurationService.GetConfiguration().ApiUrl,
            descriptor.SnapshotId, expected.BundleType, out Uri endpoint))
            return PinnedDenied("reconciliation_pinned_bundle_client_unavailable");
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The pinned download uses the shorter 30-second budget instead of the five-minute prepare
        // budget.
        timeout.CancelAfter(PinnedBundleRequestTimeout);
        using HttpClient client = httpClientFactory.CreateClient("CloudAsync");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        HybridEdgeBranchReconciliationCloudSnapshotBindingV1.AddHeaders(request, acquisition);
        AddManagedLanSessionHeader(request, acquisition);
        request.Content = HybridEdgeBranchReconciliationCloudSnapshotBindingV1.CreateBundleRequestContent(expected, bridgeDeviceId);
        using HttpResponseMessage response = await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        // On this path 410 means the snapshot can no longer be resumed, not that it expired.
        if (response.StatusCode is HttpStatusCode.Gone)
            return PinnedDenied("reconciliation_snapshot_resume_unavailable");
        // An allowed cloud disposition is passed through. An empty result from the reader falls
        // back to resume-unavailable.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Conflict)
            return PinnedDenied(await ReadPinnedFailureDispositionAsync(response.Content, timeout.Token).ConfigureAwait(false)
                is { Length: > 0 } disposition ? disposition : "reconciliation_snapshot_resume_unavailable");
        // Only 200 is accepted here; 201 and all other statuses are treated as an invalid
        // response.
        if (response.StatusCode != HttpStatusCode.OK)
            return PinnedDenied("reconciliation_pinned_bundle_response_invalid");
        EntityTagHeaderValue? responseEntityTag = response.Headers.ETag;
        // The entity tag is checked before the body is read, so a mismatched generation is denied
        // without downloading the bundle.
        if (!HasAcceptablePinnedBundleEntityTag(responseEntityTag, expected.GenerationId))
            return PinnedDenied("reconciliation_pinned_bundle_response_invalid");
        // The bundle body is bounded by the largest bundle envelope ceiling rather than the
        // snapshot response cap; the per-kind ceiling is applied when it is verified.
        byte[] body = await ReadBoundedExactAsync(response.Content, HybridEdgeBundleSizeLimits.MaximumContractEnvelopeBytes, timeout.Token).ConfigureAwait(false);
        // The byte array is handed to the response body object without further copying here.
        return HybridEdgeBranchReconciliationPinnedBundleFetchResult.Ready(
            HybridEdgeBundleResponseBody.TakeOwnership(body, body.Length));
    }

    /// <summary>
    /// The expected generation id must be 64 lowercase hex characters. A response without an ETag
    /// is accepted. A present tag must equal the id wrapped in double quotes, compared ordinally.
    /// Example: for id "ab…" (64 chars), a tag of "\"ab…\"" passes, while an unquoted or uppercase
    /// form fails.
    /// </summary>
    internal static bool HasAcceptablePinnedBundleEntityTag(
        EntityTagHeaderValue? responseEntityTag,
        string expectedGenerationId) =>
        IsCanonicalSha(expectedGenerationId) &&
        (responseEntityTag is null || string.Equals(
            responseEntityTag.Tag, "\"" + expectedGenerationId + "\"", StringComparison.Ordinal));

    /// <summary>
    /// This is the shape of Convert.ToHexStringLower over a SHA-256 digest: 64 characters drawn
    /// only from 0-9 and a-f.
    /// </summary>
    private static bool IsCanonicalSha(string? value) =>
        value is not null && value.Length == 64 && value.All(
            static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Applies the same single-property, allow-listed rules as the prepare failure reader, so both
    /// paths surface the same set of dispositions.
    /// </summary>
    private static async Task<string> ReadPinnedFailureDispositionAsync(
        HttpContent content, CancellationToken cancellationToken)
    {
        byte[] bytes = await HybridEdgeBoundedHttpBodyReader.ReadAsync(
            content, MaximumFailureResponseBytes, cancellationToken).ConfigureAwait(false);
        try
        {
            using JsonDocument parsed = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { AllowTrailingCommas = false });
            if (parsed.RootElement.ValueKind != JsonValueKind.Object) return string.Empty;
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (JsonProperty property in parsed.RootElement.EnumerateObject())
                if (!seen.Add(property.Name)) return string.Empty;
            if (seen.Count != 1 || !seen.Contains("disposition") ||
                parsed.RootElement.GetProperty("disposition").GetString() is not { } disposition)
                return string.Empty;
            return IsAllowedCloudSnapshotFailureDisposition(disposition) ? disposition : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Validates in order: top-level shape, descriptor digest, then binding fields. Each group
    /// returns its own disposition, so callers can tell a malformed response from a digest or
    /// binding mismatch.
    /// </summary>
    private static HybridEdgeBranchReconciliationCloudSnapshotFetchResult ParseResponse(
        byte[] response,
        HybridEdgeBranchAuthorityStateV1 localAuthority,
        HybridEdgeBundleAcquisitionRequest acquisition,
        Guid bridgeDeviceId)
    {
        using JsonDocument document = JsonDocument.Parse(response);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return Denied("reconciliation_cloud_snapshot_response_invalid");
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (JsonProperty property in root.EnumerateObject())
            if (!names.Add(property.Name)) return Denied("reconciliation_cloud_snapshot_response_invalid");
        if (names.Count != ExpectedResponseProperties.Length ||
            !ExpectedResponseProperties.All(names.Contains))
            return Denied("reconciliation_cloud_snapshot_response_invalid");

        // Both the descriptor bytes and their digest must be JSON strings; null or any other kind
        // is denied.
        if (root.GetProperty("canonicalDescriptorBase64").GetString() is not { } base64 ||
            root.GetProperty("canonicalDescriptorSha256").GetString() is not { } expectedSha)
            return Denied("reconciliation_cloud_snapshot_response_invalid");
        byte[] canonical = Convert.FromBase64String(base64);
        try
        {
            // The decoded descriptor must be 1 to 131,072 bytes long. The digest is compared as
            // lowercase hex, so an uppercase digest from the cloud fails.
            if (canonical.Length is <= 0 or > 131_072 ||
                !FixedTimeEquals(expectedSha, Convert.ToHexStringLower(SHA256.HashData(canonical))))
                return Denied("reconciliation_cloud_snapshot_digest_invalid");
            HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 descriptor =
                HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1.Parse(canonical);
            // Every identity field in the descriptor must echo the acquisition request, the bridge
            // id or the local authority state. The descriptor must report zero pending cloud
            // dispatches. The top-level snapshotId, epochs, expiry and disposition must repeat the
            // descriptor's values exactly.
            if (descriptor.BusinessId != acquisition.BusinessId ||
                descriptor.BranchId != acquisition.BranchId ||
                descriptor.BridgeDeviceId != bridgeDeviceId ||
                descriptor.RoleVersion != acquisition.RoleVersion ||
                !string.Equals(descriptor.LocalDeviceId, acquisition.LocalDeviceId, StringComparison.Ordinal) ||
                !FixedTimeEquals(descriptor.UserScopeSha256, acquisition.UserScopeSha256) ||
                descriptor.SourceBridgeAuthorityEpoch != localAuthority.AuthorityEpoch ||
                !FixedTimeEquals(descriptor.SourceBridgeStateDigestSha256, localAuthority.StateDigestSha256) ||
                !string.Equals(descriptor.NodeId, acquisition.NodeId, StringComparison.Ordinal) ||
                descriptor.CloudPendingDispatchCount != 0 ||
                root.GetProperty("snapshotId").GetString() != descriptor.SnapshotId.ToString("D") ||
                root.GetProperty("cloudAuthorityEpoch").GetInt64() != descriptor.CloudAuthorityEpoch ||
                root.GetProperty("proposedBridgeAuthorityEpoch").GetInt64() != descriptor.ProposedBridgeAuthorityEpoch ||
                root.GetProperty("expiresAtUtc").ValueKind != JsonValueKind.String ||
                root.GetProperty("expiresAtUtc").GetDateTimeOffset() != descriptor.ExpiresAtUtc ||
                root.GetProperty("disposition").GetString() != "reconciliation_snapshot_prepared")
                return Denied("reconciliation_cloud_snapshot_binding_invalid");
            // CreateRange copies the bytes into the immutable array, so the result is unaffected
            // when the finally block clears the decoded buffer.
            return HybridEdgeBranchReconciliationCloudSnapshotFetchResult.Ready(
                ImmutableArray.CreateRange(canonical), descriptor);
        }
        finally
        {
            // Runs on every exit, including denials and exceptions from Parse, so the decoded
            // descriptor bytes do not linger in the array.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static bool TryCreateEndpoint(string apiUrl, out Uri endpoint)
    {
        endpoint = null!;
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri? parsed) ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            parsed.Scheme is not ("https" or "http") ||
            (parsed.Scheme == "http" && !parsed.IsLoopback)) return false;
        endpoint = new Uri(parsed, "/api/bridge/hybrid-edge/branch-authority/reconciliation-snapshots/prepare");
        return true;
    }

    /// <summary>
    /// Applies the same URL rules as the prepare endpoint. It also fails for an empty snapshot id
    /// or a bundle type that has no current route segment.
    /// </summary>
    private static bool TryCreatePinnedBundleEndpoint(string apiUrl, Guid snapshotId,
        string bundleType, out Uri endpoint)
    {
        endpoint = null!;
        if (snapshotId == Guid.Empty ||
            !EdgeBundleRouteSegments.TryGetCurrentRouteSegment(bundleType, out var segment) ||
            !Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri? parsed) ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            parsed.Scheme is not ("https" or "http") ||
            (parsed.Scheme == "http" && !parsed.IsLoopback)) return false;
        endpoint = new Uri(parsed,
            "/api/bridge/hybrid-edge/branch-authority/reconciliation-snapshots/" +
            snapshotId.ToString("D") + "/bundles/" + segment + "/acquire");
        return true;
    }

    private static Task<byte[]> ReadBoundedExactAsync(HttpContent content, int maximumBytes,
        CancellationToken cancellationToken) =>
        HybridEdgeBoundedHttpBodyReader.ReadAsync(content, maximumBytes, cancellationToken);

    /// <summary>
    /// Inputs that are not both 64 characters return false without comparing. Equal-length ASCII
    /// buffers are then compared in constant time and cleared afterwards.
    /// </summary>
    private static bool FixedTimeEquals(string? left, string? right)
    {
        if (left is not { Length: 64 } || right is not { Length: 64 }) return false;
        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Requires that the acquisition is valid for the pos-bootstrap-v1 type, that it has a
    /// non-blank node id and a non-empty user id, and that any managed LAN session id is not the
    /// empty Guid.
    /// </summary>
    private static bool HasExactAuthorizationShape(HybridEdgeBundleAcquisitionRequest acquisition) =>
        acquisition.IsValidForBundleType("pos-bootstrap-v1") &&
        !string.IsNullOrWhiteSpace(acquisition.NodeId) &&
        acquisition.UserId is { } userId && userId != Guid.Empty &&
        (acquisition.ManagedLanSessionId is null || acquisition.ManagedLanSessionId != Guid.Empty);

    /// <summary>
    /// The header is added only when a session id is present, formatted in the hyphenated "D" form.
    /// </summary>
    private static void AddManagedLanSessionHeader(
        HttpRequestMessage message, HybridEdgeBundleAcquisitionRequest acquisition)
    {
        if (acquisition.ManagedLanSessionId is { } sessionId)
            message.Headers.TryAddWithoutValidation(
                "X-RenbeVex-Managed-Lan-Session-Id",
                sessionId.ToString("D"));
    }

    /// <summary>
    /// These helpers let every denial path in the two fetch methods stay a single return
    /// expression.
    /// </summary>
    private static HybridEdgeBranchReconciliationCloudSnapshotFetchResult Denied(string disposition) =>
        HybridEdgeBranchReconciliationCloudSnapshotFetchResult.Denied(disposition);

    private static HybridEdgeBranchReconciliationPinnedBundleFetchResult PinnedDenied(string disposition) =>
        HybridEdgeBranchReconciliationPinnedBundleFetchResult.Denied(disposition);
}
