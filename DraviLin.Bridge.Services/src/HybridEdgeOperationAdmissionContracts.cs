/*
 * Declares the seams for operation admission key registration and activation. The registration
 * saga store moves a scope through read, prepare, cloud acknowledgement and completion, and
 * DiscardPreparedAsync drops a prepared request. Its later steps name the request or the receipt
 * by a SHA-256 string rather than by the bytes. Activation state can be persisted from request and
 * receipt bytes, recovered from configuration, bound to the device session and passed to the
 * runtime activator. Signing keys and verification keys come from separate providers, and a
 * factory builds the journal side effect for an append request.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services
{
    internal interface IHybridEdgeOperationAdmissionActivationPersisterV3
    {
        Task<HybridEdgeOperationAdmissionActivationStateV3> PersistAsync(
            ReadOnlyMemory<byte> registrationRequestBytes,
            ReadOnlyMemory<byte> activationReceiptBytes,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeOperationAdmissionActivationRecoveryReaderV3
    {
        Task<HybridEdgeOperationAdmissionActivationStateV3> ReadActiveAsync(
            Configuration configuration,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeOperationAdmissionDeviceSessionBindingStoreV3
    {
        /// <summary>
        /// IsExactlyBound only checks, while TryPersistExactBinding writes against the observed
        /// configuration and reports through a bool whether it did.
        /// </summary>
        bool IsExactlyBound(Configuration configuration, HybridEdgeOperationAdmissionActivationStateV3 state);

        bool TryPersistExactBinding(Configuration observed, HybridEdgeOperationAdmissionActivationStateV3 state);
    }

    internal interface IHybridEdgeOperationAdmissionRegistrationKeyProviderV3
    {
        /// <summary>
        /// Provisioning answers a registration challenge with a key proof request. ActivateAsync
        /// later takes the canonical JSON UTF-8 bytes of the activation receipt for the same
        /// identity type.
        /// </summary>
        Task<HybridEdgeOperationAdmissionKeyProofRequestV3> ProvisionRegistrationKeyAsync(
            HybridEdgeOperationAdmissionSigningIdentityV3 identity,
            HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge,
            CancellationToken cancellationToken);

        Task ActivateAsync(
            HybridEdgeOperationAdmissionSigningIdentityV3 identity,
            ReadOnlyMemory<byte> activationReceiptCanonicalJsonUtf8,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeOperationAdmissionRegistrationSagaProtectorV3
    {
        string KeyId { get; }
        /// <summary>
        /// This has the same shape as the journal protector but its own context type, so a context
        /// from one cannot be passed to the other.
        /// </summary>
        byte[] Protect(ReadOnlySpan<byte> plaintext, HybridEdgeOperationAdmissionRegistrationSagaProtectionContextV3 context);
        byte[] Unprotect(ReadOnlySpan<byte> protectedValue, HybridEdgeOperationAdmissionRegistrationSagaProtectionContextV3 context);
    }

    internal interface IHybridEdgeOperationAdmissionRegistrationSagaStoreV3
    {
        Task<HybridEdgeOperationAdmissionRegistrationSagaStateV3> ReadAsync(
            HybridEdgeOperationAdmissionRegistrationSagaScopeV3 scope,
            CancellationToken cancellationToken);

        /// <summary>
        /// Stores the challenge, proof and exact request bytes together for the scope and returns
        /// the resulting saga state.
        /// </summary>
        Task<HybridEdgeOperationAdmissionRegistrationSagaStateV3> PrepareAsync(
            HybridEdgeOperationAdmissionRegistrationSagaScopeV3 scope,
            ReadOnlyMemory<byte> challengeBytes,
            ReadOnlyMemory<byte> proofBytes,
            ReadOnlyMemory<byte> exactRequestBytes,
            CancellationToken cancellationToken);

        /// <summary>
        /// Identifies the prepared request by its SHA-256 string as well as the scope, and the bool
        /// gives the outcome.
        /// </summary>
        Task<bool> DiscardPreparedAsync(
            HybridEdgeOperationAdmissionRegistrationSagaScopeV3 scope,
            string exactRequestSha256,
            CancellationToken cancellationToken);

        /// <summary>
        /// Acknowledgement pairs the request hash with the receipt bytes. CompleteAsync then names
        /// the receipt by its own hash, so the two steps key on different digests.
        /// </summary>
        Task<HybridEdgeOperationAdmissionRegistrationSagaStateV3> RecordCloudAcknowledgedAsync(
            HybridEdgeOperationAdmissionRegistrationSagaScopeV3 scope,
            string exactRequestSha256,
            ReadOnlyMemory<byte> activationReceiptBytes,
            CancellationToken cancellationToken);

        Task CompleteAsync(
            HybridEdgeOperationAdmissionRegistrationSagaScopeV3 scope,
            string activationReceiptSha256,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeOperationAdmissionRuntimeActivatorV3
    {
        void Activate(HybridEdgeOperationAdmissionActivationStateV3 verifiedState);
    }

    internal interface IHybridEdgeOperationAdmissionServerTrustV3
    {
        /// <summary>
        /// Maps a signing key id to an ECDsa key.
        /// </summary>
        ECDsa RequireVerificationKey(string signingKeyId);
    }

    internal interface IHybridEdgeOperationAdmissionSigningKeyProviderV3
    {
        ValueTask<HybridEdgeOperationAdmissionSigningKeyLeaseV3> AcquireAsync(
            HybridEdgeOperationAdmissionSigningIdentityV3 identity,
            CancellationToken cancellationToken);
    }

    internal interface IHybridEdgeOperationAdmissionV3SideEffectFactory
    {
        /// <summary>
        /// Lets callers ask whether a dedicated signing key is provisioned without creating a side
        /// effect.
        /// </summary>
        bool HasDedicatedProvisionedSigningKey { get; }

        ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect> CreateAsync(
            HybridEdgeCommandJournalV2AppendRequest request,
            CancellationToken cancellationToken);
    }
}
