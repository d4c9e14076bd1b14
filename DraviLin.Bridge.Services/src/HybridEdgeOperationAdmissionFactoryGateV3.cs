/*
 * Connects concrete admission V3 components to the interfaces that the activation flow calls. Two
 * adapters each take a required inner object and forward every call to it unchanged. One adapter
 * handles registration key provisioning and activation. The other persists the registration
 * request bytes and activation receipt bytes and returns an activation state. The runtime
 * activator holds a lease state store, a trusted clock, a signing key provider and a server trust.
 * On each Activate call it combines them with a verified activation state into a new side-effect
 * factory and hands that factory to the gate.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Passes each call straight through to the dedicated key provider. The constructor throws on a
/// null inner provider, so the readonly field is always set before any call is forwarded.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionDedicatedRegistrationKeyProviderV3 : IHybridEdgeOperationAdmissionRegistrationKeyProviderV3
{
    private readonly HybridEdgeOperationAdmissionDedicatedKeyProviderV3 inner;
    public HybridEdgeOperationAdmissionDedicatedRegistrationKeyProviderV3(HybridEdgeOperationAdmissionDedicatedKeyProviderV3 inner) { this.inner = inner ?? throw new ArgumentNullException(nameof(inner)); }
    public Task<HybridEdgeOperationAdmissionKeyProofRequestV3> ProvisionRegistrationKeyAsync(HybridEdgeOperationAdmissionSigningIdentityV3 identity,HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge,CancellationToken cancellationToken)=>inner.ProvisionRegistrationKeyAsync(identity,challenge,cancellationToken);
    public Task ActivateAsync(HybridEdgeOperationAdmissionSigningIdentityV3 identity,ReadOnlyMemory<byte> activationReceiptCanonicalJsonUtf8,CancellationToken cancellationToken)=>inner.ActivateAsync(identity,activationReceiptCanonicalJsonUtf8,cancellationToken);
}

/// <summary>
/// The constructor rejects a null store before any call can be forwarded to it.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionActivationStoreAdapterV3 : IHybridEdgeOperationAdmissionActivationPersisterV3
{
    private readonly HybridEdgeOperationAdmissionActivationStoreV3 inner;
    public HybridEdgeOperationAdmissionActivationStoreAdapterV3(HybridEdgeOperationAdmissionActivationStoreV3 inner) { this.inner = inner ?? throw new ArgumentNullException(nameof(inner)); }
    /// <summary>
    /// Awaits the store and returns its state unchanged. ConfigureAwait(false) resumes without the
    /// captured synchronization context.
    /// </summary>
    public async Task<HybridEdgeOperationAdmissionActivationStateV3> PersistAsync(ReadOnlyMemory<byte> registrationRequestBytes,ReadOnlyMemory<byte> activationReceiptBytes,CancellationToken cancellationToken) => await inner.PersistAsync(registrationRequestBytes, activationReceiptBytes, cancellationToken).ConfigureAwait(false);
}

internal sealed class HybridEdgeOperationAdmissionRuntimeGateActivatorV3 : IHybridEdgeOperationAdmissionRuntimeActivatorV3
{
    /// <summary>
    /// This field is optional and may stay null. It is passed unchanged into every factory that
    /// Activate builds.
    /// </summary>
    private readonly Func<bool>? isSimpleTrustActive;
    private readonly HybridEdgeOperationAdmissionV3FactoryGate gate; private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore; private readonly IHybridEdgeBundleClockHighWater trustedClock; private readonly IHybridEdgeOperationAdmissionSigningKeyProviderV3 signingKeyProvider; private readonly IHybridEdgeOperationAdmissionServerTrustV3 serverTrust;
    public HybridEdgeOperationAdmissionRuntimeGateActivatorV3(HybridEdgeOperationAdmissionV3FactoryGate gate,HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,IHybridEdgeBundleClockHighWater trustedClock,IHybridEdgeOperationAdmissionSigningKeyProviderV3 signingKeyProvider,IHybridEdgeOperationAdmissionServerTrustV3 serverTrust,Func<bool>? isSimpleTrustActive=null)
    { this.isSimpleTrustActive=isSimpleTrustActive; this.gate=gate??throw new ArgumentNullException(nameof(gate)); this.leaseStateStore=leaseStateStore??throw new ArgumentNullException(nameof(leaseStateStore)); this.trustedClock=trustedClock??throw new ArgumentNullException(nameof(trustedClock)); this.signingKeyProvider=signingKeyProvider??throw new ArgumentNullException(nameof(signingKeyProvider)); this.serverTrust=serverTrust??throw new ArgumentNullException(nameof(serverTrust)); }
    /// <summary>
    /// Each call builds a new factory from the stored dependencies and the given state. A null
    /// state throws before the gate is touched.
    /// </summary>
    public void Activate(HybridEdgeOperationAdmissionActivationStateV3 verifiedState){ArgumentNullException.ThrowIfNull(verifiedState);gate.Activate(new HybridEdgeOperationAdmissionV3SideEffectFactory(leaseStateStore,trustedClock,signingKeyProvider,serverTrust,verifiedState,isSimpleTrustActive));}
}

/// <summary>
/// ActivationReceiptCanonicalJsonUtf8 defaults to null, so a key state can be created from name, id
/// and generation alone.
/// </summary>
internal sealed record HybridEdgeOperationAdmissionKeyStateV3(string KeyName,string KeyId,long KeyGeneration,byte[]? ActivationReceiptCanonicalJsonUtf8 = null);
