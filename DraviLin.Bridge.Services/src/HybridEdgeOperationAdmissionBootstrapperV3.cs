/*
 * Runs one activation attempt at a time behind a single-permit semaphore and turns the outcome
 * into a reason code. Null means the runtime gate is open; any other string is recorded by
 * readiness as the disabled reason. Signing-key, parse and cryptographic failures become reason
 * codes, while other exceptions propagate with readiness left as initializing. Saga preparation,
 * cloud acknowledgment, key activation and session binding are each skipped when already done, so
 * an attempt cut off midway resumes instead of starting over.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Activates V3 operation admission for the stored device session. An activation already stored
/// for this session, whose dedicated key still opens, opens the runtime gate again without the
/// cloud. Otherwise the dedicated key is registered through the registration saga: a cloud
/// challenge, the key's proof request (prepared before it is sent, so a lost answer is resent
/// byte for byte), the cloud's signed activation receipt (recorded as acknowledged), then the
/// key's activation, the activation store, the device session binding and the runtime gate.
/// Readiness reports the outcome.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionBootstrapperV3 : IHybridEdgeOperationAdmissionBootstrapperV3
{
    /// <summary>
    /// Source of the configuration that the parameterless overload reads on every call.
    /// </summary>
    private readonly ConfigurationService _configuration;
    /// <summary>
    /// Marked initializing at the start of each attempt, then ready or disabled at its end.
    /// </summary>
    private readonly HybridEdgeOperationAdmissionStartupReadinessV3 _readiness;
    private readonly IHybridEdgeOperationAdmissionActivationRecoveryReaderV3 _activations;
    private readonly IHybridEdgeOperationAdmissionDeviceSessionBindingStoreV3 _binding;
    private readonly IHybridEdgeOperationAdmissionRegistrationKeyProviderV3 _registrationKeys;
    private readonly IHybridEdgeOperationAdmissionSigningKeyProviderV3 _signingKeys;
    private readonly IHybridEdgeOperationAdmissionActivationPersisterV3 _persister;
    private readonly IHybridEdgeOperationAdmissionRuntimeActivatorV3 _runtime;
    private readonly IHybridEdgeOperationAdmissionRegistrationSagaStoreV3 _saga;
    private readonly HybridEdgeOperationAdmissionKeyRegistrationCloudClientV3 _cloud;
    private readonly ILogger<HybridEdgeOperationAdmissionBootstrapperV3> _logger;
    /// <summary>
    /// One permit: concurrent callers run one after another and never drive the saga for the same
    /// scope in parallel.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public HybridEdgeOperationAdmissionBootstrapperV3(
        ConfigurationService configuration,
        HybridEdgeOperationAdmissionStartupReadinessV3 readiness,
        IHybridEdgeOperationAdmissionActivationRecoveryReaderV3 activations,
        IHybridEdgeOperationAdmissionDeviceSessionBindingStoreV3 binding,
        IHybridEdgeOperationAdmissionRegistrationKeyProviderV3 registrationKeys,
        IHybridEdgeOperationAdmissionSigningKeyProviderV3 signingKeys,
        IHybridEdgeOperationAdmissionActivationPersisterV3 persister,
        IHybridEdgeOperationAdmissionRuntimeActivatorV3 runtime,
        IHybridEdgeOperationAdmissionRegistrationSagaStoreV3 saga,
        HybridEdgeOperationAdmissionKeyRegistrationCloudClientV3 cloud,
        ILogger<HybridEdgeOperationAdmissionBootstrapperV3> logger)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
        _activations = activations ?? throw new ArgumentNullException(nameof(activations));
        _binding = binding ?? throw new ArgumentNullException(nameof(binding));
        _registrationKeys = registrationKeys ?? throw new ArgumentNullException(nameof(registrationKeys));
        _signingKeys = signingKeys ?? throw new ArgumentNullException(nameof(signingKeys));
        _persister = persister ?? throw new ArgumentNullException(nameof(persister));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _saga = saga ?? throw new ArgumentNullException(nameof(saga));
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Reads the configuration at call time, so each attempt checks the latest device session.
    /// </summary>
    public Task<string?> EnsureActivatedOrGetDisabledReasonAsync(CancellationToken cancellationToken) =>
        EnsureActivatedOrGetDisabledReasonAsync(_configuration.GetConfiguration(), cancellationToken);

    public async Task<string?> EnsureActivatedOrGetDisabledReasonAsync(Configuration expected, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expected);
        // Waiting honors cancellation; the try starts after the wait, so Release runs only for an
        // acquired permit.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _readiness.MarkInitializing(expected);
            string? reason;
            try
            {
                // Any exception outside the two filtered groups, cancellation among them, leaves
                // after the finally releases the gate, with no MarkReady or MarkDisabled call.
                reason = await ActivateAsync(expected, cancellationToken).ConfigureAwait(false);
            }
            catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException exception)
            {
                _logger.LogWarning(exception, "The operation admission signing key is unavailable.");
                reason = "edge_v3_signing_key_unavailable";
            }
            catch (Exception exception) when (exception is InvalidDataException or CryptographicException
                or ArgumentException or JsonException or FormatException)
            {
                _logger.LogWarning(exception, "The operation admission registration is invalid.");
                reason = "edge_v3_registration_invalid";
            }

            if (reason is null)
            {
                _readiness.MarkReady();
                _logger.LogInformation("Hybrid Edge V3 operation admission is active.");
            }
            else
            {
                _readiness.MarkDisabled(reason);
            }

            return reason;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string?> ActivateAsync(Configuration expected, CancellationToken cancellationToken)
    {
        // Checked before the scope fields, so a pending resume is reported even when the scope is
        // also incomplete.
        if (expected.HybridEdge.SessionResumePending is not null)
        {
            return "edge_v3_session_resume_pending";
        }

        // `is not > 0` rejects a null or non-positive business id. The device id pattern both
        // rejects null and binds deviceId for later use. Each field checked here feeds the cloud
        // request.
        if (expected.BusinessId is not > 0 || expected.DeviceId is not { } deviceId || deviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(expected.DeviceToken) || string.IsNullOrWhiteSpace(expected.ApiUrl)
            || string.IsNullOrWhiteSpace(expected.LocalNode?.NodeId) || expected.DeviceSessionRevision <= 0)
        {
            return "edge_v3_registration_scope_missing";
        }

        // Fast path with no network call: a stored activation that still opens returns null at
        // once.
        var stored = await _activations.ReadActiveAsync(expected, cancellationToken).ConfigureAwait(false);
        if (stored is not null && await TryOpenAsync(expected, stored, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // The device name falls back to the machine name. The environment name is upper-cased
        // before the match, so Development and E2E match in any casing.
        var request = new HybridEdgeOperationAdmissionKeyRegistrationClientRequestV3(
            expected.BusinessId.Value,
            expected.DeviceToken,
            expected.ApiUrl,
            deviceId,
            expected.DeviceSessionRevision,
            // Plain HTTP to a loopback cloud only for a Development or E2E run.
            BridgeRuntimeEnvironment.GetEnvironmentName().ToUpperInvariant() is "DEVELOPMENT" or "E2E",
            expected.BusinessName ?? Environment.MachineName,
            Environment.MachineName,
            Environment.UserName,
            BridgeRuntimeVersion.Value,
            expected.LocalNode.NodeId);
        // The saga is stored under a scope derived from this request, so a later attempt for the
        // same scope picks up where an earlier one stopped.
        var scope = HybridEdgeOperationAdmissionRegistrationSagaScopeV3.From(request);
        var saga = await _saga.ReadAsync(scope, cancellationToken).ConfigureAwait(false);
        if (saga is null)
        {
            // Reached only when no saga exists; a refusal returns before anything is stored, so
            // the next attempt asks for a fresh challenge.
            var challengeAnswer = await _cloud.RequestChallengeAsync(request, cancellationToken).ConfigureAwait(false);
            if (challengeAnswer.DisabledReason is { } challengeRefusal)
            {
                return challengeRefusal;
            }

            // The cloud client builds results only through Signed and Disabled, so a null
            // DisabledReason means the bytes are set.
            var challengeBytes = challengeAnswer.SignedBytes!;
            var challenge = HybridEdgeOperationAdmissionKeyRegistrationChallengeV3.Parse(challengeBytes);
            // The challenge supplies the bridge token id of the signing identity, and the key
            // proof answers that challenge.
            var proof = await _registrationKeys.ProvisionRegistrationKeyAsync(
                    new HybridEdgeOperationAdmissionSigningIdentityV3(
                        request.BusinessId, request.NodeId, deviceId, challenge.BridgeTokenId),
                    challenge,
                    cancellationToken)
                .ConfigureAwait(false);
            // The proof is recorded before the first send. From here on, the bytes sent are the
            // saga's ExactRequestBytes, which a later attempt resends unchanged.
            saga = await _saga.PrepareAsync(
                    scope, challengeBytes, proof.GetCanonicalPayloadJsonUtf8(), proof.GetCanonicalJsonUtf8(), cancellationToken)
                .ConfigureAwait(false);
        }

        // An acknowledged saga already holds the receipt, so the cloud is not called again.
        if (!saga.IsCloudAcknowledged)
        {
            var registration = await _cloud.RegisterAsync(request, saga.ExactRequestBytes, cancellationToken).ConfigureAwait(false);
            if (registration.DisabledReason is { } refusal)
            {
                // A cloud that did not answer keeps the prepared request for the exact resend; a
                // refusal drops it, and the next attempt asks for a new challenge.
                if (!BridgeStartupSessionService.IsCloudWaitReason(refusal))
                {
                    await _saga.DiscardPreparedAsync(scope, saga.ExactRequestSha256, cancellationToken).ConfigureAwait(false);
                }

                _logger.LogWarning("The cloud did not register the operation admission key: {Reason}.", refusal);
                return refusal;
            }

            // The receipt is recorded against the request hash before the key is activated, so an
            // attempt that fails later resumes past this point without a second registration.
            saga = await _saga.RecordCloudAcknowledgedAsync(
                    scope, saga.ExactRequestSha256, registration.SignedBytes!, cancellationToken)
                .ConfigureAwait(false);
        }

        // ActivationReceiptBytes is set once the saga is acknowledged. The signing identity is
        // read from the registered proof request, not the configuration, so the key is activated
        // under exactly the ids the receipt answers.
        var receipt = saga.ActivationReceiptBytes!;
        var proofRequest = HybridEdgeOperationAdmissionKeyProofRequestV3.Parse(saga.ExactRequestBytes);
        var identity = new HybridEdgeOperationAdmissionSigningIdentityV3(
            proofRequest.BusinessId, proofRequest.NodeId, proofRequest.CloudBridgeDeviceId, proofRequest.BridgeTokenId);
        // Skipped when the key already holds a receipt with the same activation payload hash, as
        // after an attempt that stopped between key activation and persistence.
        if (!await IsKeyActivatedWithAsync(identity, receipt, cancellationToken).ConfigureAwait(false))
        {
            await _registrationKeys.ActivateAsync(identity, receipt, cancellationToken).ConfigureAwait(false);
        }

        var state = await _persister.PersistAsync(saga.ExactRequestBytes, receipt, cancellationToken).ConfigureAwait(false);
        // Either the session is already bound to this state or the binding is written now; if
        // neither holds, the device session no longer matches and the gate stays shut.
        if (!_binding.IsExactlyBound(expected, state) && !_binding.TryPersistExactBinding(expected, state))
        {
            return "edge_v3_device_session_changed";
        }

        _runtime.Activate(state);
        // Completion is the last step, after the gate is open; if it throws, the exception
        // propagates with Activate already done and readiness not marked ready.
        await _saga.CompleteAsync(scope, saga.ActivationReceiptSha256!, cancellationToken).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Opens the gate for a stored activation when its dedicated key still opens with that exact
    /// receipt and the device session is (or can be) bound to it; false sends the caller to a new
    /// registration.
    /// </summary>
    private async Task<bool> TryOpenAsync(
        Configuration expected,
        HybridEdgeOperationAdmissionActivationStateV3 stored,
        CancellationToken cancellationToken)
    {
        // Rebuilt from the stored state, so the key lookup uses the ids the stored receipt
        // answers.
        var identity = new HybridEdgeOperationAdmissionSigningIdentityV3(
            stored.BusinessId, stored.NodeId, stored.CloudBridgeDeviceId, stored.BridgeTokenId);
        // The receipt bytes are copied into an array for the key check. The binding is tried only
        // when the key check passes, because || stops at the first true operand.
        if (!await IsKeyActivatedWithAsync(identity, stored.ActivationReceiptBytes.AsSpan().ToArray(), cancellationToken)
                .ConfigureAwait(false)
            || (!_binding.IsExactlyBound(expected, stored) && !_binding.TryPersistExactBinding(expected, stored)))
        {
            return false;
        }

        _runtime.Activate(stored);
        return true;
    }

    private async Task<bool> IsKeyActivatedWithAsync(
        HybridEdgeOperationAdmissionSigningIdentityV3 identity,
        byte[] receipt,
        CancellationToken cancellationToken)
    {
        // An unavailable signing key counts as not activated: the stored-activation path falls
        // back to registration, and the saga path goes on to activate the key. A receipt that
        // fails to parse still throws to the caller.
        try
        {
            using var lease = await _signingKeys.AcquireAsync(identity, cancellationToken).ConfigureAwait(false);
            // Compares only activation payload hashes: the lease's receipt against the given
            // receipt, parsed without verification. Example: a key activated with an earlier
            // receipt has a different payload hash, so this returns false.
            return lease.ActivationReceipt is { } activated
                && string.Equals(activated.ActivationPayloadSha256,
                    HybridEdgeOperationAdmissionKeyActivationReceiptV3.Parse(receipt).ActivationPayloadSha256,
                    StringComparison.Ordinal);
        }
        catch (HybridEdgeOperationAdmissionSigningKeyUnavailableException)
        {
            return false;
        }
    }
}
