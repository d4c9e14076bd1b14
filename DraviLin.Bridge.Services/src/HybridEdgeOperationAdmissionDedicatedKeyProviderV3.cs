/*
 * Manages the per-identity ECDSA P-256 signing keys used for operation admission. It creates named
 * keys, using CNG on Windows and HybridEdgeNamedSigningKeyFileStore elsewhere, and proves
 * possession of them against server-signed challenges. Through the state file store it records
 * each key's name, key id and generation, and it attaches a server-signed activation receipt once
 * the key is accepted. Every entry point waits on one shared semaphore, so provisioning,
 * activation, successor rotation, historical proofs and lease acquisition never interleave within
 * one instance. Before a key is used, its receipt is verified against a pinned server key, matched
 * to the identity, and bound to the opened key by generation, key id and public-key hash. Expected
 * crypto, I/O and argument failures surface as the unavailable exception carrying one fixed reason
 * plus a detail code.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no key material between calls; each operation reads state from the store, opens or creates
/// the key, and disposes it before returning, except AcquireAsync, whose lease keeps the key.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionDedicatedKeyProviderV3 :
    IHybridEdgeOperationAdmissionSigningKeyProviderV3
{
    /// <summary>
    /// Every key name this class creates or accepts must start with this prefix; RequireCngPolicy
    /// and OpenStandInKey both reject names that lack it.
    /// </summary>
    internal const string KeyNamePrefix = "DraviLin.OperationAdmission.v3.";
    /// <summary>
    /// Passed as the reason on every unavailable exception thrown here; only the detail string
    /// differs between failure sites.
    /// </summary>
    internal const string UnrecoverableQuarantineReason =
        "operation_admission_signing_identity_unrecoverable";
    /// <summary>
    /// All CNG keys are created and opened in this software key storage provider, so a key made in
    /// another provider is not found by OpenAndValidateKey.
    /// </summary>
    private static readonly CngProvider Provider =
        CngProvider.MicrosoftSoftwareKeyStorageProvider;

    private readonly HybridEdgeOperationAdmissionKeyStateFileStoreV3 _stateStore;
    private readonly IHybridEdgeOperationAdmissionServerTrustV3 _serverTrust;
    /// <summary>
    /// Counts 1 of 1, so it works as an async mutex over every operation on this instance; it does
    /// not coordinate separate instances or processes.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public HybridEdgeOperationAdmissionDedicatedKeyProviderV3(
        HybridEdgeOperationAdmissionKeyStateFileStoreV3 stateStore,
        IHybridEdgeOperationAdmissionServerTrustV3 serverTrust)
    {
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _serverTrust = serverTrust ?? throw new ArgumentNullException(nameof(serverTrust));
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Returns a possession proof for the primary key at the challenge's generation, reusing an
    /// existing, not yet activated key of that generation when it still opens and validates, and
    /// otherwise quarantining the old record and creating a fresh key whose state replaces it.
    /// </summary>
    internal async Task<HybridEdgeOperationAdmissionKeyProofRequestV3>
        ProvisionRegistrationKeyAsync(
            HybridEdgeOperationAdmissionSigningIdentityV3 identity,
            HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge,
            CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancellation while waiting never reaches the finally
        // block and never releases a semaphore it did not take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ECDsa? created = null;
        // Set only after ReplaceAsync succeeds; until then the finally block deletes the new key,
        // so no orphan key is left when proof creation or persistence fails.
        var persisted = false;
        try
        {
            RequireChallenge(identity, challenge);
            var existing = await ReadOptionalForProvisionAsync(
                identity,
                cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                // The helper also wipes any receipt bytes held by the existing state, so that
                // array is zeroed whether or not the key is reused.
                using var reusable = TryOpenReusableRegistrationKey(existing, challenge);
                if (reusable is not null)
                    return CreateProof(challenge, reusable);
                // A record that cannot be reused is quarantined before it is overwritten; if the
                // store reports failure, provisioning stops rather than replacing the record.
                if (!await _stateStore.QuarantineUnrecoverableForReprovisionAsync(
                    cancellationToken).ConfigureAwait(false))
                    throw Unavailable("provision_quarantine_failed");
            }
            // The proof is built before the state is written, so a challenge that fails at proof
            // time leaves the store untouched and the key is deleted in the finally block.
            created = CreateDedicatedKey(challenge.KeyGeneration);
            var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(created);
            var proof = CreateProof(challenge, created);
            // A null key name throws while the argument is still being built, so ReplaceAsync is
            // not called and the new key is deleted.
            await _stateStore.ReplaceAsync(
                identity,
                new HybridEdgeOperationAdmissionKeyStateV3(
                    KeyNameOf(created)
                    ?? throw Unavailable("created_key_name_missing"),
                    keyId,
                    challenge.KeyGeneration),
                cancellationToken).ConfigureAwait(false);
            persisted = true;
            return proof;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            throw;
        }
        catch (Exception exception) when (IsProviderFailure(exception))
        {
            throw Unavailable("provision_failed", exception);
        }
        finally
        {
            // Runs on success as well: the created key object is always disposed, and it is
            // deleted only when its state was never persisted.
            if (created is not null)
            {
                if (!persisted) TryDelete(created);
                created.Dispose();
            }
            _gate.Release();
        }
    }

    /// <summary>
    /// Treats an unreadable state as absent, but only after the store confirms the old record is
    /// quarantined; if quarantining fails, the original exception is rethrown.
    /// </summary>
    private async Task<HybridEdgeOperationAdmissionKeyStateV3?>
        ReadOptionalForProvisionAsync(
            HybridEdgeOperationAdmissionSigningIdentityV3 identity,
            CancellationToken cancellationToken)
    {
        try
        {
            return await _stateStore.ReadOptionalAsync(identity, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            // 新一次性 registration 会覆盖旧记录之前才关闭这条撤销界限。
            if (!await _stateStore.QuarantineUnrecoverableForReprovisionAsync(
                cancellationToken).ConfigureAwait(false))
            {
                throw;
            }
            return null;
        }
    }

    /// <summary>
    /// Returns null instead of throwing for any non-reusable case: the state is already activated,
    /// its generation differs from the challenge's, or the key fails to open, fails policy or fails
    /// the key id check.
    /// </summary>
    private static ECDsa? TryOpenReusableRegistrationKey(
        HybridEdgeOperationAdmissionKeyStateV3 state,
        HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge)
    {
        try
        {
            // An activated state is never reused for registration, because its key already carries
            // a receipt; a different generation would also give a key name whose generation
            // segment disagrees with the challenge.
            return state.ActivationReceiptCanonicalJsonUtf8 is null &&
                state.KeyGeneration == challenge.KeyGeneration
                    ? OpenAndValidateKey(state)
                    : null;
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            return null;
        }
        catch (Exception exception) when (IsProviderFailure(exception))
        {
            return null;
        }
        finally
        {
            // The state's receipt array is wiped in place, so callers must not read it from the
            // same state object afterwards.
            var receipt = state.ActivationReceiptCanonicalJsonUtf8;
            if (receipt is not null) CryptographicOperations.ZeroMemory(receipt);
        }
    }

    /// <summary>
    /// Signs a resume challenge with the single archived historical key, once the challenge, the
    /// archive and the archive's receipt all agree on generation, key id and receipt hash.
    /// </summary>
    internal async Task<string> CreateHistoricalResumeProofAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        HybridEdgeBridgeSessionResumeChallengeV1 challenge,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        HybridEdgeOperationAdmissionKeyStateV3? state = null;
        try
        {
            ArgumentNullException.ThrowIfNull(identity);
            ArgumentNullException.ThrowIfNull(challenge);
            // The challenge's identity, freshness and server signature are all checked before the
            // archive is read, so an unverified challenge never causes the historical key to be
            // opened.
            if (!MatchesIdentity(
                    identity,
                    challenge.BusinessId,
                    challenge.NodeId,
                    challenge.CloudBridgeDeviceId,
                    challenge.BridgeTokenId))
                throw Unavailable("resume_challenge_identity_mismatch");
            // The pinned server key is disposed at the end of this block, before any archive or
            // key access.
            using (var serverKey = RequireServerKey(challenge.ServerSigningKeyId))
            {
                if (!challenge.IsCurrent(DateTimeOffset.UtcNow))
                    throw Unavailable("resume_challenge_not_current");
                if (!challenge.VerifyServerSignature(serverKey))
                    throw Unavailable("resume_challenge_signature_invalid");
            }

            state = await _stateStore
                .ReadExactlyOneHistoricalArchiveAsync(identity, cancellationToken)
                .ConfigureAwait(false);
            var archiveReceipt = state.ActivationReceiptCanonicalJsonUtf8;
            // The challenge names the receipt by a lowercase hex SHA-256 of its exact bytes; since
            // FixedTimeSha256Equals decodes both sides as hex, an uppercase digest in the
            // challenge also matches, but any value that is not 64 characters fails.
            if (archiveReceipt is null ||
                state.KeyGeneration != challenge.CurrentKeyGeneration ||
                !FixedTimeSha256Equals(state.KeyId, challenge.CurrentKeyId) ||
                !FixedTimeSha256Equals(
                    Convert.ToHexStringLower(SHA256.HashData(archiveReceipt)),
                    challenge.ActivationReceiptSha256))
                throw Unavailable("resume_archive_mismatch");
            // The archive's receipt is verified again, with its server signature and identity,
            // rather than trusted because it was stored.
            var receipt = ParseAndVerifyReceipt(identity, archiveReceipt);
            if (receipt.KeyGeneration != challenge.CurrentKeyGeneration ||
                !FixedTimeSha256Equals(receipt.KeyId, challenge.CurrentKeyId))
                throw Unavailable("resume_receipt_mismatch");

            using var historicalKey = OpenAndValidateKey(state);
            // Opening the key proves only that its id matches the state; this call also ties the
            // receipt's public-key hash to the opened key.
            RequireReceiptKeyBinding(receipt, historicalKey, state);
            return HybridEdgeBridgeSessionResumeChallengeV1.SignOldKeyProof(
                challenge,
                historicalKey);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            throw;
        }
        catch (Exception exception) when (IsProviderFailure(exception))
        {
            throw Unavailable("resume_proof_failed", exception);
        }
        finally
        {
            // State is null when the archive read failed, so the null-conditional read avoids a
            // second exception inside finally.
            var archiveReceipt = state?.ActivationReceiptCanonicalJsonUtf8;
            if (archiveReceipt is not null)
                CryptographicOperations.ZeroMemory(archiveReceipt);
            _gate.Release();
        }
    }

    /// <summary>
    /// Signs a rotation authorization with the archived historical key, covering the identity, the
    /// request id, the archive's generation and key id, and the supplied drain fence.
    /// </summary>
    internal async Task<string> CreateHistoricalRotationAuthorizationAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        Guid rotationRequestId,
        System.Collections.Immutable.ImmutableArray<
            HybridEdgeOperationAdmissionDrainFenceEntryV3> drainFence,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        HybridEdgeOperationAdmissionKeyStateV3? state = null;
        try
        {
            ArgumentNullException.ThrowIfNull(identity);
            // An empty request id is rejected before any storage access.
            if (rotationRequestId == Guid.Empty)
                throw Unavailable("rotation_request_id_empty");
            state = await _stateStore
                .ReadExactlyOneHistoricalArchiveAsync(identity, cancellationToken)
                .ConfigureAwait(false);
            // Only an activated archive can authorize a rotation; a key without a receipt was
            // never accepted by the server.
            var archiveReceipt = state.ActivationReceiptCanonicalJsonUtf8
                ?? throw Unavailable("rotation_archive_not_activated");
            var receipt = ParseAndVerifyReceipt(identity, archiveReceipt);
            // Here the receipt is compared with the archive's own generation and key id, because
            // no server challenge supplies expected values.
            if (receipt.KeyGeneration != state.KeyGeneration ||
                !FixedTimeSha256Equals(receipt.KeyId, state.KeyId))
                throw Unavailable("rotation_receipt_mismatch");

            using var historicalKey = OpenAndValidateKey(state);
            RequireReceiptKeyBinding(receipt, historicalKey, state);
            // The fence is validated only after the key and receipt checks pass, so a bad fence
            // and a bad key give different detail codes.
            HybridEdgeOperationAdmissionKeyRotationProtocolV3.ValidateDrainFence(drainFence);
            return HybridEdgeOperationAdmissionKeyRotationProtocolV3.SignAuthorization(
                identity.BusinessId,
                identity.NodeId,
                identity.CloudBridgeDeviceId,
                identity.BridgeTokenId,
                rotationRequestId,
                state.KeyGeneration,
                state.KeyId,
                drainFence,
                historicalKey);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            throw;
        }
        catch (Exception exception) when (IsProviderFailure(exception))
        {
            throw Unavailable("rotation_authorization_failed", exception);
        }
        finally
        {
            var archiveReceipt = state?.ActivationReceiptCanonicalJsonUtf8;
            if (archiveReceipt is not null)
                CryptographicOperations.ZeroMemory(archiveReceipt);
            _gate.Release();
        }
    }

    /// <summary>
    /// Produces a possession proof for a successor key at the challenge's generation. An already
    /// promoted successor is reconciled and proved again, a matching staged successor is reused,
    /// and otherwise a new key is created and stored as the staged successor.
    /// </summary>
    internal async Task<HybridEdgeOperationAdmissionSuccessorKeyMaterialV3>
        CreateSuccessorRotationProofAsync(
            HybridEdgeOperationAdmissionSigningIdentityV3 identity,
            HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge,
            CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ECDsa? created = null;
        HybridEdgeOperationAdmissionKeyStateV3? staged = null;
        var persisted = false;
        var returnedStaged = false;
        try
        {
            RequireChallenge(identity, challenge);
            // Checked here so that a non-positive generation fails before any store read;
            // CreateDedicatedKey repeats the same check for the create path.
            if (challenge.KeyGeneration <= 0)
                throw Unavailable("successor_generation_invalid");
            staged = await _stateStore.ReadOptionalSuccessorAsync(
                identity,
                cancellationToken).ConfigureAwait(false);
            // A staged successor that fails to open or validate is not replaced here; its
            // unavailable exception propagates and no new key is created.
            if (staged is not null)
            {
                if (staged.ActivationReceiptCanonicalJsonUtf8 is not null)
                {
                    // A staged record that already carries a receipt was activated, so the store
                    // is asked to settle it as the primary; a null result means that could not be
                    // confirmed.
                    var promoted = await _stateStore.ReconcilePromotedSuccessorAsync(
                        identity,
                        staged,
                        cancellationToken).ConfigureAwait(false)
                        ?? throw Unavailable("successor_promotion_unreconciled");
                    if (promoted.KeyGeneration != challenge.KeyGeneration)
                    {
                        // The promoted record is not returned on a mismatch, so its receipt bytes
                        // are wiped before throwing.
                        var promotedReceipt = promoted.ActivationReceiptCanonicalJsonUtf8;
                        if (promotedReceipt is not null)
                            CryptographicOperations.ZeroMemory(promotedReceipt);
                        throw Unavailable("successor_promoted_generation_mismatch");
                    }
                    using var promotedKey = OpenAndValidateKey(promoted);
                    return new HybridEdgeOperationAdmissionSuccessorKeyMaterialV3(
                        promoted,
                        CreateProof(challenge, promotedKey));
                }
                // For example, a staged key of generation 4 and a challenge for generation 5 fail
                // here instead of proving an older key for a newer generation.
                if (staged.KeyGeneration != challenge.KeyGeneration)
                    throw Unavailable("successor_staged_generation_mismatch");
                using var reusable = OpenAndValidateKey(staged);
                // Marks the staged state as handed to the caller, so the finally block skips
                // zeroing its receipt.
                returnedStaged = true;
                return new HybridEdgeOperationAdmissionSuccessorKeyMaterialV3(
                    staged,
                    CreateProof(challenge, reusable));
            }
            created = CreateDedicatedKey(challenge.KeyGeneration);
            var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(created);
            var proof = CreateProof(challenge, created);
            var state = new HybridEdgeOperationAdmissionKeyStateV3(
                KeyNameOf(created)
                    ?? throw Unavailable("successor_key_name_missing"),
                keyId,
                challenge.KeyGeneration);
            // Writes the successor record without touching the primary record; persisted then
            // stops the finally block from deleting the key.
            await _stateStore.ReplaceSuccessorAsync(
                identity,
                state,
                cancellationToken).ConfigureAwait(false);
            persisted = true;
            return new HybridEdgeOperationAdmissionSuccessorKeyMaterialV3(state, proof);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            throw;
        }
        catch (Exception exception) when (IsProviderFailure(exception))
        {
            throw Unavailable("successor_proof_failed", exception);
        }
        finally
        {
            if (created is not null)
            {
                if (!persisted) TryDelete(created);
                created.Dispose();
            }
            // When the promoted path returns, staged was not returned itself, so its receipt bytes
            // are still wiped here.
            if (!returnedStaged)
            {
                var receipt = staged?.ActivationReceiptCanonicalJsonUtf8;
                if (receipt is not null) CryptographicOperations.ZeroMemory(receipt);
            }
            _gate.Release();
        }
    }

    /// <summary>
    /// Activates the staged successor with a server-signed receipt, or confirms an activation that
    /// already happened, and returns the resulting primary-form state. Repeating the call with the
    /// same receipt bytes succeeds instead of failing.
    /// </summary>
    internal async Task<HybridEdgeOperationAdmissionKeyStateV3> ActivateSuccessorAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        ReadOnlyMemory<byte> activationReceiptCanonicalJsonUtf8,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        HybridEdgeOperationAdmissionKeyStateV3? staged = null;
        HybridEdgeOperationAdmissionKeyStateV3? primary = null;
        var returnedPrimary = false;
        try
        {
            // The receipt is verified before any store read, so unsigned or foreign-identity
            // receipts never reach the state comparisons.
            var receipt = ParseAndVerifyReceipt(
                identity,
                activationReceiptCanonicalJsonUtf8.Span);
            staged = await _stateStore.ReadOptionalSuccessorAsync(
                identity,
                cancellationToken).ConfigureAwait(false);
            // No staged successor means activation may already be complete; the primary must then
            // hold exactly these receipt bytes, with matching generation and key id, for the call
            // to succeed.
            if (staged is null)
            {
                primary = await _stateStore.ReadOptionalAsync(
                    identity,
                    cancellationToken).ConfigureAwait(false);
                if (primary is null ||
                    primary.ActivationReceiptCanonicalJsonUtf8 is null ||
                    primary.KeyGeneration != receipt.KeyGeneration ||
                    !FixedTimeSha256Equals(primary.KeyId, receipt.KeyId) ||
                    !CryptographicOperations.FixedTimeEquals(
                        primary.ActivationReceiptCanonicalJsonUtf8,
                        activationReceiptCanonicalJsonUtf8.Span))
                    throw Unavailable("successor_activation_primary_mismatch");
                using var activatedKey = OpenAndValidateKey(primary);
                RequireReceiptKeyBinding(receipt, activatedKey, primary);
                returnedPrimary = true;
                return primary;
            }
            // A staged record that already has a receipt reflects an activation whose promotion is
            // not yet settled; it must match these exact bytes before reconciliation is attempted.
            if (staged.ActivationReceiptCanonicalJsonUtf8 is not null)
            {
                if (staged.KeyGeneration != receipt.KeyGeneration ||
                    !FixedTimeSha256Equals(staged.KeyId, receipt.KeyId) ||
                    !CryptographicOperations.FixedTimeEquals(
                        staged.ActivationReceiptCanonicalJsonUtf8,
                        activationReceiptCanonicalJsonUtf8.Span))
                    throw Unavailable("successor_activation_staged_mismatch");
                using var promotedKey = OpenAndValidateKey(staged);
                RequireReceiptKeyBinding(receipt, promotedKey, staged);
                primary = await _stateStore.ReconcilePromotedSuccessorAsync(
                    identity,
                    staged,
                    cancellationToken).ConfigureAwait(false)
                    ?? throw Unavailable("successor_activation_reconcile_failed");
                // A primary without a receipt is compared as an empty array, which cannot equal a
                // receipt that verified above, so it fails here instead of throwing on null.
                if (!CryptographicOperations.FixedTimeEquals(
                        primary.ActivationReceiptCanonicalJsonUtf8 ?? [],
                        activationReceiptCanonicalJsonUtf8.Span))
                    throw Unavailable("successor_activation_reconciled_receipt_mismatch");
                returnedPrimary = true;
                return primary;
            }
            if (staged.KeyGeneration != receipt.KeyGeneration ||
                !FixedTimeSha256Equals(staged.KeyId, receipt.KeyId))
                throw Unavailable("successor_activation_receipt_mismatch");

            using var key = OpenAndValidateKey(staged);
            RequireReceiptKeyBinding(receipt, key, staged);
            // The with expression leaves staged unchanged and gives activated its own copy of the
            // receipt bytes, so the finally block's zeroing of staged's receipt does not reach the
            // returned state.
            var activated = staged with
            {
                ActivationReceiptCanonicalJsonUtf8 =
                    activationReceiptCanonicalJsonUtf8.ToArray(),
            };
            // Promotion happens only after the key binding check, so a successor is never promoted
            // with a receipt that names another key.
            await _stateStore.PromoteSuccessorAsync(
                identity,
                activated,
                cancellationToken).ConfigureAwait(false);
            return activated;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            throw;
        }
        catch (Exception exception) when (IsProviderFailure(exception))
        {
            throw Unavailable("successor_activation_failed", exception);
        }
        finally
        {
            // Staged receipts are always wiped here because staged itself is never returned;
            // primary is wiped only when it was not handed back.
            var receipt = staged?.ActivationReceiptCanonicalJsonUtf8;
            if (receipt is not null) CryptographicOperations.ZeroMemory(receipt);
            if (!returnedPrimary)
            {
                var primaryReceipt = primary?.ActivationReceiptCanonicalJsonUtf8;
                if (primaryReceipt is not null)
                    CryptographicOperations.ZeroMemory(primaryReceipt);
            }
            _gate.Release();
        }
    }

    /// <summary>
    /// Activates the primary key once, attaching the receipt; unlike ActivateSuccessorAsync, a
    /// second call on an already activated state fails instead of succeeding again.
    /// </summary>
    internal async Task ActivateAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        ReadOnlyMemory<byte> activationReceiptCanonicalJsonUtf8,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var receipt = ParseAndVerifyReceipt(identity, activationReceiptCanonicalJsonUtf8.Span);
            var current = await _stateStore.ReadRequiredAsync(identity, cancellationToken)
                .ConfigureAwait(false);
            if (current.ActivationReceiptCanonicalJsonUtf8 is not null)
                throw Unavailable("activation_state_already_activated");
            // Generation and key id are compared before the key is opened, so a receipt for
            // another key fails without touching the key store.
            if (current.KeyGeneration != receipt.KeyGeneration ||
                !FixedTimeSha256Equals(current.KeyId, receipt.KeyId))
                throw Unavailable("activation_receipt_key_mismatch");
            using var key = OpenAndValidateKey(current);
            RequireReceiptKeyBinding(receipt, key, current);
            // ToArray copies the caller's memory, so the stored state does not alias a buffer the
            // caller may reuse.
            var activated = current with
            {
                ActivationReceiptCanonicalJsonUtf8 = activationReceiptCanonicalJsonUtf8.ToArray(),
            };
            await _stateStore.ReplaceAsync(identity, activated, cancellationToken)
                .ConfigureAwait(false);
            // The write is read back and the whole chain is checked again: the key opens, the
            // receipt verifies and the binding holds. CancellationToken.None lets this check
            // finish even if the caller cancels after the write. A missing receipt is passed as an
            // empty span, so it goes through the parser instead of being skipped.
            var persisted = await _stateStore.ReadRequiredAsync(identity, CancellationToken.None)
                .ConfigureAwait(false);
            using var persistedKey = OpenAndValidateKey(persisted);
            RequireReceiptKeyBinding(
                ParseAndVerifyReceipt(
                    identity,
                    persisted.ActivationReceiptCanonicalJsonUtf8 ?? []),
                persistedKey,
                persisted);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            throw;
        }
        catch (Exception exception) when (IsProviderFailure(exception))
        {
            throw Unavailable("activation_failed", exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Hands out a lease holding an open, verified key together with the parsed receipt and its raw
    /// bytes; the key is not disposed here on success, so the lease owns it.
    /// </summary>
    public async ValueTask<HybridEdgeOperationAdmissionSigningKeyLeaseV3> AcquireAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = await _stateStore.ReadRequiredAsync(identity, cancellationToken)
                .ConfigureAwait(false);
            // Only activated state can be leased; a key without a receipt fails here before the
            // key is opened.
            var receiptBytes = state.ActivationReceiptCanonicalJsonUtf8
                ?? throw Unavailable("acquire_state_not_activated");
            var receipt = ParseAndVerifyReceipt(identity, receiptBytes);
            var key = OpenAndValidateKey(state);
            try
            {
                RequireReceiptKeyBinding(receipt, key, state);
                return new HybridEdgeOperationAdmissionSigningKeyLeaseV3(
                    key,
                    receipt,
                    receiptBytes);
            }
            catch
            {
                key.Dispose();
                throw;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            throw;
        }
        catch (Exception exception) when (IsProviderFailure(exception))
        {
            throw Unavailable("acquire_failed", exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Resolves the pinned server key named by the challenge and passes it, with the edge key, to
    /// the proof factory; the server key is disposed after the proof is created.
    /// </summary>
    private HybridEdgeOperationAdmissionKeyProofRequestV3 CreateProof(
        HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge,
        ECDsa key)
    {
        using var serverKey = RequireServerKey(challenge.ServerSigningKeyId);
        return HybridEdgeOperationAdmissionKeyProofRequestV3.Create(
            challenge,
            serverKey,
            key);
    }

    /// <summary>
    /// Rejects a challenge that names another identity, falls outside the client clock policy's
    /// window, or lacks a valid signature from a pinned server key; the cheap identity and time
    /// checks run before the server key is loaded.
    /// </summary>
    private void RequireChallenge(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(challenge);
        if (!MatchesIdentity(
                identity,
                challenge.BusinessId,
                challenge.NodeId,
                challenge.CloudBridgeDeviceId,
                challenge.BridgeTokenId))
            throw Unavailable("challenge_identity_mismatch");
        if (!HybridEdgeOperationAdmissionClientClockPolicyV3.IsCurrent(
                challenge.NotBeforeUtc,
                challenge.ExpiresAtUtc,
                DateTimeOffset.UtcNow))
            throw Unavailable("challenge_not_current");
        using var serverKey = RequireServerKey(challenge.ServerSigningKeyId);
        if (!challenge.VerifyServerSignature(serverKey))
            throw Unavailable("challenge_signature_invalid");
    }

    /// <summary>
    /// Only CryptographicException from the trust lookup is mapped to server_key_not_pinned; other
    /// exceptions propagate and may be wrapped by the caller's filter.
    /// </summary>
    private ECDsa RequireServerKey(string signingKeyId)
    {
        try
        {
            return _serverTrust.RequireVerificationKey(signingKeyId);
        }
        catch (CryptographicException exception)
        {
            throw Unavailable("server_key_not_pinned", exception);
        }
    }

    /// <summary>
    /// Verifies the receipt in two steps, because the signing key id must be known before the
    /// signature can be checked.
    /// </summary>
    private HybridEdgeOperationAdmissionKeyActivationReceiptV3
        ParseAndVerifyReceipt(
            HybridEdgeOperationAdmissionSigningIdentityV3 identity,
            ReadOnlySpan<byte> canonicalReceipt)
    {
        // The unverified parse is used only to choose the server key; none of its other fields are
        // relied on.
        var preliminary = HybridEdgeOperationAdmissionKeyActivationReceiptV3.Parse(
            canonicalReceipt);
        using var serverKey = RequireServerKey(preliminary.ServerSigningKeyId);
        var receipt = HybridEdgeOperationAdmissionKeyActivationReceiptV3.ParseAndVerify(
            canonicalReceipt,
            serverKey);
        // A correctly signed receipt for another business, node, device or token is still
        // rejected.
        if (!MatchesIdentity(
                identity,
                receipt.BusinessId,
                receipt.NodeId,
                receipt.CloudBridgeDeviceId,
                receipt.BridgeTokenId))
            throw Unavailable("receipt_identity_mismatch");
        return receipt;
    }

    /// <summary>
    /// Ties the receipt, the stored state and the opened key together: the generations must match,
    /// the receipt's key id must equal both the stored id and the id computed from the key, and the
    /// receipt's SPKI hash must equal the SHA-256 of the key's exported public key.
    /// </summary>
    private static void RequireReceiptKeyBinding(
        HybridEdgeOperationAdmissionKeyActivationReceiptV3 receipt,
        ECDsa key,
        HybridEdgeOperationAdmissionKeyStateV3 state)
    {
        var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(key);
        var spki = key.ExportSubjectPublicKeyInfo();
        try
        {
            var spkiSha256 = Convert.ToHexStringLower(SHA256.HashData(spki));
            if (receipt.KeyGeneration != state.KeyGeneration ||
                !FixedTimeSha256Equals(receipt.KeyId, state.KeyId) ||
                !FixedTimeSha256Equals(receipt.KeyId, keyId) ||
                !FixedTimeSha256Equals(receipt.SubjectPublicKeyInfoSha256, spkiSha256))
                throw Unavailable("receipt_key_binding_mismatch");
        }
        finally
        {
            // The exported public key bytes are wiped even when the comparison throws.
            CryptographicOperations.ZeroMemory(spki);
        }
    }

    /// <summary>
    /// Creates a new persisted P-256 signing key whose name is the prefix, "g", the generation
    /// padded to 20 digits, a dot and 48 lowercase hex characters from 24 random bytes. For
    /// generation 3, the name begins "DraviLin.OperationAdmission.v3.g00000000000000000003.".
    /// Twenty digits cover every positive long, so names stay fixed width.
    /// </summary>
    private static ECDsa CreateDedicatedKey(long generation)
    {
        if (generation <= 0)
            throw Unavailable("key_generation_invalid");
        // 生成代表身份声明进容器名；即使进程读不到 marker，也能从 exact 名称恢复 old/new 归属。
        var name = $"{KeyNamePrefix}g{generation:D20}." +
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        // Off Windows the key is created through HybridEdgeNamedSigningKeyFileStore under the same
        // name, and the CNG policy checks below do not apply to it.
        if (!OperatingSystem.IsWindows())
            return HybridEdgeNamedSigningKeyFileStore.Create(name);
        // Creating a named CngKey persists it in the provider. ExportPolicy None blocks private
        // key export, while the public key can still be exported for key ids and SPKI hashes.
        var key = new ECDsaCng(CngKey.Create(
            CngAlgorithm.ECDsaP256,
            name,
            new CngKeyCreationParameters
            {
                Provider = Provider,
                ExportPolicy = CngExportPolicies.None,
                KeyCreationOptions = CngKeyCreationOptions.None,
                KeyUsage = CngKeyUsages.Signing,
            }))
        {
            HashAlgorithm = CngAlgorithm.Sha256,
        };
        // A key that fails the policy check has already been persisted under its name, so it is
        // deleted as well as disposed before the exception continues.
        try
        {
            RequireCngPolicy(key, generation, name);
            return key;
        }
        catch
        {
            TryDelete(key.Key);
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens the key named in the state and confirms both its CNG policy and that its computed key
    /// id equals the stored id; on any failure after opening, the key object is disposed.
    /// </summary>
    private static ECDsa OpenAndValidateKey(HybridEdgeOperationAdmissionKeyStateV3 state)
    {
        if (!OperatingSystem.IsWindows())
            return OpenStandInKey(state);
        // Checked first so that a missing key gives the cng_key_missing detail instead of a
        // generic provider failure.
        if (!CngKey.Exists(state.KeyName, Provider, CngKeyOpenOptions.None))
            throw Unavailable("cng_key_missing");
        var key = new ECDsaCng(CngKey.Open(state.KeyName, Provider, CngKeyOpenOptions.None))
        {
            HashAlgorithm = CngAlgorithm.Sha256,
        };
        try
        {
            RequireCngPolicy(key, state.KeyGeneration, state.KeyName);
            if (!FixedTimeSha256Equals(
                    EdgeBundleSignatureProtocolV1.ComputeKeyId(key),
                    state.KeyId))
                throw Unavailable("cng_key_id_mismatch");
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    private static void RequireCngPolicy(ECDsaCng key, long generation, string exactName)
    {
        // The name must match the stored name exactly and start with the prefix plus this
        // generation's padded segment, so a key moved to another generation's record fails. Names
        // built by CreateDedicatedKey never contain "tls", because the prefix has no such run and
        // the rest is digits, dots and hex.
        if (key.Key.Algorithm != CngAlgorithm.ECDsaP256 ||
            key.Key.ExportPolicy != CngExportPolicies.None ||
            key.Key.KeyUsage != CngKeyUsages.Signing ||
            !string.Equals(key.Key.KeyName, exactName, StringComparison.Ordinal) ||
            !exactName.StartsWith(KeyNamePrefix, StringComparison.Ordinal) ||
            !exactName.StartsWith($"{KeyNamePrefix}g{generation:D20}.", StringComparison.Ordinal) ||
            exactName.Contains("tls", StringComparison.OrdinalIgnoreCase))
            throw Unavailable("cng_key_policy_mismatch");
    }

    /// <summary>
    /// Compares all four identity fields; node ids use ordinal comparison, so differing case does
    /// not match.
    /// </summary>
    private static bool MatchesIdentity(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        int businessId,
        string nodeId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId) =>
        identity.BusinessId == businessId &&
        string.Equals(identity.NodeId, nodeId, StringComparison.Ordinal) &&
        identity.CloudBridgeDeviceId == cloudBridgeDeviceId &&
        identity.BridgeTokenId == bridgeTokenId;

    /// <summary>
    /// Compares two hex-encoded SHA-256 values. Both must be exactly 64 characters, and any non-hex
    /// character returns false. Hex decoding ignores case, so "AB…" equals "ab…". Only the final
    /// byte comparison is fixed-time; the length and format checks return early.
    /// </summary>
    private static bool FixedTimeSha256Equals(string left, string right)
    {
        if (left.Length != 64 ||
            right.Length != 64)
            return false;
        try
        {
            var leftBytes = Convert.FromHexString(left);
            var rightBytes = Convert.FromHexString(right);
            try
            {
                return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
            }
            finally
            {
                // The decoded bytes are wiped even when the comparison throws.
                CryptographicOperations.ZeroMemory(leftBytes);
                CryptographicOperations.ZeroMemory(rightBytes);
            }
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Outside Windows the key lives in the named key file stand-in; its name and key id are
    /// checked as the CNG policy checks them.
    /// </summary>
    private static ECDsa OpenStandInKey(HybridEdgeOperationAdmissionKeyStateV3 state)
    {
        if (!HybridEdgeNamedSigningKeyFileStore.Exists(state.KeyName))
            throw Unavailable("cng_key_missing");
        if (!state.KeyName.StartsWith($"{KeyNamePrefix}g{state.KeyGeneration:D20}.", StringComparison.Ordinal))
            throw Unavailable("cng_key_policy_mismatch");
        var key = HybridEdgeNamedSigningKeyFileStore.Open(state.KeyName);
        if (FixedTimeSha256Equals(EdgeBundleSignatureProtocolV1.ComputeKeyId(key), state.KeyId))
            return key;
        key.Dispose();
        throw Unavailable("cng_key_id_mismatch");
    }

    /// <summary>
    /// A null result from either branch makes the callers throw their key_name_missing detail
    /// before any state is written.
    /// </summary>
    private static string? KeyNameOf(ECDsa key) =>
        key is ECDsaCng cng ? cng.Key.KeyName : HybridEdgeNamedSigningKeyFileStore.NameOf(key);

    /// <summary>
    /// Deletes a key on a best-effort basis from finally and catch blocks. Only IOException from
    /// the file store and CryptographicException from CNG are swallowed, so cleanup does not
    /// replace the original exception with those kinds.
    /// </summary>
    private static void TryDelete(ECDsa key)
    {
        if (key is ECDsaCng cng)
        {
            TryDelete(cng.Key);
            return;
        }
        try { HybridEdgeNamedSigningKeyFileStore.Delete(key); }
        catch (IOException) { }
    }

    private static void TryDelete(CngKey key)
    {
        try { key.Delete(); }
        catch (CryptographicException) { }
    }

    /// <summary>
    /// ArgumentException here also covers ArgumentNullException and ArgumentOutOfRangeException;
    /// exception kinds not listed, such as InvalidOperationException, propagate unwrapped from
    /// every entry point.
    /// </summary>
    private static bool IsProviderFailure(Exception exception) =>
        exception is ArgumentException or
            InvalidDataException or
            CryptographicException or
            IOException or
            UnauthorizedAccessException or
            NotSupportedException;

    /// <summary>
    /// Builds the exception rather than throwing it, so call sites can use it in throw expressions
    /// such as the ?? operands above.
    /// </summary>
    private static HybridEdgeOperationAdmissionSigningKeyUnavailableException Unavailable(
        string detail,
        Exception? exception = null) =>
        new(UnrecoverableQuarantineReason, exception, detail);
}
