using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Owns at most one active arm at a time. An arm must be placed before the matching response is
/// observed; an observation that arrives with no live arm returns false.
/// </summary>
internal sealed class HybridEdgeS2LiveFaultControl : IDisposable
{
    /// <summary>
    /// Must be exactly "1" (ordinal comparison) for the environment-built instance to be enabled.
    /// </summary>
    internal const string FeatureEnvironmentVariable =
        "RENBEVEX_S2_LIVE_CONTROL_ENABLED";
    /// <summary>
    /// The nonce read from here is the secret that every HTTP request and every Arm call must
    /// present.
    /// </summary>
    internal const string AdminNonceEnvironmentVariable =
        "RENBEVEX_S2_LIVE_CONTROL_ADMIN_NONCE";
    internal const string ControlDirectoryEnvironmentVariable =
        "RENBEVEX_S2_LIVE_CONTROL_DIRECTORY";
    internal const string ReceiptSchemaVersion =
        "renbevex-s2-live-control-bridge-receipt-v1";
    internal const string ArmLifetimeBridgeProcess = "bridge_process";
    internal const string EndpointSchemaVersion =
        "renbevex-s2-live-control-endpoint-v1";
    internal const string ArmSchemaVersion =
        "renbevex-s2-live-control-arm-v1";
    internal const string StageAfterCloudResponseBeforeLocalAck =
        "after_cloud_response_before_durable_local_ack";
    /// <summary>
    /// Arming is accepted only on POST to this exact path, compared ordinally; any query string is
    /// removed first.
    /// </summary>
    internal const string ArmPath = "/s2/live-fault/arm";
    internal const string StatusPath = "/s2/live-fault/status";
    /// <summary>
    /// Header names are matched case-insensitively by the request parser's dictionary.
    /// </summary>
    internal const string AdminNonceHeader = "X-RenbeVex-S2-Admin-Nonce";
    /// <summary>
    /// Arms live from 1 to 120 seconds; Arm rejects any TTL outside that range.
    /// </summary>
    internal const int MaximumTtlSeconds = 120;
    /// <summary>
    /// Caps both the declared Content-Length and the body size ParseArmRequest will accept.
    /// </summary>
    internal const int MaximumHttpBodyBytes = 16 * 1024;
    internal const string EndpointDescriptorFileName =
        "s2-live-control-endpoint.json";

    /// <summary>
    /// Request head (request line plus headers plus blank line) is read byte by byte up to this
    /// many bytes; a longer head is rejected.
    /// </summary>
    private const int MaximumHeaderBytes = 8 * 1024;
    private const int MaximumNonceLength = 256;
    /// <summary>
    /// Receipt names are built from two hash values; a name longer than this makes PersistReceipt
    /// throw before any file is created.
    /// </summary>
    private const int MaximumReceiptFileNameLength = 180;
    /// <summary>
    /// One environment-built instance per process, created by the first caller.
    /// CreateFromEnvironmentCore catches its own failures, so the Lazy never caches an exception.
    /// </summary>
    private static readonly Lazy<HybridEdgeS2LiveFaultControl> EnvironmentInstance = new(
        CreateFromEnvironmentCore,
        LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// Shared by receipts, the endpoint descriptor and every HTTP response body: camelCase names,
    /// null members omitted, indented output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
    /// <summary>
    /// Reference token stamped on every observation built by CreateVerifiedObservation;
    /// TrySuppressVerifiedResponse returns false for any observation that carries a different
    /// Authority.
    /// </summary>
    private static readonly object ObservationAuthority = new();
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Empty means disabled (see IsEnabled); otherwise it holds a value that passed ValidateNonce.
    /// </summary>
    private readonly string _adminNonce;
    private readonly string _controlDirectory;
    private readonly ProcessIdentity _processIdentity;
    private readonly S2LiveFaultControlEndpoint? _endpoint;
    /// <summary>
    /// Guards _armed and _lastReceiptPath, which are read and written from both the accept loop and
    /// dispatch threads.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null when idle. It is cleared lazily by DropExpiredArmLocked on each access, or when an
    /// observation consumes it.
    /// </summary>
    private ArmedControl? _armed;
    private string _lastReceiptPath = string.Empty;

    private HybridEdgeS2LiveFaultControl(
        TimeProvider timeProvider,
        string adminNonce,
        string controlDirectory,
        bool startEndpoint)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(
            nameof(timeProvider));
        // An empty nonce builds a disabled instance without validation; a non-empty one must pass
        // ValidateNonce or construction throws.
        _adminNonce = string.IsNullOrEmpty(adminNonce)
            ? string.Empty
            : ValidateNonce(adminNonce);
        // Runs even for disabled instances, so the directory argument must still be non-blank and
        // resolve to a fully qualified path.
        _controlDirectory = ResolveControlDirectory(controlDirectory);
        _processIdentity = ProcessIdentity.Capture();
        if (IsEnabled)
        {
            // The directory is created only when enabled, so a disabled instance leaves no trace
            // on disk.
            Directory.CreateDirectory(_controlDirectory);
        }

        if (IsEnabled && startEndpoint)
        {
            // The listener must exist before the descriptor is written, because the descriptor
            // records its bound URI and port.
            _endpoint = new S2LiveFaultControlEndpoint(this);
            WriteEndpointDescriptor(_endpoint.Endpoint);
        }
    }

    internal static HybridEdgeS2LiveFaultControl CreateFromEnvironment() =>
        EnvironmentInstance.Value;

    private static HybridEdgeS2LiveFaultControl CreateFromEnvironmentCore()
    {
        var enabled = Environment.GetEnvironmentVariable(
            FeatureEnvironmentVariable);
        var nonce = Environment.GetEnvironmentVariable(
            AdminNonceEnvironmentVariable);
        // Any value other than "1", or a blank nonce, silently yields a disabled control rather
        // than an error.
        if (!string.Equals(enabled, "1", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(nonce))
        {
            return Disabled();
        }

        try
        {
            var directory = Environment.GetEnvironmentVariable(
                ControlDirectoryEnvironmentVariable);
            // Without an explicit directory, a "s2-live-control" folder under the bridge data
            // directory is used; an explicit value is only trimmed here and resolved in the
            // constructor.
            var resolvedDirectory = string.IsNullOrWhiteSpace(directory)
                ? Path.Combine(
                    BridgeRuntimeEnvironment.ResolveDataDirectoryFromEnvironment(),
                    "s2-live-control")
                : directory.Trim();
            return new HybridEdgeS2LiveFaultControl(
                TimeProvider.System,
                nonce,
                resolvedDirectory,
                startEndpoint: true);
        }
        catch
        {
            return Disabled();
        }
    }

    /// <summary>
    /// Builds an instance that can arm and write receipts but starts no listener and writes no
    /// descriptor file.
    /// </summary>
    internal static HybridEdgeS2LiveFaultControl CreateForTesting(
        TimeProvider timeProvider,
        string adminNonce,
        string controlDirectory) => new(
            timeProvider,
            adminNonce,
            controlDirectory,
            startEndpoint: false);

    internal static HybridEdgeS2LiveFaultControl CreateForTestingWithEndpoint(
        TimeProvider timeProvider,
        string adminNonce,
        string controlDirectory) => new(
            timeProvider,
            adminNonce,
            controlDirectory,
            startEndpoint: true);

    /// <summary>
    /// Builds an observation that carries the private authority token, so tests can drive the
    /// observation overload directly.
    /// </summary>
    internal S2LiveCloudResponseObservation CreateTestingObservation(
        string operationId,
        string idempotencyKeySha256,
        string attemptId,
        string requestSha256,
        string responseSha256,
        HybridEdgeCommandDispatchResponseDispositionV2 disposition,
        string? cloudReceiptId,
        string? serverWatermark) =>
        CreateVerifiedObservation(
            operationId, idempotencyKeySha256, attemptId, requestSha256,
            responseSha256, disposition, cloudReceiptId, serverWatermark);

    /// <summary>
    /// Enablement depends only on whether a nonce was kept; the feature flag is checked only at
    /// environment construction.
    /// </summary>
    internal bool IsEnabled => _adminNonce.Length != 0;
    internal string? EndpointUri => _endpoint?.Endpoint.ToString();
    internal string ControlDirectory => _controlDirectory;
    internal string EndpointDescriptorPath => Path.Combine(
        _controlDirectory,
        EndpointDescriptorFileName);

    public void Dispose() => _endpoint?.Dispose();

    /// <summary>
    /// Validates every argument, recomputes the fingerprint and checks the nonce, then installs the
    /// arm under the lock. It throws on every failure; the HTTP handler maps these exceptions to
    /// 400 or 403.
    /// </summary>
    internal S2LiveFaultArmResult Arm(
        string controlRequestId,
        string operationId,
        string idempotencyKeySha256,
        string operationIdempotencyFingerprintSha256,
        string stage,
        int ttlSeconds,
        string adminNonce)
    {
        if (!IsEnabled)
        {
            throw new InvalidOperationException(
                "The S2 live control is disabled.");
        }

        // Argument checks run before the nonce check. A malformed request is therefore reported as
        // an argument error, even when the nonce is also wrong.
        ValidateCanonicalUuid(controlRequestId, nameof(controlRequestId));
        ValidateCanonicalUuid(operationId, nameof(operationId));
        ValidateSha256(idempotencyKeySha256, nameof(idempotencyKeySha256));
        ValidateSha256(
            operationIdempotencyFingerprintSha256,
            nameof(operationIdempotencyFingerprintSha256));
        if (!string.Equals(stage, StageAfterCloudResponseBeforeLocalAck, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The S2 live control stage is unsupported.",
                nameof(stage));
        }

        // Example: ttlSeconds 0 and 121 both throw; 1 and 120 are accepted.
        if (ttlSeconds is <= 0 or > MaximumTtlSeconds)
        {
            throw new ArgumentOutOfRangeException(nameof(ttlSeconds));
        }

        // The caller's fingerprint must equal the hash of the canonical JSON built from
        // operationId and idempotencyKeySha256. This means a client has to compute it with the
        // same layout as ComputeOperationIdempotencyFingerprint.
        var expectedFingerprint = ComputeOperationIdempotencyFingerprint(
            operationId,
            idempotencyKeySha256);
        if (!FixedTimeEqualsSha256(
                expectedFingerprint,
                operationIdempotencyFingerprintSha256))
        {
            throw new ArgumentException(
                "The operation/idempotency fingerprint is not exact.",
                nameof(operationIdempotencyFingerprintSha256));
        }

        RequireAdminNonce(adminNonce);
        var now = UtcNow();
        // Example: armed at 10:00:00 with TTL 30 gives 10:00:30. From that instant on,
        // DropExpiredArmLocked treats the arm as gone, because it uses <=.
        var expiresAt = now.AddSeconds(ttlSeconds);
        lock (_gate)
        {
            // Expiry is cleared first so that a lapsed arm does not block a new one.
            DropExpiredArmLocked(now);
            if (_armed is not null)
            {
                // Only one arm may be active. A second Arm call before the first is consumed or
                // expires throws, and the endpoint turns that into 400 invalid_arm.
                throw new InvalidOperationException(
                    "An S2 live fault arm is already active.");
            }

            _armed = new ArmedControl(
                controlRequestId,
                operationId,
                idempotencyKeySha256,
                operationIdempotencyFingerprintSha256,
                stage,
                now,
                expiresAt);
        }

        return new S2LiveFaultArmResult(
            controlRequestId,
            operationId,
            operationIdempotencyFingerprintSha256,
            now,
            expiresAt);
    }

    /// <summary>
    /// Parses the claim's stored request body only when enabled, hashes the idempotency key it
    /// contains, and passes the result to the string-based overload.
    /// </summary>
    internal bool TrySuppressVerifiedResponse(
        HybridEdgeCommandDispatchClaimV2 claim,
        HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(response);
        if (!IsEnabled)
        {
            return false;
        }

        var request = HybridEdgeCommandDispatchRequestV3.Parse(
            claim.RequestBody.AsSpan());
        var idempotencyKeySha256 = ComputeIdempotencyKeySha256(
            request.Envelope.Command.IdempotencyKey);
        return TrySuppressVerifiedResponse(
            claim.OperationId,
            idempotencyKeySha256,
            claim.Handle.AttemptId,
            claim.RequestSha256,
            response);
    }

    /// <summary>
    /// Validation runs even on a disabled instance and throws on malformed ids or hashes. With no
    /// arm present, the observation overload then returns false.
    /// </summary>
    internal bool TrySuppressVerifiedResponse(
        string operationId,
        string idempotencyKeySha256,
        string attemptId,
        string requestSha256,
        HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        ArgumentNullException.ThrowIfNull(response);
        ValidateCanonicalUuid(operationId, nameof(operationId));
        ValidateCanonicalUuid(attemptId, nameof(attemptId));
        ValidateSha256(idempotencyKeySha256, nameof(idempotencyKeySha256));
        ValidateSha256(requestSha256, nameof(requestSha256));
        // A response that belongs to another operation, attempt or request body returns false
        // before any arm lookup.
        if (!string.Equals(response.OperationId, operationId, StringComparison.Ordinal)
            || !string.Equals(response.AttemptId, attemptId, StringComparison.Ordinal)
            || !FixedTimeEqualsSha256(response.RequestSha256, requestSha256))
        {
            return false;
        }

        return TrySuppressVerifiedResponse(CreateVerifiedObservation(
            operationId,
            idempotencyKeySha256,
            attemptId,
            requestSha256,
            response.ResponseSha256,
            response.Disposition,
            response.CloudReceiptId,
            response.ServerWatermark));
    }

    private static S2LiveCloudResponseObservation CreateVerifiedObservation(
        string operationId,
        string idempotencyKeySha256,
        string attemptId,
        string requestSha256,
        string responseSha256,
        HybridEdgeCommandDispatchResponseDispositionV2 disposition,
        string? cloudReceiptId,
        string? serverWatermark) => new(
            operationId,
            idempotencyKeySha256,
            attemptId,
            requestSha256,
            responseSha256,
            disposition,
            cloudReceiptId,
            serverWatermark,
            ObservationAuthority);

    /// <summary>
    /// The only path that consumes an arm. Matching and clearing happen inside the lock, so two
    /// concurrent observations cannot both win the same arm.
    /// </summary>
    internal bool TrySuppressVerifiedResponse(
        S2LiveCloudResponseObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // The reference check rejects observations that did not come from
        // CreateVerifiedObservation.
        if (observation.Authority != ObservationAuthority)
        {
            return false;
        }

        ValidateCanonicalUuid(observation.OperationId, "observation");
        ValidateCanonicalUuid(observation.AttemptId, "observation");
        ValidateSha256(observation.IdempotencyKeySha256, "observation");
        ValidateSha256(observation.RequestSha256, "observation");
        ValidateSha256(observation.ResponseSha256, "observation");
        // A numeric value outside the enum throws, rather than quietly returning false.
        if (!Enum.IsDefined(
                typeof(HybridEdgeCommandDispatchResponseDispositionV2),
                observation.Disposition))
        {
            throw new ArgumentOutOfRangeException(nameof(observation));
        }
        // Only applied or replayed responses can trigger the fault. Deferred, conflict and
        // rejected responses always return false here.
        if (observation.Disposition is not (
            HybridEdgeCommandDispatchResponseDispositionV2.Applied
            or HybridEdgeCommandDispatchResponseDispositionV2.Replayed))
        {
            return false;
        }

        var fingerprint = ComputeOperationIdempotencyFingerprint(
            observation.OperationId,
            observation.IdempotencyKeySha256);
        var observedAtUtc = UtcNow();
        ArmedControl? armed;
        // Expiry is checked against the same timestamp that the receipt records as the observation
        // time.
        lock (_gate)
        {
            DropExpiredArmLocked(observedAtUtc);
            armed = _armed;
            // All three must match: operation id ordinally, and both the key hash and the
            // recomputed fingerprint in fixed time against the stored arm.
            if (armed is null
                || !string.Equals(
                    armed.OperationId,
                    observation.OperationId,
                    StringComparison.Ordinal)
                || !FixedTimeEqualsSha256(
                    armed.IdempotencyKeySha256,
                    observation.IdempotencyKeySha256)
                || !FixedTimeEqualsSha256(
                    armed.OperationIdempotencyFingerprintSha256,
                    fingerprint))
            {
                return false;
            }

            // The arm is cleared before the receipt is written. If PersistReceipt throws, the arm
            // stays consumed and the exception reaches the caller.
            _armed = null;
        }

        // The receipt combines the arm's details, the observed response hashes and disposition,
        // and this process's identity.
        var receipt = S2LiveControlReceipt.Create(
            armed.ControlRequestId,
            armed.IdempotencyKeySha256,
            armed.Stage,
            armed.ArmedAtUtc,
            armed.ExpiresAtUtc,
            fingerprint,
            observation.AttemptId,
            observation.RequestSha256,
            observedAtUtc,
            observation.ResponseSha256,
            observation.Disposition,
            observation.CloudReceiptId,
            observation.ServerWatermark,
            _processIdentity);
        PersistReceipt(receipt);
        return true;
    }

    /// <summary>
    /// Builds an observation for the local current-payment path from the claim, the response and
    /// the canonical request and response bytes. It returns false rather than throwing on every
    /// mismatch or gap it checks.
    /// </summary>
    internal bool TrySuppressVerifiedLocalCurrentPaymentResponse(
        HybridEdgeLocalCurrentPaymentDispatchClaimV1 claim,
        HybridEdgeLocalCurrentPaymentIngestResponseV1 response,
        ReadOnlySpan<byte> canonicalRequestBody,
        ReadOnlySpan<byte> canonicalResponseBody)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(response);
        // If either body is empty, or the claim and response disagree on operation id or
        // idempotency key, no arm is looked up.
        if (!IsEnabled || canonicalRequestBody.IsEmpty || canonicalResponseBody.IsEmpty
            || !string.Equals(
                claim.OperationId,
                response.OperationId,
                StringComparison.Ordinal)
            || !string.Equals(
                claim.IdempotencyKey,
                response.IdempotencyKey,
                StringComparison.Ordinal))
        {
            return false;
        }

        // Maps the wire strings to the dispatch enum; "rejected" maps to PermanentlyRejected and
        // any other unknown string to null.
        var disposition = response.Disposition switch
        {
            "applied" =>
                HybridEdgeCommandDispatchResponseDispositionV2.Applied,
            "replayed" =>
                HybridEdgeCommandDispatchResponseDispositionV2.Replayed,
            "deferred" =>
                HybridEdgeCommandDispatchResponseDispositionV2.Deferred,
            "conflict" =>
                HybridEdgeCommandDispatchResponseDispositionV2.Conflict,
            "rejected" =>
                HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected,
            _ => (HybridEdgeCommandDispatchResponseDispositionV2?)null
        };
        // An unrecognised disposition string returns false instead of throwing.
        if (!disposition.HasValue)
        {
            return false;
        }
        // This reads as (disposition is Applied or Replayed) && !evidence. Applied and replayed
        // responses therefore also need the sender's verified cloud evidence before they go any
        // further.
        if (disposition is HybridEdgeCommandDispatchResponseDispositionV2.Applied
                or HybridEdgeCommandDispatchResponseDispositionV2.Replayed
            && !HybridEdgeLocalCurrentPaymentCloudSenderV1
                .HasVerifiedCloudAppliedOrReplayedEvidence(claim, response))
        {
            return false;
        }

        // The request and response hashes here are taken over the canonical bytes supplied by the
        // caller. The watermark is the cloud receipt's resulting order revision as invariant text;
        // both it and the receipt id are null when no cloud receipt is present.
        return TrySuppressVerifiedResponse(CreateVerifiedObservation(
            claim.OperationId,
            ComputeIdempotencyKeySha256(claim.IdempotencyKey),
            claim.AttemptId,
            ComputeSha256(canonicalRequestBody),
            ComputeSha256(canonicalResponseBody),
            disposition.Value,
            response.CloudReceipt?.ReceiptId,
            response.CloudReceipt?.ResultingOrderRevision.ToString(
                CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Serves the status route. The endpoint string is null when no listener was started, and the
    /// last receipt path is empty until a receipt is written.
    /// </summary>
    internal S2LiveFaultControlStatus GetStatus()
    {
        var now = UtcNow();
        lock (_gate)
        {
            DropExpiredArmLocked(now);
            if (_armed is null)
            {
                // Disabled instances and idle enabled instances take this branch; Enabled tells
                // them apart.
                return S2LiveFaultControlStatus.DisabledOrIdle(
                    IsEnabled,
                    _processIdentity,
                    _endpoint?.Endpoint.ToString()!,
                    _lastReceiptPath);
            }

            return new S2LiveFaultControlStatus(
                Enabled: IsEnabled,
                State: "armed",
                Process: _processIdentity,
                Endpoint: _endpoint?.Endpoint.ToString()!,
                OperationIdempotencyFingerprintSha256:
                    _armed.OperationIdempotencyFingerprintSha256,
                Stage: _armed.Stage,
                ArmedAtUtc: _armed.ArmedAtUtc,
                ExpiresAtUtc: _armed.ExpiresAtUtc,
                LastReceiptPath: _lastReceiptPath);
        }
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the key's UTF-8 bytes and zeroes the temporary byte
    /// copy. A null or whitespace key throws.
    /// </summary>
    internal static string ComputeIdempotencyKeySha256(
        string idempotencyKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        var bytes = Encoding.UTF8.GetBytes(idempotencyKey);
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Hashes a compact JSON object with a fixed domain string, version 1, the operation id and the
    /// key hash, written in that order. Changing any name, value or order changes every
    /// fingerprint, so arm clients and this code must agree.
    /// </summary>
    internal static string ComputeOperationIdempotencyFingerprint(
        string operationId,
        string idempotencyKeySha256)
    {
        ValidateCanonicalUuid(operationId, nameof(operationId));
        ValidateSha256(idempotencyKeySha256, nameof(idempotencyKeySha256));
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString(
                "fingerprintDomain",
                "DraviLin.S2.LiveFault.OperationIdempotency.v1");
            writer.WriteNumber("fingerprintVersion", 1);
            writer.WriteString("operationId", operationId);
            writer.WriteString("idempotencyKeySha256", idempotencyKeySha256);
            writer.WriteEndObject();
        }

        var bytes = stream.ToArray();
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// The empty nonce makes this instance disabled, so the temp path is resolved but never created
    /// and no listener starts.
    /// </summary>
    private static HybridEdgeS2LiveFaultControl Disabled() => new(
        TimeProvider.System,
        string.Empty,
        Path.Combine(
            Path.GetTempPath(),
            "DraviLin",
            "s2-live-control-disabled"),
        startEndpoint: false);

    /// <summary>
    /// Compares the UTF-8 bytes in fixed time and throws UnauthorizedAccessException on mismatch. A
    /// malformed nonce fails earlier in ValidateNonce with ArgumentException instead.
    /// </summary>
    private void RequireAdminNonce(string providedNonce)
    {
        var normalizedNonce = ValidateNonce(providedNonce);
        var expectedBytes = Encoding.UTF8.GetBytes(_adminNonce);
        var providedBytes = Encoding.UTF8.GetBytes(normalizedNonce);
        try
        {
            // FixedTimeEquals returns false when the lengths differ, so a nonce of a different
            // length is rejected too.
            if (!CryptographicOperations.FixedTimeEquals(
                    expectedBytes,
                    providedBytes))
            {
                throw new UnauthorizedAccessException(
                    "The S2 live control administrator nonce is invalid.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expectedBytes);
            CryptographicOperations.ZeroMemory(providedBytes);
        }
    }

    /// <summary>
    /// Rejects blank nonces, nonces over 256 characters, and any nonce that HasSafeCredentialFormat
    /// refuses; otherwise returns it unchanged.
    /// </summary>
    private static string ValidateNonce(string nonce)
    {
        if (string.IsNullOrWhiteSpace(nonce)
            || nonce.Length > MaximumNonceLength
            || !HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                nonce,
                MaximumNonceLength))
        {
            throw new ArgumentException(
                "The S2 live control administrator nonce is invalid.",
                nameof(nonce));
        }

        return nonce;
    }

    private static string ResolveControlDirectory(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        // The trimmed input is made absolute against the current directory before the
        // fully-qualified and 4096-character checks.
        var fullPath = Path.GetFullPath(directory.Trim());
        if (!Path.IsPathFullyQualified(fullPath) || fullPath.Length > 4096)
        {
            throw new ArgumentException(
                "The S2 live control directory path is invalid.",
                nameof(directory));
        }

        return fullPath;
    }

    /// <summary>
    /// Writes the receipt to a unique temporary file, flushes it to disk, then renames it into
    /// place. Readers of the control directory therefore see either no receipt or a complete one.
    /// </summary>
    private void PersistReceipt(S2LiveControlReceipt receipt)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(receipt, JsonOptions);
        // The name is derived from the two hash values in the receipt, so the same control request
        // and attempt always produce the same file name.
        var fileName =
            $"s2-live-control-{receipt.ControlRequestIdSha256}-{receipt.AttemptIdSha256}.json";
        if (fileName.Length > MaximumReceiptFileNameLength)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new InvalidDataException(
                "The S2 live control receipt file name is invalid.");
        }

        var path = Path.Combine(_controlDirectory, fileName);
        var temporaryPath = $"{path}.tmp-{Guid.NewGuid():N}";
        try
        {
            // CreateNew makes the write fail rather than reuse a temporary file that somehow
            // already exists.
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 4096,
                       FileOptions.SequentialScan))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            // overwrite: false means an existing receipt with the same name makes Move throw. The
            // temporary file is then deleted and the error propagates to the caller.
            File.Move(temporaryPath, path, overwrite: false);
            lock (_gate)
            {
                // The path is recorded only after the rename succeeds, so status never points at a
                // file that is not there.
                _lastReceiptPath = path;
            }
        }
        catch
        {
            TryDeleteTemporaryFile(temporaryPath);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Publishes the endpoint URI, the process identity and the SHA-256 of the admin nonce, never
    /// the nonce itself, using the same temporary-file-then-rename sequence as receipts.
    /// </summary>
    private void WriteEndpointDescriptor(string endpoint)
    {
        var descriptor = new S2LiveControlEndpointDescriptor(
            EndpointSchemaVersion,
            endpoint,
            _processIdentity,
            ComputeSha256(_adminNonce),
            UtcNow());
        var bytes = JsonSerializer.SerializeToUtf8Bytes(descriptor, JsonOptions);
        var path = EndpointDescriptorPath;
        var temporaryPath = $"{path}.tmp-{Guid.NewGuid():N}";
        try
        {
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 2048,
                       FileOptions.SequentialScan))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            // overwrite: true lets a newly started instance replace the descriptor left by an
            // earlier one in the same directory.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch
        {
            TryDeleteTemporaryFile(temporaryPath);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Normalises to a zero offset so that stored arm times and receipt times compare consistently
    /// whatever the TimeProvider returns.
    /// </summary>
    private DateTimeOffset UtcNow() => _timeProvider.GetUtcNow().ToUniversalTime();

    /// <summary>
    /// Must be called with _gate held. It only clears; it never extends or replaces an arm.
    /// </summary>
    private void DropExpiredArmLocked(DateTimeOffset nowUtc)
    {
        if (_armed is not null && _armed.ExpiresAtUtc <= nowUtc)
        {
            _armed = null;
        }
    }

    private static void ValidateCanonicalUuid(
        string value,
        string parameterName)
    {
        // TryParseExact with "D" accepts either letter case, but the round-trip comparison with
        // the lowercase formatted value rejects uppercase, braces and surrounding spaces. A null
        // value fails the parse and also throws.
        if (!Guid.TryParseExact(value, "D", out var guid)
            || !string.Equals(guid.ToString("D"), value, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The value must be a canonical UUID.",
                parameterName);
        }
    }

    private static void ValidateSha256(
        string value,
        string parameterName)
    {
        // Requires exactly 64 characters, each in 0-9 or a-f. Uppercase hex and any prefix are
        // rejected.
        if (value is null
            || value.Length != 64
            || !string.Equals(value, value.ToLowerInvariant(), StringComparison.Ordinal)
            || value.Any(character => character is not (
                (>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw new ArgumentException(
                "The value must be a lowercase SHA-256 digest.",
                parameterName);
        }
    }

    /// <summary>
    /// Unequal lengths return false early; equal-length strings are compared byte by byte in fixed
    /// time, and the temporary copies are zeroed.
    /// </summary>
    private static bool FixedTimeEqualsSha256(string left, string right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }

        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                leftBytes,
                rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    private static string ComputeSha256(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Hashes the bytes in place without the zeroing step, because no copy is made here.
    /// </summary>
    private static string ComputeSha256(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Errors are swallowed so that the caller's rethrow carries the original failure.
    /// </summary>
    private static void TryDeleteTemporaryFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Preserve the original write/commit failure.
        }
    }

    /// <summary>
    /// A null address, such as a RemoteEndPoint that is not an IPEndPoint, counts as not loopback.
    /// </summary>
    private static bool IsLoopback(IPAddress? address) =>
        address is not null && IPAddress.IsLoopback(address);

    /// <summary>
    /// Snapshot of an accepted Arm call; the fields are compared against observations and copied
    /// into the receipt.
    /// </summary>
    private sealed record ArmedControl(
        string ControlRequestId,
        string OperationId,
        string IdempotencyKeySha256,
        string OperationIdempotencyFingerprintSha256,
        string Stage,
        DateTimeOffset ArmedAtUtc,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Identifies the bridge process in receipts, the descriptor and status. Paths and SIDs are
    /// stored only as SHA-256 hashes.
    /// </summary>
    private sealed record ProcessIdentity(
        int ProcessId,
        string ProcessStartTimeUtcTicks,
        string ExecutablePathSha256,
        string? OwnerSidSha256)
    {
        /// <summary>
        /// If the current process cannot be obtained, a placeholder identity is returned rather
        /// than throwing; the Process object is disposed after use.
        /// </summary>
        internal static ProcessIdentity Capture()
        {
            Process? process = null;
            try
            {
                process = Process.GetCurrentProcess();
            }
            catch
            {
                return Unavailable();
            }

            using (process)
            {
                return Capture(process);
            }
        }

        private static ProcessIdentity Capture(Process process)
        {
            string? executablePath = null;
            try
            {
                // MainModule access can throw or give null; both lead to the hash of
                // "unavailable".
                executablePath = process.MainModule?.FileName;
            }
            catch
            {
            }

            var executableHash = string.IsNullOrWhiteSpace(executablePath)
                ? ComputeSha256("unavailable")
                : ComputeSha256(executablePath);
            string startTicks;
            try
            {
                // Falls back to the current time's ticks when the start time cannot be read, so
                // this field is then only approximate.
                startTicks = process.StartTime.ToUniversalTime().Ticks
                    .ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                startTicks = DateTimeOffset.UtcNow.Ticks.ToString(
                    CultureInfo.InvariantCulture);
            }

            string? ownerSid = null;
            try
            {
                // WindowsIdentity is Windows-only; on other platforms the call throws, which
                // leaves the owner hash null.
                ownerSid = WindowsIdentity.GetCurrent().User?.Value;
            }
            catch
            {
                // A missing SID is reported as absent rather than fabricated.
            }

            var processId = 0;
            try
            {
                // A process id that cannot be read is reported as 0.
                processId = process.Id;
            }
            catch
            {
            }

            return new ProcessIdentity(
                processId,
                startTicks,
                executableHash,
                string.IsNullOrWhiteSpace(ownerSid) ? null : ComputeSha256(ownerSid));
        }

        private static ProcessIdentity Unavailable() => new(
            0,
            DateTimeOffset.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture),
            ComputeSha256("unavailable"),
            null);
    }

    /// <summary>
    /// Minimal HTTP server for the arm and status routes. It handles one connection at a time on a
    /// background task and closes every connection after one response.
    /// </summary>
    private sealed class S2LiveFaultControlEndpoint : IDisposable
    {
        private readonly HybridEdgeS2LiveFaultControl _owner;
        private readonly TcpListener _listener;
        private readonly Task _acceptLoop;
        /// <summary>
        /// Cancelled by Dispose; the accept loop uses it to tell a real shutdown from other
        /// failures.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new();

        internal S2LiveFaultControlEndpoint(HybridEdgeS2LiveFaultControl owner)
        {
            _owner = owner;
            // Port 0 lets the OS choose a free port; the listener accepts only loopback
            // connections and queues at most 8 pending ones.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start(8);
            var localEndpoint = (IPEndPoint)_listener.LocalEndpoint;
            Endpoint = $"http://127.0.0.1:{localEndpoint.Port}";
            // CancellationToken.None ensures the loop task is always started, even though it
            // watches _cancellation itself.
            _acceptLoop = Task.Run(
                () => AcceptLoopAsync(_cancellation.Token),
                CancellationToken.None);
        }

        internal string Endpoint { get; }

        /// <summary>
        /// Each client is awaited in full before the next accept, so a slow peer holds up the
        /// others for at most the per-request deadline.
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                TcpClient? client = null;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(cancellationToken)
                        .ConfigureAwait(false);
                    await HandleClientAsync(client, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (ObjectDisposedException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    // Never expose loopback-control internals to arbitrary peers.
                }
                finally
                {
                    client?.Dispose();
                }
            }
        }

        private async Task HandleClientAsync(
            TcpClient client,
            CancellationToken cancellationToken)
        {
            // The loopback check is applied again per connection; a non-loopback peer is closed
            // without any reply.
            if (!IsLoopback((client.Client.RemoteEndPoint as IPEndPoint)?.Address))
            {
                return;
            }

            await using var stream = client.GetStream();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            // One 3-second budget covers reading the request and writing the response.
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            var request = await ReadRequestAsync(stream, deadline.Token)
                .ConfigureAwait(false);
            if (request is null)
            {
                await WriteResponseAsync(stream, 400, new { error = "invalid_request" }, deadline.Token)
                    .ConfigureAwait(false);
                return;
            }

            // Checks run in a fixed order: parse (400), nonce present (401), nonce correct (403),
            // then routing. Even unknown paths need a valid nonce before they can get a 404.
            var nonceProvided = request.Headers.TryGetValue(
                AdminNonceHeader,
                out var providedNonce);
            if (!nonceProvided || providedNonce is null)
            {
                await WriteResponseAsync(
                        stream,
                        401,
                        new { error = "admin_nonce_required" },
                        deadline.Token)
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                // Only UnauthorizedAccessException is caught here. A nonce that fails
                // ValidateNonce throws ArgumentException, which the accept loop swallows, so the
                // connection closes with no reply.
                _owner.RequireAdminNonce(providedNonce);
            }
            catch (UnauthorizedAccessException)
            {
                await WriteResponseAsync(
                        stream,
                        403,
                        new { error = "admin_nonce_invalid" },
                        deadline.Token)
                    .ConfigureAwait(false);
                return;
            }

            // Anything after the first '?' is dropped; the method is matched case-insensitively
            // and the path exactly.
            var path = request.Path.Split('?', 2, StringSplitOptions.None)[0];
            if (request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase)
                && path.Equals(ArmPath, StringComparison.Ordinal))
            {
                // A missing Content-Type, or one whose media type is not application/json, gets
                // status 415.
                if (!request.Headers.TryGetValue(
                        "Content-Type",
                        out var contentType)
                    || !IsJsonContentType(contentType))
                {
                    await WriteResponseAsync(
                            stream,
                            415,
                            new { error = "json_content_type_required" },
                            deadline.Token)
                        .ConfigureAwait(false);
                    return;
                }

                await HandleArmAsync(stream, request, deadline.Token)
                    .ConfigureAwait(false);
                return;
            }

            if (request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase)
                && path.Equals(StatusPath, StringComparison.Ordinal))
            {
                await WriteResponseAsync(
                        stream,
                        200,
                        _owner.GetStatus(),
                        deadline.Token)
                    .ConfigureAwait(false);
                return;
            }

            await WriteResponseAsync(stream, 404, new { error = "not_found" }, deadline.Token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Turns Arm's validation and state errors into 400 invalid_arm and a wrong nonce into 403.
        /// Other exceptions propagate and close the connection silently.
        /// </summary>
        private async Task HandleArmAsync(
            NetworkStream stream,
            S2LiveHttpRequest request,
            CancellationToken cancellationToken)
        {
            try
            {
                var armRequest = ParseArmRequest(request.Body);
                // The header value is passed on so that Arm checks the nonce again on its own
                // path.
                var result = _owner.Arm(
                    armRequest.ControlRequestId,
                    armRequest.OperationId,
                    armRequest.IdempotencyKeySha256,
                    armRequest.OperationIdempotencyFingerprintSha256,
                    armRequest.Stage,
                    armRequest.TtlSeconds,
                    request.Headers[AdminNonceHeader]);
                await WriteResponseAsync(stream, 201, result, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException)
            {
                await WriteResponseAsync(
                        stream,
                        403,
                        new { error = "admin_nonce_invalid" },
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is ArgumentException
                or InvalidDataException
                or InvalidOperationException
                or FormatException
                or OverflowException
                or JsonException)
            {
                await WriteResponseAsync(
                        stream,
                        400,
                        new { error = "invalid_arm" },
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Cancelling before stopping the listener means the accept that faults afterwards sees a
        /// cancelled token and the loop ends. The wait then blocks until any in-flight client is
        /// finished.
        /// </summary>
        public void Dispose()
        {
            _cancellation.Cancel();
            _listener.Stop();
            try
            {
                _acceptLoop.GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // Expected loopback endpoint shutdown.
            }
            catch (ObjectDisposedException)
            {
                // Expected if listener stopping races accept completion.
            }

            _cancellation.Dispose();
        }

        /// <summary>
        /// Returns null for an early end of stream, an oversized or malformed head, duplicate
        /// headers, any Transfer-Encoding header, or a bad Content-Length. The caller answers all
        /// of these with 400.
        /// </summary>
        private static async Task<S2LiveHttpRequest?> ReadRequestAsync(
            NetworkStream stream,
            CancellationToken cancellationToken)
        {
            var headerBytes = new List<byte>(512);
            var oneByte = new byte[1];
            var terminator = 0;
            while (headerBytes.Count < MaximumHeaderBytes)
            {
                var read = await stream.ReadAsync(oneByte, cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    return null;
                }

                var value = oneByte[0];
                headerBytes.Add(value);
                // Tracks progress through CR LF CR LF; state 4 means the blank line after the
                // headers has been seen. Example: bytes 13,10,13,10 give states 1,2,3,4. Bytes
                // 13,10,65 give 1,2,0. Bytes 13,13 give 1,1, because any CR restarts at state 1.
                terminator = (terminator, value) switch
                {
                    (0, 13) => 1,
                    (1, 10) => 2,
                    (2, 13) => 3,
                    (3, 10) => 4,
                    (_, 13) => 1,
                    _ => 0
                };
                if (terminator == 4)
                {
                    break;
                }
            }

            if (terminator != 4)
            {
                return null;
            }

            var headerText = Encoding.ASCII.GetString(headerBytes.ToArray());
            // Because the head ends in CR LF CR LF, splitting leaves trailing empty strings; the
            // header loop stops at the first one.
            var lines = headerText.Split("\r\n", StringSplitOptions.None);
            var requestLine = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The request line must have exactly three space-separated tokens and an HTTP/1.x
            // version.
            if (requestLine.Length != 3
                || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            {
                return null;
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var contentLength = 0;
            foreach (var line in lines.Skip(1))
            {
                if (line.Length == 0)
                {
                    break;
                }

                var separator = line.IndexOf(':');
                if (separator <= 0)
                {
                    return null;
                }

                var name = line[..separator].Trim();
                var value = line[(separator + 1)..].Trim();
                // Precedence is: duplicate name, or any Transfer-Encoding, or (Content-Length and
                // (not plain digits, or above 16 KiB)). NumberStyles.None allows digits only, so
                // "-1" and "+5" fail the parse.
                if (!headers.TryAdd(name, value)
                    || name.Equals(
                        "Transfer-Encoding",
                        StringComparison.OrdinalIgnoreCase)
                    || name.Equals(
                        "Content-Length",
                        StringComparison.OrdinalIgnoreCase)
                    && (!int.TryParse(
                            value,
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out contentLength)
                        || contentLength is < 0 or > MaximumHttpBodyBytes))
                {
                    return null;
                }
            }

            // Without a Content-Length the body is empty, which ParseArmRequest rejects for arm
            // requests.
            var body = Array.Empty<byte>();
            if (contentLength > 0)
            {
                // The pooled array may be longer than requested, so reads stop at contentLength
                // and only that many bytes are copied out.
                body = System.Buffers.ArrayPool<byte>.Shared.Rent(contentLength);
                var totalRead = 0;
                try
                {
                    while (totalRead < contentLength)
                    {
                        var read = await stream.ReadAsync(
                                body.AsMemory(totalRead, contentLength - totalRead),
                                cancellationToken)
                            .ConfigureAwait(false);
                        if (read == 0)
                        {
                            return null;
                        }

                        totalRead += read;
                    }

                    return new S2LiveHttpRequest(
                        requestLine[0],
                        requestLine[1],
                        headers,
                        body.AsSpan(0, contentLength).ToArray());
                }
                finally
                {
                    // The whole rented array is zeroed before it goes back to the shared pool, so
                    // request bytes do not leak into later renters.
                    CryptographicOperations.ZeroMemory(body);
                    System.Buffers.ArrayPool<byte>.Shared.Return(body);
                }
            }

            return new S2LiveHttpRequest(
                requestLine[0],
                requestLine[1],
                headers,
                Array.Empty<byte>());
        }

        /// <summary>
        /// Writes a complete HTTP/1.1 response with an exact Content-Length and Connection: close,
        /// then zeroes the serialized body.
        /// </summary>
        private static async Task WriteResponseAsync(
            NetworkStream stream,
            int statusCode,
            object payload,
            CancellationToken cancellationToken)
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
            try
            {
                // Codes not listed here, such as 415, get the reason phrase "Error".
                var reason = statusCode switch
                {
                    200 => "OK",
                    201 => "Created",
                    400 => "Bad Request",
                    401 => "Unauthorized",
                    403 => "Forbidden",
                    404 => "Not Found",
                    _ => "Error"
                };
                var header = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {statusCode} {reason}\r\n" +
                    "Content-Type: application/json; charset=utf-8\r\n" +
                    "Cache-Control: no-store\r\n" +
                    "Pragma: no-cache\r\n" +
                    "X-Content-Type-Options: nosniff\r\n" +
                    "Connection: close\r\n" +
                    $"Content-Length: {body.Length}\r\n\r\n");
                await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
                await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(body);
            }
        }

        /// <summary>
        /// Only the media type before ';' counts. "application/json; charset=utf-8" is accepted,
        /// and "application/problem+json" is not.
        /// </summary>
        private static bool IsJsonContentType(string value) =>
            value.Split(';', 2, StringSplitOptions.None)[0].Trim().Equals(
                "application/json",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Requires a non-empty JSON object containing exactly the seven known members and the
        /// expected schema version. A member of the wrong JSON kind makes GetString or GetInt32
        /// throw, which the handler maps to 400.
        /// </summary>
        private static S2LiveFaultArmRequest ParseArmRequest(byte[] body)
        {
            if (body.Length is <= 0 or > MaximumHttpBodyBytes)
            {
                throw new InvalidDataException("The S2 arm body is invalid.");
            }

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("The S2 arm body is invalid.");
            }

            var allowed = new HashSet<string>(StringComparer.Ordinal)
            {
                "schemaVersion", "controlRequestId", "operationId",
                "idempotencyKeySha256", "operationIdempotencyFingerprintSha256",
                "stage", "ttlSeconds"
            };
            // Any unknown member rejects the whole body, so misspelled fields cannot be silently
            // ignored.
            foreach (var property in root.EnumerateObject())
            {
                if (!allowed.Contains(property.Name))
                {
                    throw new InvalidDataException(
                        "The S2 arm body contains an unknown member.");
                }
            }

            // schemaVersion must be a JSON string equal to ArmSchemaVersion; every other member
            // must be present, and their values are checked later by Arm.
            if (!root.TryGetProperty("schemaVersion", out var schemaElement)
                || schemaElement.GetString() != ArmSchemaVersion
                || !root.TryGetProperty("controlRequestId", out var controlElement)
                || !root.TryGetProperty("operationId", out var operationElement)
                || !root.TryGetProperty(
                    "idempotencyKeySha256",
                    out var idempotencyElement)
                || !root.TryGetProperty(
                    "operationIdempotencyFingerprintSha256",
                    out var fingerprintElement)
                || !root.TryGetProperty("stage", out var stageElement)
                || !root.TryGetProperty("ttlSeconds", out var ttlElement))
            {
                throw new InvalidDataException("The S2 arm body is incomplete.");
            }

            return new S2LiveFaultArmRequest(
                schemaElement.GetString()!,
                controlElement.GetString()!,
                operationElement.GetString()!,
                idempotencyElement.GetString()!,
                fingerprintElement.GetString()!,
                stageElement.GetString()!,
                ttlElement.GetInt32());
        }

        /// <summary>
        /// The body is a private copy of exactly Content-Length bytes; headers use case-insensitive
        /// names.
        /// </summary>
        private sealed record S2LiveHttpRequest(
            string Method,
            string Path,
            IReadOnlyDictionary<string, string> Headers,
            byte[] Body);
    }
}
