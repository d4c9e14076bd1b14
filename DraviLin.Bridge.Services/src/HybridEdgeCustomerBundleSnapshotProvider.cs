/*
 * Builds customer-contact snapshots for the edge POS from a "pos-customer-read-v1" bundle and
 * merges locally created contacts into them. The three Acquire entry points differ only in how the
 * bundle is fetched: fresh, from cache, or pinned to a generation. All three funnel into
 * AcquireCoreAsync, which checks the acquisition result and manifest against the request scope,
 * decodes the payload, and merges in contacts from the local store. It then prunes local contacts
 * that the canonical bundle now contains and keeps create dependencies only for merged ids.
 * Validation and parse failures come back as Unavailable results carrying a reason code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Customers;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Pairs a contact with the dependency recorded for its local creation; Deconstruct allows
/// positional unpacking in the order Contact, CreateDependency.
/// </summary>
internal sealed record HybridEdgeLocalCustomerContactV1
{
    public HybridEdgeLocalCustomerContactV1(PosCustomerContactV1 Contact, HybridEdgeLocalCustomerCreateDependencyV1 CreateDependency)
    {
        this.Contact = Contact;
        this.CreateDependency = CreateDependency;
    }

    public PosCustomerContactV1 Contact { get; init; }
    public HybridEdgeLocalCustomerCreateDependencyV1 CreateDependency { get; init; }

    public void Deconstruct(out PosCustomerContactV1 Contact, out HybridEdgeLocalCustomerCreateDependencyV1 CreateDependency)
    {
        Contact = this.Contact; CreateDependency = this.CreateDependency;
    }
}

/// <summary>
/// Holds the operation id, receipt id and result hash tied to a locally created contact; the
/// provider only filters these by id and passes them through.
/// </summary>
internal sealed record HybridEdgeLocalCustomerCreateDependencyV1
{
    public HybridEdgeLocalCustomerCreateDependencyV1(string OperationId, string ReceiptId, string ResultSha256)
    {
        this.OperationId = OperationId; this.ReceiptId = ReceiptId; this.ResultSha256 = ResultSha256;
    }

    public string OperationId { get; init; }
    public string ReceiptId { get; init; }
    public string ResultSha256 { get; init; }

    public void Deconstruct(out string OperationId, out string ReceiptId, out string ResultSha256)
    { OperationId = this.OperationId; ReceiptId = this.ReceiptId; ResultSha256 = this.ResultSha256; }
}

internal sealed class HybridEdgeCustomerBundleSnapshotProvider
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching, and this instance
    /// is shared by both payload deserializations below.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition; private readonly HybridEdgeCustomerContactStore _localContacts;
    public HybridEdgeCustomerBundleSnapshotProvider(ILocalNodeEdgeBundleAcquisition acquisition, HybridEdgeCustomerContactStore localContacts)
    { _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition)); _localContacts = localContacts ?? throw new ArgumentNullException(nameof(localContacts)); }

    internal async Task<HybridEdgeCustomerBundleSnapshotResult> AcquireAsync(HybridEdgeBundleAcquisitionRequest request, CancellationToken cancellationToken)
        => await AcquireCoreAsync(request, pin: null, cacheOnly: false, cancellationToken).ConfigureAwait(false);

    internal async Task<HybridEdgeCustomerBundleSnapshotResult> AcquireCachedAsync(HybridEdgeBundleAcquisitionRequest request, CancellationToken cancellationToken)
        => await AcquireCoreAsync(request, pin: null, cacheOnly: true, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// cacheOnly is true here, but a non-null pin sends AcquireCoreAsync down the pinned branch, so
    /// that flag has no effect on this path.
    /// </summary>
    internal async Task<HybridEdgeCustomerBundleSnapshotResult> AcquirePinnedAsync(HybridEdgeBundleAcquisitionRequest request, HybridEdgeCommandDispatchBundlePinV2 pin, CancellationToken cancellationToken)
        => await AcquireCoreAsync(request, pin, cacheOnly: true, cancellationToken).ConfigureAwait(false);

    private async Task<HybridEdgeCustomerBundleSnapshotResult> AcquireCoreAsync(HybridEdgeBundleAcquisitionRequest request, HybridEdgeCommandDispatchBundlePinV2? pin, bool cacheOnly, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request); cancellationToken.ThrowIfCancellationRequested();
        // A pin for any other bundle type is rejected before the acquisition service is called at
        // all.
        if (pin is not null && !string.Equals(pin.BundleType, "pos-customer-read-v1", StringComparison.Ordinal))
            return HybridEdgeCustomerBundleSnapshotResult.Unavailable("edge_customer_contacts_acquisition_unavailable");
        // A pin takes precedence and passes its generation id and payload hash. Without a pin,
        // cacheOnly chooses between the cached call and the normal fetch.
        var acquired = await (pin is null ? (cacheOnly ? _acquisition.AcquireCachedAsync("pos-customer-read-v1", request, cancellationToken) : _acquisition.AcquireAsync("pos-customer-read-v1", request, cancellationToken)) : _acquisition.AcquirePinnedAsync("pos-customer-read-v1", pin.GenerationId, pin.PayloadSha256, request, cancellationToken)).ConfigureAwait(false);
        if (!acquired.IsAvailable) return HybridEdgeCustomerBundleSnapshotResult.Unavailable("edge_customer_contacts_acquisition_unavailable");
        // Envelope, source and freshness must all be present, the ETag must be non-empty, and the
        // generation id must be exactly 64 characters. The raw response must also equal the
        // envelope's canonical bytes, and the manifest must match the request scope.
        if (acquired.VerifiedEnvelope is not { } envelope || acquired.Source is not { } source || acquired.Freshness is not { } freshness ||
            acquired.ETag is not { Length: > 0 } || acquired.GenerationId is not { Length: 64 } || !ResponseMatchesEnvelope(acquired, envelope) ||
            !MatchesScope(envelope.Manifest, request))
            return HybridEdgeCustomerBundleSnapshotResult.Unavailable("edge_customer_contacts_integrity_invalid");
        // Declared outside the try so the finally block can zero the decoded bytes on success, on
        // early return and on a caught exception.
        byte[]? payloadBytes = null;
        // Only the exception types listed in the catch become payload_invalid, which still
        // forwards the lease rotation. Any other exception, including cancellation, propagates to
        // the caller.
        try
        {
            payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
            var payload = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(payloadBytes, WebJson);
            // The payload scope is checked again independently of the manifest. It must have no
            // branch and exactly one resource, and that resource must be named customerContacts.
            if (payload is null || payload.BundleType != "pos-customer-read-v1" || payload.Scope.BusinessId != request.BusinessId || payload.Scope.BranchId is not null || payload.Scope.RoleVersion != request.RoleVersion || payload.Scope.UserScopeSha256 != request.UserScopeSha256 || payload.Resources.Count != 1 || payload.Resources[0].Name != "customerContacts")
                return HybridEdgeCustomerBundleSnapshotResult.Unavailable("edge_customer_contacts_payload_invalid");
            PosCustomerContactPayloadV1? basePayload = JsonSerializer.Deserialize<PosCustomerContactPayloadV1>(payload.Resources[0].Data, WebJson);
            if (basePayload is null || basePayload.BusinessId != request.BusinessId)
                return HybridEdgeCustomerBundleSnapshotResult.Unavailable("edge_customer_contacts_payload_invalid");
            // MatchesScope already limits BusinessId to 1 through int.MaxValue, so these checked
            // casts succeed. A failing cast would be caught as payload_invalid.
            IReadOnlyList<PosCustomerContactV1> local = (await _localContacts.ReadAsync(checked((int)request.BusinessId), cancellationToken).ConfigureAwait(false))
                .Select(static item => item.Contact)
                .ToArray();
            IReadOnlyList<PosCustomerContactV1> merged = Merge(basePayload.Contacts, local, checked((int)request.BusinessId));
            var localIds = local.Select(contact => contact.CustomerStableSyncId).ToHashSet(StringComparer.Ordinal);
            // Collects local ids that the canonical list now also holds, because Merge lets the
            // canonical copy win. For local {A,B} and canonical {A,C}, A is removed locally and
            // the merged result is A (canonical), B, C.
            string[] canonicalizedLocalIds = basePayload.Contacts
                .Where(contact => localIds.Contains(contact.CustomerStableSyncId))
                .Select(static contact => contact.CustomerStableSyncId)
                .ToArray();
            // Runs after the local contacts were read, so this call's merge still saw them. Later
            // reads will get those contacts from the bundle instead.
            await _localContacts.RemoveCanonicalizedAsync(checked((int)request.BusinessId), canonicalizedLocalIds, cancellationToken).ConfigureAwait(false);
            var mergedIdSet = merged.Select(static contact => contact.CustomerStableSyncId).ToHashSet(StringComparer.Ordinal);
            // Dependencies are kept only for ids in the merged list. That includes canonicalized
            // ids, because they remain present through the canonical copy.
            IReadOnlyDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1> createDependencies = (await _localContacts
                .ReadCreateDependenciesAsync(checked((int)request.BusinessId), cancellationToken)
                .ConfigureAwait(false))
                .Where(item => mergedIdSet.Contains(item.Key))
                .ToDictionary(static item => item.Key, static item => item.Value, StringComparer.Ordinal);
            // The fallback uses only the bundle contacts and the same payload hash, so it differs
            // from the primary snapshot exactly when local contacts were added.
            PosCustomerCreateSnapshot fallbackSnapshot = CreateKernelSnapshot(envelope.PayloadSha256, basePayload.Contacts);
            return HybridEdgeCustomerBundleSnapshotResult.Available(CreateKernelSnapshot(envelope.PayloadSha256, merged), fallbackSnapshot, merged, createDependencies, new HybridEdgeCustomerBundleEvidence(source, freshness,
                acquired.ETag, acquired.GenerationId, envelope.Manifest.SnapshotVersion, envelope.PayloadSha256), acquired.PrincipalLeaseRotation);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or JsonException or NotSupportedException or OverflowException)
        { return HybridEdgeCustomerBundleSnapshotResult.Unavailable("edge_customer_contacts_payload_invalid", acquired.PrincipalLeaseRotation); }
        finally { if (payloadBytes is not null) CryptographicOperations.ZeroMemory(payloadBytes); }
    }

    /// <summary>
    /// Requires a 64-character payload hash and at most 5000 contacts. The snapshot hash covers the
    /// payload hash plus each contact's id, normalized phone and email keys, and active flag, so
    /// contact order changes the result. Merge sorts its output, so that order is stable.
    /// </summary>
    internal static PosCustomerCreateSnapshot CreateKernelSnapshot(string payloadSha256, IReadOnlyList<PosCustomerContactV1> contacts)
    {
        if (payloadSha256 is not { Length: 64 } || contacts is null || contacts.Count > 5000)
            throw new InvalidDataException("The customer kernel snapshot input is invalid.");

        var sourceContacts = System.Collections.Immutable.ImmutableArray.ToImmutableArray(contacts.Select(static contact =>
            new PosCustomerContactSnapshot(contact.CustomerStableSyncId,
                PosCustomerCreateKernel.NormalizePhoneSearchKey(contact.Phone),
                PosCustomerCreateKernel.NormalizeEmailSearchKey(contact.Email),
                contact.IsActive)));
        string snapshotSha256 = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            PayloadSha256 = payloadSha256,
            Contacts = sourceContacts
        })).Sha256Hex;
        return new PosCustomerCreateSnapshot(snapshotSha256, true, sourceContacts,
            new PosCustomerCreateAuthoritySnapshot(false));
    }

    /// <summary>
    /// A canonical contact from another business, or a repeated canonical id, throws an exception.
    /// For a local contact, only a business mismatch throws; a local id already present is ignored,
    /// so canonical entries and the first local copy win. The 5000 cap applies after merging, and
    /// the output is sorted by ordinal id.
    /// </summary>
    internal static IReadOnlyList<PosCustomerContactV1> Merge(IReadOnlyList<PosCustomerContactV1> canonical, IReadOnlyList<PosCustomerContactV1> local, int businessId)
    {
        var byId = new Dictionary<string, PosCustomerContactV1>(StringComparer.Ordinal);
        foreach (PosCustomerContactV1 contact in canonical) { if (contact.BusinessId != businessId || !byId.TryAdd(contact.CustomerStableSyncId, contact)) throw new InvalidDataException("The canonical customer contact scope is invalid."); }
        foreach (PosCustomerContactV1 contact in local) { if (contact.BusinessId != businessId) throw new InvalidDataException("The local customer contact scope is invalid."); byId.TryAdd(contact.CustomerStableSyncId, contact); }
        if (byId.Count > 5000) throw new InvalidDataException("The merged customer contact projection is oversized.");
        return byId.Values.OrderBy(static contact => contact.CustomerStableSyncId, StringComparer.Ordinal).ToArray();
    }

    private static bool ResponseMatchesEnvelope(HybridEdgeBundleAcquisitionResult acquired, EdgeBundleEnvelopeV1 envelope)
    {
        // FixedTimeEquals returns false for inputs of different lengths. If building the
        // envelope's canonical JSON fails with one of the listed exceptions, that is also treated
        // as a mismatch.
        try { return CryptographicOperations.FixedTimeEquals(acquired.CanonicalResponseBodyUtf8.Span, envelope.GetCanonicalResponseJsonUtf8()); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or NotSupportedException) { return false; }
    }

    /// <summary>
    /// Both the manifest and the request must have no branch, and the request's BusinessId must fit
    /// in an int, which makes the int casts in AcquireCoreAsync safe.
    /// </summary>
    private static bool MatchesScope(EdgeBundleManifestV1 manifest, HybridEdgeBundleAcquisitionRequest request)
        => manifest.BundleType == "pos-customer-read-v1" && request.BusinessId is > 0 and <= int.MaxValue && manifest.BusinessId == request.BusinessId &&
           manifest.BranchId is null && request.BranchId is null && manifest.RoleVersion == request.RoleVersion && manifest.UserScopeSha256 == request.UserScopeSha256;
}
