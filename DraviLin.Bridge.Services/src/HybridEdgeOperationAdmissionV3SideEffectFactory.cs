/*
 * Builds V3 admission side effects for journal append requests once a request is bound to the
 * verified Bridge activation. The command's business and node, and the offline binding's cloud
 * bridge device and bridge token, must all equal the activation, and the user id must be a
 * hyphenated GUID other than Guid.Empty. The factory then derives a lease state identity from the
 * command and offline binding and loads the exact active offline capability lease. It passes the
 * lease response, kernel evidence, envelope hash and the clock, signing key and server trust
 * dependencies to HybridEdgeOperationAdmissionV3SideEffect. An unbound request or a missing lease
 * throws InvalidDataException before any side effect exists.
 */
using System.IO;

using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;

using Microsoft.Data.Sqlite;

using NuGet.Versioning;

using System.Collections.Immutable;
using System.Threading;

namespace DraviLin.Bridge.Services;

/// <summary>
/// This concrete type is the parameter type of the gate's Activate, so it is the factory that gate
/// can open with.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionV3SideEffectFactory
    : IHybridEdgeOperationAdmissionV3SideEffectFactory
{
    /// <summary>
    /// Optional and passed unchanged to each created side effect; it stays null when the
    /// constructor argument is omitted.
    /// </summary>
    private Func<bool>? _isSimpleTrustActive;
    private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _leaseStateStore;
    private readonly IHybridEdgeBundleClockHighWater _trustedClock;
    private readonly IHybridEdgeOperationAdmissionSigningKeyProviderV3
        _signingKeyProvider;
    private readonly IHybridEdgeOperationAdmissionServerTrustV3 _serverTrust;
    private readonly HybridEdgeOperationAdmissionActivationStateV3
        _verifiedActivation;

    public HybridEdgeOperationAdmissionV3SideEffectFactory(
        HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,
        IHybridEdgeBundleClockHighWater trustedClock,
        IHybridEdgeOperationAdmissionSigningKeyProviderV3
            signingKeyProvider,
        IHybridEdgeOperationAdmissionServerTrustV3 serverTrust,
        HybridEdgeOperationAdmissionActivationStateV3 verifiedActivation,
        Func<bool>?
            isSimpleTrustActive = null)
    {
        this._isSimpleTrustActive = isSimpleTrustActive;
        _leaseStateStore = leaseStateStore
            ?? throw new ArgumentNullException(nameof(leaseStateStore));
        _trustedClock = trustedClock
            ?? throw new ArgumentNullException(nameof(trustedClock));
        _signingKeyProvider = signingKeyProvider
            ?? throw new ArgumentNullException(nameof(signingKeyProvider));
        _serverTrust = serverTrust
            ?? throw new ArgumentNullException(nameof(serverTrust));
        _verifiedActivation = verifiedActivation
            ?? throw new ArgumentNullException(nameof(verifiedActivation));
    }

    /// <summary>
    /// Always true, so the gate's Activate accepts every instance of this class, and the gate
    /// closes only through a key failure raised while a side effect is applied.
    /// </summary>
    public bool HasDedicatedProvisionedSigningKey => true;

    public async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect>
        CreateAsync(
            HybridEdgeCommandJournalV2AppendRequest request,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var command = request.Command;
        var offline = request.OfflineLeaseBinding;
        // NodeId is compared ordinally, so a difference only in letter case fails. The "D" format
        // accepts only the 36-character hyphenated form, so a user id in braces or without hyphens
        // is rejected like a wrong scope.
        if (command.BusinessId != _verifiedActivation.BusinessId ||
            !string.Equals(
                command.NodeId,
                _verifiedActivation.NodeId,
                StringComparison.Ordinal) ||
            offline.CloudBridgeDeviceId !=
                _verifiedActivation.CloudBridgeDeviceId ||
            offline.BridgeTokenId !=
                _verifiedActivation.BridgeTokenId ||
            !Guid.TryParseExact(command.UserId, "D", out var leaseUserId) ||
            leaseUserId == Guid.Empty)
        {
            throw new InvalidDataException(
                "The operation-admission factory scope is not bound to the verified Bridge activation.");
        }
        var descriptor = command.Descriptor;
        // The checked cast throws OverflowException when the branch id value lies outside the int
        // range, instead of wrapping it into a different branch id.
        var leaseStateIdentity =
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                descriptor,
                offline.RequiredUserPermissions,
                command.BusinessId,
                command.BranchId is null
                    ? null
                    : checked((int)command.BranchId.Value),
                command.NodeId,
                command.DeviceId,
                offline.CloudBridgeDeviceId,
                offline.BridgeTokenId,
                leaseUserId,
                command.UserScopeSha256,
                command.RoleVersion);
        // A null result means there is no active lease for this exact identity and parent
        // principal lease; it becomes an InvalidDataException, so admission never proceeds without
        // a lease.
        var lease = await _leaseStateStore.LoadActiveAsync(
                leaseStateIdentity,
                offline.ParentPrincipalLeaseId,
                cancellationToken)
            .ConfigureAwait(false) ??
            throw new InvalidDataException(
                "The exact active offline capability lease is unavailable for V3 admission.");
        var leaseResponse =
            HybridEdgeOperationAdmissionV3SideEffect.CreateLeaseResponse(lease);

        // The envelope hash is computed here, so the side effect carries the hash of the envelope
        // as it is at creation; RequireKernelEvidence is also evaluated at this point.
        return new HybridEdgeOperationAdmissionV3SideEffect(
            leaseResponse,
            request.RequireKernelEvidence(),
            request.OperationalEnvelope.ComputeCanonicalSha256(),
            _trustedClock,
            _signingKeyProvider,
            _serverTrust,
            this._isSimpleTrustActive);
    }
}
