/*
 * Produces a verified print authority for a typed POS command, or null when one cannot be
 * established. The command, the authenticated lease and the offline lease binding must first agree
 * exactly with the runtime configuration. Then the current cash shift is read. If a shift is
 * present, the stored shift authority is loaded by its sync id; if not, it is loaded by the
 * principal's scope. The loaded authority must be for an open, non-placeholder shift that matches
 * any shift read. Its canonical envelope is then verified against an expectation rebuilt from the
 * authority's own shift fields.
 */
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Resolves the runtime-pinned current shift before binding an authority proof.
/// </summary>
internal sealed class HybridEdgeLocalOperationBoundPrintAuthorityResolverV1 :
    IHybridEdgeLocalOperationBoundPrintAuthorityResolverV1
{
    /// <summary>
    /// Supplies the current cash shift for a lease. It may return null, and then the lookup falls
    /// back to the principal scope.
    /// </summary>
    private readonly IHybridEdgeFullOfflineCurrentCashShiftV1 _currentCashShift;
    private readonly HybridEdgeFullOfflineShiftAuthorityStoreV1 _authorityStore;
    private readonly HybridEdgeFullOfflineShiftPrintAuthorityAdapterV1 _authorityAdapter;

    public HybridEdgeLocalOperationBoundPrintAuthorityResolverV1(
        IHybridEdgeFullOfflineCurrentCashShiftV1 currentCashShift,
        HybridEdgeFullOfflineShiftAuthorityStoreV1 authorityStore,
        HybridEdgeFullOfflineShiftPrintAuthorityAdapterV1 authorityAdapter)
    {
        _currentCashShift = currentCashShift
            ?? throw new ArgumentNullException(nameof(currentCashShift));
        _authorityStore = authorityStore
            ?? throw new ArgumentNullException(nameof(authorityStore));
        _authorityAdapter = authorityAdapter
            ?? throw new ArgumentNullException(nameof(authorityAdapter));
    }

    /// <summary>
    /// Returns null both for scope mismatches and for the expected failure exceptions listed below.
    /// Only cancellation and other exception types reach the caller.
    /// </summary>
    public async ValueTask<HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1?>
        ResolveAsync(
            Configuration configuration,
            LocalNodeDeviceLeaseValidationResult authenticatedLease,
            DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            DateTimeOffset trustedNowUtc,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();

        // A failed scope check returns before any shift or authority store is read.
        if (!HasExactRuntimeScope(
                configuration,
                authenticatedLease,
                command,
                offlineLeaseBinding,
                trustedNowUtc))
        {
            return null;
        }

        try
        {
            var shift = await _currentCashShift.ReadAsync(authenticatedLease, cancellationToken)
                .ConfigureAwait(false);
            // A shift that was read but is closed, or that has an empty sync id, rejects the
            // request. It never falls through to the principal lookup.
            if (shift is not null
                && (!shift.IsOpen
                    || shift.CashShiftSyncId == Guid.Empty))
            {
                return null;
            }

            // The "D" format accepts only the hyphenated 36-character form. Any other form throws
            // FormatException, which is caught below and becomes null.
            var userId = Guid.ParseExact(command.UserId, "D");
            HybridEdgeVerifiedFullOfflineShiftAuthorityV1? verifiedAuthority;
            // Because of the check above, a non-null shift here is always open.
            if (shift is not null && shift.IsOpen)
            {
                // Zero is passed for the shift id and the version because only the sync id is
                // known from the shift read. The real id and version come from the loaded
                // authority and go into the second expectation.
                var expectation = CreateExpectation(
                    configuration,
                    command,
                    offlineLeaseBinding,
                    userId,
                    shift.CashShiftSyncId,
                    cashShiftId: 0,
                    cashShiftVersion: 0);
                verifiedAuthority = await _authorityStore.LoadAsync(
                        expectation,
                        trustedNowUtc,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                var principalScope = CreatePrincipalScope(
                    configuration,
                    command,
                    offlineLeaseBinding,
                    userId);
                // With no current shift, the principal's current stored authority is loaded
                // instead, and any shift it names is accepted if it passes the checks below.
                verifiedAuthority = await _authorityStore
                    .LoadCurrentForPrincipalAsync(
                        principalScope,
                        trustedNowUtc,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // The authority is rejected if it is missing, names a placeholder shift, is for a
            // closed shift, has an empty sync id, or names a different sync id from the shift that
            // was read.
            if (verifiedAuthority is null
                || HybridEdgeNoShiftYetPlaceholderV1.IsPlaceholder(
                    verifiedAuthority.Scope.CashShiftId)
                || !verifiedAuthority.Scope.CashShiftIsOpen
                || verifiedAuthority.Scope.CashShiftSyncId == Guid.Empty
                || (shift is not null
                    && verifiedAuthority.Scope.CashShiftSyncId != shift.CashShiftSyncId))
            {
                return null;
            }

            // The second expectation uses the loaded authority's own id, sync id and version, so
            // the adapter checks the envelope against exactly the shift that was stored.
            var authorityExpectation = CreateExpectation(
                configuration,
                command,
                offlineLeaseBinding,
                userId,
                verifiedAuthority.Scope.CashShiftSyncId,
                verifiedAuthority.Scope.CashShiftId,
                verifiedAuthority.Scope.CashShiftVersion);
            // Initialised to an empty array so that the finally block can zero whatever was
            // assigned, even if the envelope call throws.
            var envelope = Array.Empty<byte>();
            try
            {
                envelope = verifiedAuthority.GetCanonicalEnvelopeUtf8();
                var verification = _authorityAdapter.Verify(
                    envelope,
                    authorityExpectation,
                    command.CommandType,
                    command.CommandContractVersion,
                    command.EngineVersion,
                    trustedNowUtc);
                // A failed verification gives null, not an exception.
                return verification.IsValid ? verification.Authority : null;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(envelope);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or CryptographicException
            or IOException
            or FormatException
            or OverflowException
            or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every condition must hold. Authority must be required by configuration. The trusted time
    /// must be set and carry a zero UTC offset. The lease must be valid, with a positive business
    /// and role version, and match the command on business, node, device, user and role. The
    /// command must carry no branch. The configuration must match on business, node and cloud
    /// bridge device, and have positive revisions. The binding ids must be non-empty, and the
    /// command type must be allowed for offline writes.
    /// </summary>
    private static bool HasExactRuntimeScope(
        Configuration configuration,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        DateTimeOffset trustedNowUtc)
    {
        if (!HybridEdgeFullOfflineShiftAuthorityAdmissionV1.RequiresAuthority(configuration))
        {
            return false;
        }

        if (trustedNowUtc == default
            || trustedNowUtc.Offset != TimeSpan.Zero
            || authenticatedLease is null
            || !authenticatedLease.IsValid
            || authenticatedLease.BusinessId is not > 0
            || authenticatedLease.RoleVersion is not > 0
            || authenticatedLease.BusinessId != command.BusinessId
            || !string.Equals(authenticatedLease.NodeId, command.NodeId, StringComparison.Ordinal)
            || !string.Equals(authenticatedLease.DeviceId, command.DeviceId, StringComparison.Ordinal)
            || !string.Equals(authenticatedLease.UserId, command.UserId, StringComparison.Ordinal)
            || authenticatedLease.RoleVersion != command.RoleVersion
            || command.BranchId is not null
            || configuration.BusinessId != command.BusinessId
            || configuration.DeviceId != offlineLeaseBinding.CloudBridgeDeviceId
            || configuration.DeviceSessionRevision <= 0
            || configuration.HybridEdge.RuntimePolicyRevision is not > 0
            || !string.Equals(
                configuration.LocalNode.NodeId,
                command.NodeId,
                StringComparison.Ordinal)
            || offlineLeaseBinding.CloudBridgeDeviceId == Guid.Empty
            || offlineLeaseBinding.BridgeTokenId == Guid.Empty
            || offlineLeaseBinding.ParentPrincipalLeaseId == Guid.Empty
            || !configuration.HybridEdge.IsOfflineWriteCommandTypeAllowed(command.CommandType))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fills every field from the command, the binding and the configuration, so both the store
    /// lookup and the envelope check are tied to this device, principal and policy revision.
    /// </summary>
    private static HybridEdgeFullOfflineShiftAuthorityExpectationV1 CreateExpectation(
        Configuration configuration,
        DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        Guid userId,
        Guid cashShiftSyncId,
        int cashShiftId,
        long cashShiftVersion)
    {
        // CashShiftIsOpen is fixed at true, so only an authority for an open shift can meet this
        // expectation. The ! on RuntimePolicyRevision depends on HasExactRuntimeScope having
        // already required it to be positive.
        return new HybridEdgeFullOfflineShiftAuthorityExpectationV1(
            command.BusinessId,
            userId,
            command.NodeId,
            command.DeviceId,
            offlineLeaseBinding.CloudBridgeDeviceId,
            offlineLeaseBinding.BridgeTokenId,
            offlineLeaseBinding.ParentPrincipalLeaseId,
            command.RoleVersion,
            cashShiftId,
            cashShiftSyncId,
            cashShiftVersion,
            CashShiftIsOpen: true,
            configuration.DeviceSessionRevision,
            configuration.HybridEdge.RuntimePolicyRevision!.Value,
            "HybridEdgePosBranchOperationsCurrent",
            DraviLin.Edge.Contracts.Transport.FullOfflineShiftAuthorityProfileV1
                .CommandTupleSha256);
    }

    /// <summary>
    /// Carries the same principal, device, binding and revision fields as CreateExpectation but no
    /// shift fields, so the store can choose the principal's current shift.
    /// </summary>
    private static HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1
        CreatePrincipalScope(
            Configuration configuration,
            DraviLin.Edge.Contracts.Transport.HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
            Guid userId)
    {
        return new HybridEdgeFullOfflineShiftAuthorityPrincipalScopeV1(
            command.BusinessId,
            userId,
            command.NodeId,
            command.DeviceId,
            offlineLeaseBinding.CloudBridgeDeviceId,
            offlineLeaseBinding.BridgeTokenId,
            offlineLeaseBinding.ParentPrincipalLeaseId,
            command.RoleVersion,
            configuration.DeviceSessionRevision,
            configuration.HybridEdge.RuntimePolicyRevision!.Value,
            "HybridEdgePosBranchOperationsCurrent",
            DraviLin.Edge.Contracts.Transport.FullOfflineShiftAuthorityProfileV1
                .CommandTupleSha256);
    }
}
