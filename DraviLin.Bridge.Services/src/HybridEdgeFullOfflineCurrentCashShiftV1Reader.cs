/*
 * Resolves the current cash shift for an authenticated device lease, as a shift sync id plus an
 * open flag. ReadAsync first checks the optional local cash ledger lane and, when that lane is
 * active, returns its answer alone. Otherwise it tries three sources in order until one yields an
 * id: a provisional shift from the register-open activation store, the active-shift response in
 * the cached "pos-cash-read-v1" bundle, and the payment cash context read without cloud fallback.
 * With an id in hand it replays that shift's overlay chain to decide whether the shift is open.
 * The listed exception types become null and cancellation always propagates; decoded payload
 * buffers are zeroed after use.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeFullOfflineCurrentCashShiftV1Reader : IHybridEdgeFullOfflineCurrentCashShiftV1
{
    /// <summary>
    /// Matched with ordinal comparison against each response's RequestKey; a bundle holding two
    /// entries with this key makes SingleOrDefault throw InvalidOperationException, which is caught
    /// and rejected under that exception name.
    /// </summary>
    private const string ActiveCashShiftRequestKey = "GET /api/v1/cashshifts/active";
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching for both the payload
    /// and the response index.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJson = new(JsonSerializerDefaults.Web);

    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    private readonly HybridEdgeFullOfflineRegisterOpenActivationStoreV1 _activationStore;
    private readonly HybridEdgePosPaymentCashContextServiceV2 _cashContext;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlays;
    private readonly ILocalNodeEdgeBundleAcquisition _bundleAcquisition;
    private readonly ILogger<HybridEdgeFullOfflineCurrentCashShiftV1Reader> _logger;

    // Optional: when the local cash lane is active, the open shift is read from the local
    // ledger and returned; otherwise the exact-v2 chain below is used.
    private readonly LocalCashStore? _localCash;

    /// <summary>
    /// False when no local store was injected, and also when reading configuration throws one of
    /// the listed types, so such a failure falls through to the exact-v2 chain rather than failing
    /// the read.
    /// </summary>
    private bool UsesLocalCashLane()
    {
        if (_localCash == null) { return false; }
        try { return HybridEdgeSimpleTrustPolicy.IsActiveFor(_configurationService.GetConfiguration()); }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException) { return false; }
    }

    /// <summary>
    /// Prefers CloudShiftSyncId and uses ShiftSyncId only when the cloud id is null; a non-null but
    /// malformed cloud id is not retried with the local one. The "D" format needs the hyphenated
    /// 36-character form, and an empty Guid is refused. A shift found here is always reported as
    /// open.
    /// </summary>
    private async Task<HybridEdgeFullOfflineCurrentCashShiftV1?> ReadLocalCashLaneShiftAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease, CancellationToken cancellationToken)
    {
        try
        {
            // The null-forgiving BusinessId access depends on ReadAsync having already rejected
            // leases whose BusinessId is null or not positive.
            var view = await _localCash!.ReadOpenShiftAsync(authenticatedLease.BusinessId!.Value, authenticatedLease.NodeId, cancellationToken).ConfigureAwait(false);
            string? text = view?.Shift.CloudShiftSyncId ?? view?.Shift.ShiftSyncId;
            return text != null && Guid.TryParseExact(text, "D", out var shift) && shift != Guid.Empty
                ? new HybridEdgeFullOfflineCurrentCashShiftV1(shift, true) : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is Microsoft.Data.Sqlite.SqliteException or InvalidDataException or InvalidOperationException or FormatException or OverflowException or IOException)
        {
            // Only the exception type name is logged, so no shift or ledger data reaches the log.
            _logger.LogInformation("Current cash shift could not be read from the local cash lane. FailureType={FailureType}", exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Passing no LocalCashStore leaves _localCash null, which disables the local cash lane
    /// permanently for this instance.
    /// </summary>
    public HybridEdgeFullOfflineCurrentCashShiftV1Reader(ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater trustedClock, HybridEdgeFullOfflineRegisterOpenActivationStoreV1 activationStore,
        HybridEdgePosPaymentCashContextServiceV2 cashContext, HybridEdgeAggregateOverlayStoreV2 overlays,
        ILocalNodeEdgeBundleAcquisition bundleAcquisition,
        ILogger<HybridEdgeFullOfflineCurrentCashShiftV1Reader> logger, LocalCashStore? localCash = null)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _trustedClock = trustedClock ?? throw new ArgumentNullException(nameof(trustedClock));
        _activationStore = activationStore ?? throw new ArgumentNullException(nameof(activationStore));
        _cashContext = cashContext ?? throw new ArgumentNullException(nameof(cashContext));
        _overlays = overlays ?? throw new ArgumentNullException(nameof(overlays));
        _bundleAcquisition = bundleAcquisition ?? throw new ArgumentNullException(nameof(bundleAcquisition));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _localCash = localCash;
    }

    public async Task<HybridEdgeFullOfflineCurrentCashShiftV1?> ReadAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authenticatedLease);

        // "is not > 0" also matches null, so a lease with BusinessId null, 0 or -5, or a blank
        // NodeId, yields null before any source is consulted.
        if (authenticatedLease.BusinessId is not > 0 || string.IsNullOrWhiteSpace(authenticatedLease.NodeId))
        {
            return null;
        }

        // Local cash lane: the open shift lives in the local ledger. Read it first and return
        // only that — no active-shift bundle, no exact-v2 overlay.
        if (UsesLocalCashLane())
        {
            return await ReadLocalCashLaneShiftAsync(authenticatedLease, cancellationToken).ConfigureAwait(false);
        }

        // The provisional activation is consulted first, so when it yields an id the bundle and
        // cash-context sources are never read.
        var shiftSyncId = await ReadProvisionalShiftAsync(
            authenticatedLease,
            cancellationToken).ConfigureAwait(false);

        // The fallbacks run only when no provisional shift was resolved.
        shiftSyncId ??= await ReadOperationalCashShiftAsync(
            authenticatedLease,
            cancellationToken).ConfigureAwait(false);

        // Reached only when both earlier sources returned null.
        if (!shiftSyncId.HasValue)
        {
            // The context read is made without a cloud fallback and without a sanitized managed-LAN
            // dispatch.
            var cashContext = await _cashContext.ReadAsync(
                authenticatedLease,
                cancellationToken,
                allowCloudFallback: false,
                allowSanitizedManagedLanLocalCurrentDispatch: false).ConfigureAwait(false);

            // Accepted only when the read reports Available, a context is present, and its id
            // parses in "D" form to a non-empty Guid; any other outcome leaves shiftSyncId null.
            if (cashContext is { Kind: HybridEdgePosPaymentCashContextReadKindV2.Available, Context: { } available }
                && Guid.TryParseExact(available.CashShiftSyncId, "D", out var contextCashShiftSyncId)
                && contextCashShiftSyncId != Guid.Empty)
            {
                shiftSyncId = contextCashShiftSyncId;
            }
        }

        if (!shiftSyncId.HasValue)
        {
            return null;
        }

        // From here the id is fixed; every chain entry is checked against this exact value
        // rendered in "D" form.
        var exactShiftSyncId = shiftSyncId.Value;
        try
        {
            // Chain entries are read under the aggregate type "cash-shift" and the id string, so
            // the BusinessId and NodeId null-forgiving uses rely on the earlier guard.
            var chain = await _overlays.ReadActiveChainAsync(
                authenticatedLease.BusinessId!.Value,
                authenticatedLease.NodeId!,
                "cash-shift",
                exactShiftSyncId.ToString("D"),
                cancellationToken).ConfigureAwait(false);

            // An empty chain leaves this true, so a shift with no lifecycle entries is reported as
            // open.
            var open = true;
            long? expectedVersion = null;
            // Entries must link: from the second entry on, PreviousAggregateVersion must equal the
            // ResultingVersion of the one before. For example 1→2 then 2→3 is accepted, but 1→2
            // then 3→4 returns null.
            foreach (var entry in chain)
            {
                if (!string.Equals(entry.PayloadKind, "pos-cash-shift-lifecycle-v1", StringComparison.Ordinal)
                    || !string.Equals(entry.AggregateId, exactShiftSyncId.ToString("D"), StringComparison.Ordinal)
                    || expectedVersion.HasValue && entry.PreviousAggregateVersion != expectedVersion.Value)
                {
                    return null;
                }

                // The canonical payload bytes are cleared in the finally below even when Parse
                // throws.
                var json = entry.GetCanonicalPayloadJsonUtf8();
                try
                {
                    var lifecycle = HybridEdgePosCashShiftLifecycleOverlayV2.Parse(json);
                    // The parsed lifecycle must repeat the entry's own versions and aggregate id;
                    // any mismatch rejects the whole read instead of skipping the entry.
                    if (lifecycle.PreviousVersion != entry.PreviousAggregateVersion
                        || lifecycle.ResultingVersion != entry.ResultingAggregateVersion
                        || !string.Equals(lifecycle.Intent.CashShiftStableSyncId, entry.AggregateId, StringComparison.Ordinal))
                    {
                        return null;
                    }

                    // Each accepted entry overwrites the state, so the last entry in the chain
                    // decides the open flag.
                    open = lifecycle.Intent.IsOpen;
                    expectedVersion = lifecycle.ResultingVersion;
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(json);
                }
            }

            return new HybridEdgeFullOfflineCurrentCashShiftV1(exactShiftSyncId, open);
        }
        catch (OperationCanceledException)
        {
            // Shutdown or caller cancellation is not lifecycle evidence.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or System.Security.Cryptography.CryptographicException
            or IOException)
        {
            // Listed failure types mean no trustworthy answer and yield null; other exception
            // types are not caught here.
            return null;
        }
    }

    /// <summary>
    /// Yields the shift from the current register-open activation for the lease's principal, or
    /// null when time, configuration, binding, locator or activation cannot be established.
    /// </summary>
    private async Task<Guid?> ReadProvisionalShiftAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        try
        {
            var trustedUtcNow = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            var configuration = _configurationService.GetConfiguration();
            // A default clock value or any non-zero offset means trusted UTC time is unavailable,
            // so no authority lookup is attempted.
            if (trustedUtcNow == default
                || trustedUtcNow.Offset != TimeSpan.Zero
                || !HybridEdgeFullOfflineShiftAuthorityAdmissionV1.RequiresAuthority(configuration))
            {
                return null;
            }

            // The binding must be business-wide (BranchId null) and agree with the configuration
            // on business and node, with a non-empty device id, a non-negative session revision, a
            // positive policy revision and a user id that parses to a non-empty Guid.
            var requestFactory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
            var authority = requestFactory.Create(authenticatedLease, null, trustedUtcNow);
            if (!authority.IsCreated
                || authority.Binding is not { BranchId: null } binding
                || binding.BusinessId != configuration.BusinessId
                || configuration.DeviceId is not { } deviceId
                || deviceId == Guid.Empty
                || configuration.DeviceSessionRevision < 0
                || configuration.HybridEdge.RuntimePolicyRevision is not > 0
                || !Guid.TryParseExact(binding.UserId, "D", out var userId)
                || userId == Guid.Empty
                || !string.Equals(configuration.LocalNode.NodeId, binding.NodeId, StringComparison.Ordinal))
            {
                return null;
            }

            // The principal lease locator must match every expected field, including role version
            // and lease expiry; only then are its bridge device, token and parent lease ids
            // available for the scope.
            var locator = HybridEdgePrincipalLeaseLocatorParser.TryLocate(
                binding.AcquisitionRequest.PrincipalLease,
                new HybridEdgePrincipalLeaseLocatorExpectation(
                    deviceId,
                    binding.BusinessId,
                    binding.NodeId,
                    binding.DeviceId,
                    userId,
                    binding.RoleVersion,
                    binding.PrincipalLeaseExpiresAtUtc));
            if (!locator.IsLocated || locator.Locator is null)
            {
                return null;
            }

            // The scope combines binding, locator and configuration revisions with a fixed
            // operations name and command tuple hash; the store returns null when no current
            // activation matches at the trusted time.
            var activation = await _activationStore.LoadCurrentForPrincipalAsync(
                new HybridEdgeFullOfflineProvisionalShiftPrincipalScopeV1(
                    binding.BusinessId,
                    userId,
                    binding.NodeId,
                    binding.DeviceId,
                    locator.Locator.CloudBridgeDeviceId,
                    locator.Locator.BridgeTokenId,
                    locator.Locator.ParentPrincipalLeaseId,
                    binding.RoleVersion,
                    configuration.DeviceSessionRevision,
                    configuration.HybridEdge.RuntimePolicyRevision!.Value,
                    "HybridEdgePosBranchOperationsCurrent",
                    DraviLin.Edge.Contracts.Transport.FullOfflineShiftAuthorityProfileV1.CommandTupleSha256),
                trustedUtcNow,
                cancellationToken).ConfigureAwait(false);

            return activation?.CashShiftStableSyncId;
        }
        catch (OperationCanceledException)
        {
            // Shutdown/cancel is not authority absence.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or System.Security.Cryptography.CryptographicException
            or IOException
            or FormatException
            or OverflowException
            or NotSupportedException)
        {
            // Fail closed for authority.
            return null;
        }
    }

    /// <summary>
    /// Reads the active shift from the verified cached cash-read bundle; each rejection logs a
    /// short reason code and returns null.
    /// </summary>
    private async Task<Guid?> ReadOperationalCashShiftAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        // Starts as an empty array so the finally block can zero it whether or not decoding was
        // reached.
        byte[] payloadBytes = Array.Empty<byte>();
        try
        {
            var trustedUtcNow = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            var configuration = _configurationService.GetConfiguration();
            if (trustedUtcNow == default
                || trustedUtcNow.Offset != TimeSpan.Zero
                || !HybridEdgeFullOfflineShiftAuthorityAdmissionV1.RequiresAuthority(configuration))
            {
                return RejectOperationalRead("precondition_unavailable");
            }

            var binding = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService)
                .Create(authenticatedLease, null, trustedUtcNow);
            if (!binding.IsCreated
                || binding.Binding is not { BranchId: null } exactBinding
                || exactBinding.BusinessId != configuration.BusinessId)
            {
                return RejectOperationalRead("binding_invalid");
            }

            var acquisition = await _bundleAcquisition
                .AcquireCachedAsync("pos-cash-read-v1", exactBinding.AcquisitionRequest, cancellationToken)
                .ConfigureAwait(false);
            var envelope = acquisition.VerifiedEnvelope;
            if (!acquisition.IsAvailable
                || envelope is null
                || !string.Equals(envelope.Manifest.BundleType, "pos-cash-read-v1", StringComparison.Ordinal))
            {
                // An unavailable acquisition logs its own reason; an available one with a missing
                // or wrong-typed envelope logs a fixed code.
                return RejectOperationalRead(acquisition.IsAvailable ? "verified_envelope_invalid" : acquisition.Reason);
            }

            payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
            var payload = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(payloadBytes, EnvelopeJson);
            var resource = payload is null ? null : TrySelectResponsesResource(payload);
            // The payload must be business-wide and match the binding's business, role version and
            // user scope hash, and must carry exactly one usable "responses" resource.
            if (payload is null
                || !string.Equals(payload.BundleType, "pos-cash-read-v1", StringComparison.Ordinal)
                || payload.Scope.BusinessId != exactBinding.BusinessId
                || payload.Scope.BranchId is not null
                || payload.Scope.RoleVersion != exactBinding.RoleVersion
                || !string.Equals(payload.Scope.UserScopeSha256, exactBinding.UserScopeSha256, StringComparison.Ordinal)
                || resource is null)
            {
                return RejectOperationalRead("payload_scope_invalid");
            }

            var responses = JsonSerializer.Deserialize<PosScreenReadResponseIndexV1>(resource.Data, EnvelopeJson);
            // Only an entry for the active-shift request key is considered; other cached responses
            // in the index are ignored.
            var response = responses?.Responses.SingleOrDefault(response =>
                string.Equals(response.RequestKey, ActiveCashShiftRequestKey, StringComparison.Ordinal));
            if (response is null)
            {
                return RejectOperationalRead("active_response_missing");
            }

            if (response.Status != 200)
            {
                return RejectOperationalRead("active_response_status_invalid");
            }

            // Headers must be a JSON object with no properties; an object with even one header is
            // rejected.
            if (response.Headers.ValueKind != JsonValueKind.Object
                || response.Headers.EnumerateObject().Any())
            {
                return RejectOperationalRead("active_response_headers_invalid");
            }

            // A null body means the cloud reported no active shift, logged separately from a
            // malformed body.
            if (response.Body.ValueKind == JsonValueKind.Null)
            {
                return RejectOperationalRead("active_shift_unavailable");
            }

            if (response.Body.ValueKind != JsonValueKind.Object)
            {
                return RejectOperationalRead("active_response_body_invalid");
            }

            if (!response.Body.TryGetProperty("syncId", out var syncId)
                || syncId.ValueKind != JsonValueKind.String
                || !Guid.TryParseExact(syncId.GetString(), "D", out var parsed)
                || parsed == Guid.Empty)
            {
                return RejectOperationalRead("active_sync_id_invalid");
            }

            // A missing closedAt or an explicit null both count as open; any other value,
            // including a string timestamp, rejects the shift.
            if (response.Body.TryGetProperty("closedAt", out var closedAt) && closedAt.ValueKind != JsonValueKind.Null)
            {
                return RejectOperationalRead("active_shift_closed");
            }

            return parsed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation/shutdown is not shift absence.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or System.Security.Cryptography.CryptographicException
            or IOException
            or JsonException
            or FormatException
            or OverflowException
            or NotSupportedException)
        {
            return RejectOperationalRead(exception.GetType().Name);
        }
        finally
        {
            // Clears the decoded payload on every exit path, including the early rejections and
            // caught exceptions.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Returns the single "responses" resource. A second "responses" resource or any name other
    /// than "cashShiftDetailCoverage" returns null, and so does a bundle with no "responses"
    /// resource at all.
    /// </summary>
    private static PosOperationalReadModelResourceV1? TrySelectResponsesResource(PosOperationalReadModelPayloadV1 payload)
    {
        PosOperationalReadModelResourceV1? match = null;
        foreach (var resource in payload.Resources)
        {
            // The only additional resource a POS read bundle may carry is the
            // cashShiftDetailCoverage resource.
            if (string.Equals(resource.Name, "responses", StringComparison.Ordinal))
            {
                // Two "responses" resources is ambiguous and never legitimate.
                if (match is not null) { return null; }
                match = resource;
            }
            else if (!string.Equals(resource.Name, "cashShiftDetailCoverage", StringComparison.Ordinal))
            {
                return null;
            }
        }
        return match;
    }

    /// <summary>
    /// Returns null so each rejection site can log and exit in one statement.
    /// </summary>
    private Guid? RejectOperationalRead(string reason)
    {
        _logger.LogInformation(
            "Current cash-shift operational read was rejected. Reason={Reason}",
            reason);
        return null;
    }

}
