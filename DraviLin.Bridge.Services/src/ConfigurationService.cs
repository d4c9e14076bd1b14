/*
 * Keeps the Bridge's configuration as one encrypted file in a data directory, behind an in-memory
 * snapshot that a single lock guards; reads return clones and every write clones the snapshot,
 * changes it, then commits. Loading decrypts and parses the file, repairs or recreates it when it
 * is unreadable or missing, and leaves the first write of such a repair to Initialize. Each commit
 * validates the candidate, advances the configuration revision, advances the device session
 * revision when pairing material changes or a caller forces it, and swaps the cache only after the
 * file and its backup copy are written. Writers take the realtime publication fence before the
 * lock, and readers take only the lock. A multi-step session-resume record is kept alongside the
 * pairing; each step is a conditional update that succeeds only if the stored record still equals
 * the caller's expected one.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using DraviLin.Shared.HybridEdge;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Returned Configuration objects are private copies: changing one has no effect until it is passed
/// to SaveConfiguration, or the change is made inside an update delegate.
/// </summary>
public class ConfigurationService
{
    /// <summary>
    /// Combined with the resolved data directory; the backup, staging and preserved-unreadable
    /// names below are all formed by appending to this full path.
    /// </summary>
    internal const string ConfigurationFileName = "config.dat";
    internal const string LocalNodeDatabaseFileName = "branch-operations.db";
    internal const string LocalNodeIdentityDatabaseFileName = "branch-identity.db";
    /// <summary>
    /// Appended to the full config path, giving config.dat.bak next to the live file.
    /// </summary>
    internal const string BackupCopySuffix = ".bak";
    /// <summary>
    /// Used for two staging files: config.dat.tmp for the live file and config.dat.bak.tmp for the
    /// backup.
    /// </summary>
    internal const string PendingCopySuffix = ".tmp";
    /// <summary>
    /// Followed by a UTC timestamp and, on a name collision, a dash and a counter.
    /// </summary>
    internal const string UnreadableCopyInfix = ".unreadable-";
    /// <summary>
    /// Two delays allow three read attempts in total: the first failure sleeps 100 ms, the second
    /// 400 ms, and a third failure is thrown.
    /// </summary>
    private static readonly TimeSpan[] ReadRetryDelays =
    [
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(400)
    ];

    /// <summary>
    /// Fixed at construction from the data directory; every read and write of the live file uses
    /// it.
    /// </summary>
    private readonly string _configPath;
    private readonly string _appDataPath;
    /// <summary>
    /// Set only by recovery from an unreadable file, and consumed (set back to null) by the next
    /// persist, which first copies the unreadable bytes to this path.
    /// </summary>
    private string? _unreadableConfigurationCopyPath;
    /// <summary>
    /// The cached snapshot. Private methods return this object itself, so only code holding the
    /// lock may touch it, and public methods hand out clones.
    /// </summary>
    private Configuration? _config;
    /// <summary>
    /// Guards the cache, both revisions, the loaded flag, the deferred-persistence flag and the
    /// preservation path; the volatile answer field is outside it.
    /// </summary>
    private readonly object _fileLock = new();
    private readonly ILogger<ConfigurationService>? _logger;
    /// <summary>
    /// Optional; when it is absent, writers rely on the file lock alone.
    /// </summary>
    private readonly LocalNodeRealtimePublicationFence? _realtimePublicationFence;
    /// <summary>
    /// In-process configuration revision. It only grows: loads take the larger of it and the stored
    /// value, and commits and cache invalidation add one.
    /// </summary>
    private long _configurationRevision;
    /// <summary>
    /// Kept separately from the null check on the cache so that InvalidateCache can force a reload
    /// from disk.
    /// </summary>
    private bool _configurationLoaded;
    // Run-scoped answer to the inventory stock-delta rebase question for
    // this Bridge process only, deliberately not persisted. Stored as an
    // int so reads and writes are atomic without a lock.
    private volatile int _inventoryStockDeltaRebaseAnswerThisRun;
    // Set when GetOrLoadConfigurationLocked created or repaired the
    // configuration: that persistence is deferred until Initialize commits
    // under the realtime publication fence.
    private bool _configurationNeedsPersistence;

    /// <summary>
    /// Only resolves paths; no directory or file is created here, so the first filesystem write
    /// happens in Initialize or in a commit.
    /// </summary>
    public ConfigurationService(
        ILogger<ConfigurationService>? logger = null,
        string? dataDirectoryOverride = null,
        LocalNodeRealtimePublicationFence? realtimePublicationFence = null)
    {
        _logger = logger;
        _realtimePublicationFence = realtimePublicationFence;

        var environmentName = BridgeRuntimeEnvironment.GetEnvironmentName();
        var explicitDataDirectory = Environment.GetEnvironmentVariable("RENBEVEX_BRIDGE_DATA_DIR");
        // An explicit override, an E2E run, an explicit data directory or
        // the Windows-service host must fail fast on a bad data directory;
        // only the plain interactive run falls back to a temp directory.
        var failFast = dataDirectoryOverride is not null
            || string.Equals(environmentName?.Trim(), "E2E", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(explicitDataDirectory)
            || BridgeRuntimeEnvironment.HostMode == BridgeHostMode.WindowsService;
        // When failFast is true, resolution errors propagate out of the constructor because the
        // catch filter below does not match.
        try
        {
            _appDataPath = dataDirectoryOverride is null
                ? BridgeRuntimeEnvironment.ResolveDataDirectoryFromEnvironment()
                : ResolveExplicitDataDirectory(dataDirectoryOverride, environmentName);
        }
        catch (Exception ex) when (!failFast)
        {
            _logger?.LogError(ex, "Failed to create config directory, using temp");
            // Fallback under the user's temp directory, used only for a plain interactive run
            // whose data directory could not be resolved.
            _appDataPath = Path.Combine(Path.GetTempPath(), "DraviLin", "Bridge");
        }
        _configPath = Path.Combine(_appDataPath, ConfigurationFileName);
    }

    /// <summary>
    /// Trims the override and requires a fully qualified path; an E2E environment resolves it with
    /// the runtime-aware resolver, and any other environment uses the plain resolver.
    /// </summary>
    private static string ResolveExplicitDataDirectory(string dataDirectoryOverride, string? environmentName)
    {
        string normalizedOverride = dataDirectoryOverride.Trim();
        try
        {
            // A blank or relative override (for example "data") is refused here; this
            // InvalidOperationException is not matched by the catch filter below and so propagates
            // unchanged.
            if (normalizedOverride.Length == 0 || !Path.IsPathFullyQualified(normalizedOverride))
            {
                throw new InvalidOperationException("An explicit Bridge data directory must be an absolute path.");
            }

            var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.Equals(
                environmentName?.Trim(),
                "E2E",
                StringComparison.OrdinalIgnoreCase)
                ? BridgeRuntimeEnvironment.ResolveDataDirectoryForRuntime(
                    normalizedOverride,
                    localApplicationData,
                    environmentName)
                : BridgeRuntimeEnvironment.ResolveDataDirectory(
                    normalizedOverride,
                    localApplicationData);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidOperationException("The explicit Bridge data directory path is invalid.", ex);
        }
    }

    /// <summary>
    /// Call this before relying on the file: it creates the data directory and then writes a
    /// configuration that loading had to create or repair. A second call finds the cache loaded
    /// with nothing deferred, and writes nothing.
    /// </summary>
    public void Initialize()
    {
        // Must come before the persist below, because PersistConfigurationLocked writes into this
        // directory.
        Directory.CreateDirectory(_appDataPath);

        // The fence is acquired before the lock, the same order every writer uses, so two writers
        // can never each hold one of the two while waiting for the other.
        using var realtimePublicationFenceLease = _realtimePublicationFence?.Acquire();
        lock (_fileLock)
        {
            var configuration = GetOrLoadConfigurationLocked();
            // The flag is set by GetOrLoadConfigurationLocked only when it created a default
            // configuration, recovered from an unreadable file or filled in defaults.
            if (_configurationNeedsPersistence)
            {
                PersistConfigurationLocked(configuration);
                _configurationNeedsPersistence = false;
            }
        }
    }

    /// <summary>
    /// Clones before applying runtime overrides, so a development API URL or port never reaches the
    /// cache or the file. Takes only the lock, not the fence.
    /// </summary>
    public Configuration GetConfiguration()
    {
        lock (_fileLock)
        {
            var configuration = CloneConfiguration(GetOrLoadConfigurationLocked());
            ApplyRuntimeOverrides(configuration);
            return configuration;
        }
    }

    /// <summary>
    /// The device session revision still advances when the update changes the token, API URL,
    /// business or device id.
    /// </summary>
    public Configuration UpdateConfiguration(Action<Configuration> update)
    {
        return UpdateConfigurationCore(update, false);
    }

    /// <summary>
    /// The delegate runs on a clone under the lock, so a delegate that throws leaves the cache and
    /// file unchanged, and the read-modify-write cannot interleave with another writer.
    /// </summary>
    private Configuration UpdateConfigurationCore(Action<Configuration> update, bool forceDeviceSessionRevision)
    {
        ArgumentNullException.ThrowIfNull(update);

        using var realtimePublicationFenceLease = _realtimePublicationFence?.Acquire();
        lock (_fileLock)
        {
            var candidate = CloneConfiguration(GetOrLoadConfigurationLocked());
            update(candidate);
            return CommitConfigurationLocked(candidate, forceDeviceSessionRevision);
        }
    }

    /// <summary>
    /// Compare-and-set: the condition and the update see the same snapshot under one lock. On a
    /// false condition nothing is written and the out value is a fresh copy of the stored
    /// configuration.
    /// </summary>
    public bool TryUpdateConfiguration(
        Func<Configuration, bool> condition,
        Action<Configuration> update,
        out Configuration configuration)
    {
        return TryUpdateConfigurationCore(condition, update, false, out configuration);
    }

    private bool TryUpdateConfigurationCore(
        Func<Configuration, bool> condition,
        Action<Configuration> update,
        bool forceDeviceSessionRevision,
        out Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(condition);
        ArgumentNullException.ThrowIfNull(update);

        using var realtimePublicationFenceLease = _realtimePublicationFence?.Acquire();
        lock (_fileLock)
        {
            var candidate = CloneConfiguration(GetOrLoadConfigurationLocked());
            // The condition receives the candidate clone, so anything it changes is discarded on
            // the false path.
            if (!condition(candidate))
            {
                // A second clone is taken because the condition may have changed the first one.
                configuration = CloneConfiguration(GetOrLoadConfigurationLocked());
                return false;
            }

            update(candidate);
            configuration = CommitConfigurationLocked(candidate, forceDeviceSessionRevision);
            return true;
        }
    }

    /// <summary>
    /// Whole-snapshot replace with optimistic concurrency: if a snapshot read at revision 7 is
    /// saved after another update committed revision 8, the revisions differ and the save throws
    /// instead of overwriting newer fields.
    /// </summary>
    public void SaveConfiguration(Configuration config)
    {
        ArgumentNullException.ThrowIfNull(config);

        using var realtimePublicationFenceLease = _realtimePublicationFence?.Acquire();
        lock (_fileLock)
        {
            var current = GetOrLoadConfigurationLocked();
            if (config.ConfigurationRevision != current.ConfigurationRevision)
            {
                throw new InvalidOperationException(
                    "The Bridge configuration snapshot is stale and cannot replace newer state. Use UpdateConfiguration for field-scoped changes.");
            }

            // A snapshot from GetConfiguration may carry the runtime API URL override; the stored
            // URL is kept in its place so the override is never persisted.
            var candidate = CloneConfiguration(config);
            // Compared by exact string, so a caller that set ApiUrl to some other value keeps it,
            // while the unchanged override value is replaced by the stored URL.
            var apiUrlOverride = BridgeRuntimeEnvironment.ResolveDevelopmentApiUrlOverrideFromEnvironment();
            if (apiUrlOverride is not null && string.Equals(candidate.ApiUrl, apiUrlOverride, StringComparison.Ordinal))
            {
                candidate.ApiUrl = current.ApiUrl;
            }

            // The commit is not forced, but a change to the pairing material still advances the
            // device session revision.
            CommitConfigurationLocked(candidate, forceDeviceSessionRevision: false);
        }
    }

    /// <summary>
    /// Generic pairing: replaces the token, URL and business, and always advances the device
    /// session revision, even when the same token is saved again.
    /// </summary>
    public void SaveDeviceToken(string deviceToken, string apiUrl, int? businessId, string? businessName)
    {
        // This check reads the pending saga under its own lock acquisition, before the update
        // below takes the lock again.
        if (GetSessionResumePending() is not null)
        {
            throw new InvalidOperationException(
                "A source-aware Bridge session-resume saga must be completed before generic pairing.");
        }

        UpdateConfigurationCore(config =>
        {
            config.DeviceToken = deviceToken;
            config.ApiUrl = apiUrl;
            config.TokenSavedAt = DateTime.UtcNow;
            // The cloud device id is cleared and can be set again by
            // TryBindCloudDeviceIdIfSessionMatches once the new session is confirmed.
            config.DeviceId = null;
            config.BusinessId = businessId;
            config.BusinessName = businessName;
            // Also resets the hybrid-edge runtime policy, so no operation-admission binding or
            // policy from the previous pairing survives.
            ClearOperationAdmissionV3ActivationBinding(config);
        }, forceDeviceSessionRevision: true);
    }

    /// <summary>
    /// Conditional form of SaveDeviceToken: succeeds only if no other pairing or clear has run
    /// since the caller read the revision. For example, if the caller read revision 4 and
    /// ClearTokens has since committed 5, this returns false and writes nothing.
    /// </summary>
    internal bool TrySaveDeviceToken(
        long expectedDeviceSessionRevision,
        string deviceToken,
        string apiUrl,
        int? businessId,
        string? businessName)
    {
        return TryUpdateConfigurationCore(
            current => current.DeviceSessionRevision == expectedDeviceSessionRevision
                && current.HybridEdge.SessionResumePending is null,
            current =>
            {
                current.DeviceToken = deviceToken;
                current.ApiUrl = apiUrl;
                current.TokenSavedAt = DateTime.UtcNow;
                current.DeviceId = null;
                current.BusinessId = businessId;
                current.BusinessName = businessName;
                ClearOperationAdmissionV3ActivationBinding(current);
            },
            forceDeviceSessionRevision: true,
            out _);
    }

    /// <summary>
    /// Forcing the revision means that even clearing an already empty session produces a new
    /// device-session generation.
    /// </summary>
    public void ClearTokens()
    {
        UpdateConfigurationCore(config =>
        {
            // Only the session fields are removed; the stored ApiUrl, local-node and window
            // settings are kept.
            ClearDeviceSession(config);
        }, forceDeviceSessionRevision: true);
    }

    /// <summary>
    /// Clears only if the stored session still equals the snapshot the caller holds, including its
    /// device session revision; API URLs that differ only by trailing slashes count as equal.
    /// </summary>
    internal bool ClearTokensIfMatches(Configuration expectedConfiguration)
    {
        ArgumentNullException.ThrowIfNull(expectedConfiguration);

        return TryUpdateConfigurationCore(
            current => HasSameDeviceSession(current, expectedConfiguration),
            ClearDeviceSession,
            forceDeviceSessionRevision: true,
            out _);
    }

    /// <summary>
    /// The evidence's own Matches predicate decides, under the lock, whether the stored session is
    /// still the one the caller observed.
    /// </summary>
    internal bool ClearTokensIfDeviceSessionMatches(BridgeDeviceSessionEvidence expectedSession)
    {
        return TryUpdateConfigurationCore(
            expectedSession.Matches,
            ClearDeviceSession,
            forceDeviceSessionRevision: true,
            out _);
    }

    internal bool TryBindCloudDeviceIdIfSessionMatches(
        BridgeDeviceSessionEvidence expectedSession,
        Guid cloudDeviceId)
    {
        // Rejected before any lock is taken, so an empty id can never be stored as a binding.
        if (cloudDeviceId == Guid.Empty)
        {
            throw new ArgumentException("The cloud Bridge device id is invalid.", nameof(cloudDeviceId));
        }

        // Identity attribution only: the device session revision is not
        // advanced.
        return TryUpdateConfigurationCore(
            expectedSession.Matches,
            configuration =>
            {
                configuration.DeviceId = cloudDeviceId;
            },
            forceDeviceSessionRevision: false,
            out _);
    }

    /// <summary>
    /// Works in three stages. The response is validated without the lock. Binding and equivalence
    /// are then checked on a snapshot, so an unchanged policy returns true without a write. Finally
    /// a conditional update checks the binding again and requires a strictly newer policy. False
    /// means the response was not ok, was invalid, was bound elsewhere, or lost to a concurrent
    /// change.
    /// </summary>
    internal bool TryApplyHybridEdgeRuntimePolicy(
        BridgeDeviceSessionEvidence expectedSession,
        Shared.HybridEdge.BridgeHeartbeatResponseV1? response,
        out Configuration configuration)
    {
        var policy = response?.RuntimePolicy;
        // The status comparison is ordinal, so only the exact lowercase "ok" is accepted.
        if (!string.Equals(response?.Status, "ok", StringComparison.Ordinal)
            || policy is null
            || !policy.HasValidBindingAndIntegrity())
        {
            configuration = GetConfiguration();
            return false;
        }

        var current = GetConfiguration();
        if (!MatchesRuntimePolicyBinding(current, expectedSession, policy))
        {
            configuration = current;
            return false;
        }

        // Returning true here without writing keeps the stored issue time and hash, even if the
        // response carries a later timestamp for the same content.
        if (IsEquivalentCurrentPolicy(current.HybridEdge, policy))
        {
            configuration = current;
            return true;
        }

        return TryUpdateConfigurationCore(
            candidate => MatchesRuntimePolicyBinding(candidate, expectedSession, policy)
                && IsStrictlyNewerPolicy(candidate.HybridEdge, policy),
            candidate =>
            {
                candidate.HybridEdge.EdgeCacheReadsEnabled = policy.EdgeCacheReadsEnabled;
                candidate.HybridEdge.OfflineWritesEnabled = policy.OfflineWritesEnabled;
                // Copied into a new array, so the stored configuration does not share the
                // response's list.
                candidate.HybridEdge.OfflineWriteCommandTypes = policy.OfflineWriteCommandTypes.ToArray();
                candidate.HybridEdge.OfflineWriteProfileId = policy.OfflineWriteProfileId;
                candidate.HybridEdge.OfflineWriteCommandContractSetSha256 = policy.OfflineWriteCommandContractSetSha256;
                candidate.HybridEdge.SyncPushEnabled = policy.SyncPushEnabled;
                candidate.HybridEdge.PrinterDispatchEnabled = policy.PrinterDispatchEnabled;
                candidate.HybridEdge.ManagedLanEnabled = policy.ManagedLanEnabled;
                candidate.HybridEdge.RuntimePolicyRevision = policy.PolicyRevision;
                candidate.HybridEdge.RuntimePolicyIssuedAtUtc = policy.IssuedAtUtc;
                candidate.HybridEdge.RuntimePolicySha256 = policy.PolicySha256;
            },
            forceDeviceSessionRevision: false,
            out configuration);
    }

    /// <summary>
    /// Writes only when the session matches and at least one of the three effective settings
    /// differs from the stored state. It returns false, with no write, when the state already
    /// agrees.
    /// </summary>
    internal bool TryApplySimpleTrust(
        BridgeDeviceSessionEvidence expectedSession,
        bool simpleTrust,
        bool signedWindows = false,
        bool inventoryStockDeltaRebase = false)
    {
        var current = GetConfiguration();
        // Signed windows and the inventory stock-delta rebase each take
        // effect only under simple trust.
        var effectiveSignedWindows = simpleTrust && signedWindows;
        // For example, simpleTrust false with both options true yields false for both effective
        // flags, so turning simple trust off also turns them off.
        var effectiveStockDeltaRebase = simpleTrust && inventoryStockDeltaRebase;
        // The run-scoped answer is updated on every call, even when nothing
        // is written below.
        _inventoryStockDeltaRebaseAnswerThisRun = !expectedSession.Matches(current)
            ? (int)InventoryStockDeltaRebaseAnswer.Unknown
            : effectiveStockDeltaRebase
                ? (int)InventoryStockDeltaRebaseAnswer.Confirmed
                : (int)InventoryStockDeltaRebaseAnswer.Denied;
        // The comparison uses what the simple-trust policy helpers report for the stored
        // configuration, not the raw HybridEdge fields.
        if (!expectedSession.Matches(current)
            || (HybridEdgeSimpleTrustPolicy.IsActiveFor(current) == simpleTrust
                && HybridEdgeSimpleTrustPolicy.AllowsSignedWindowEvidenceFor(current)
                    == effectiveSignedWindows
                && HybridEdgeSimpleTrustPolicy.HasInventoryStockDeltaRebaseFor(current)
                    == effectiveStockDeltaRebase))
        {
            return false;
        }

        return TryUpdateConfigurationCore(
            candidate => expectedSession.Matches(candidate),
            candidate =>
            {
                candidate.HybridEdge.SimpleTrust = simpleTrust;
                // Read from the locked candidate, so the flag is tied to the device session
                // revision actually stored; when simple trust is disabled the binding is cleared.
                candidate.HybridEdge.SimpleTrustDeviceSessionRevision = simpleTrust
                    ? candidate.DeviceSessionRevision
                    : null;
                candidate.HybridEdge.SimpleTrustSignedWindows = effectiveSignedWindows;
                candidate.HybridEdge.CloudInventoryStockDeltaRebase =
                    effectiveStockDeltaRebase;
            },
            forceDeviceSessionRevision: false,
            out _);
    }

    // Whether the inventory stock-delta rebase was confirmed during this
    // Bridge process run.
    internal bool InventoryStockDeltaRebaseConfirmedThisRun =>
        _inventoryStockDeltaRebaseAnswerThisRun
            == (int)InventoryStockDeltaRebaseAnswer.Confirmed;

    // Whether the inventory stock-delta rebase was denied during this
    // Bridge process run.
    internal bool InventoryStockDeltaRebaseDeniedThisRun =>
        _inventoryStockDeltaRebaseAnswerThisRun
            == (int)InventoryStockDeltaRebaseAnswer.Denied;

    // Resets the run-scoped answer, so the question is asked again.
    internal void ForgetInventoryStockDeltaRebaseConfirmation()
    {
        _inventoryStockDeltaRebaseAnswerThisRun = (int)InventoryStockDeltaRebaseAnswer.Unknown;
    }

    /// <summary>
    /// Returns the object held in the cache, not a clone.
    /// </summary>
    internal BridgeSessionResumePendingStateV1? GetSessionResumePending()
    {
        lock (_fileLock)
        {
            return GetOrLoadConfigurationLocked().HybridEdge.SessionResumePending;
        }
    }

    /// <summary>
    /// Idempotent start of a session resume. An existing saga is returned only if it has the same
    /// descriptor and normalized URL and its stored commitment still hashes from its replacement
    /// token. Any other existing saga throws. Otherwise a new random token and its commitment are
    /// stored and committed.
    /// </summary>
    internal BridgeSessionResumePendingStateV1 PrepareSessionResume(
        Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeDescriptorV1 descriptor,
        string apiUrl)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Validation and URL normalization run before the fence and lock, so bad input is rejected
        // without blocking other writers.
        descriptor.Validate();
        var normalizedApiUrl = NormalizeSessionResumeApiUrl(apiUrl);

        using var realtimePublicationFenceLease = _realtimePublicationFence?.Acquire();
        lock (_fileLock)
        {
            var current = GetOrLoadConfigurationLocked();
            var pending = current.HybridEdge.SessionResumePending;
            if (pending is not null)
            {
                // The commitment is checked twice: it must be in canonical form, and it must equal
                // a fresh computation over the stored token. A saga whose token and commitment
                // disagree is treated as corrupt and is not reused.
                if (pending.Descriptor != descriptor
                    || !string.Equals(pending.ApiUrl, normalizedApiUrl, StringComparison.Ordinal)
                    || !Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeCredentialCommitmentV1.IsCanonical(
                        pending.TokenCommitmentSha256)
                    || !string.Equals(
                        Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeCredentialCommitmentV1.Compute(
                            pending.ReplacementDeviceToken),
                        pending.TokenCommitmentSha256,
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException("An unrelated or corrupt Bridge session-resume saga is pending.");
                }
                return pending;
            }

            var candidate = CloneConfiguration(current);
            // A new replacement token exists only inside this saga; it becomes the device token
            // only when completion is recorded.
            var replacementToken = GenerateSessionResumeDeviceToken();
            candidate.HybridEdge.SessionResumePending = new BridgeSessionResumePendingStateV1(
                Guid.NewGuid(),
                descriptor,
                Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeCredentialCommitmentV1.Compute(replacementToken),
                replacementToken,
                normalizedApiUrl,
                DateTimeOffset.UtcNow,
                ChallengeCanonicalBase64Url: null,
                CompletionReceiptCanonicalBase64Url: null,
                CompletedAtUtc: null,
                RotationRequestId: null,
                RotationCurrentKeyProofSignature: null,
                RotationDrainFenceCanonicalBase64Url: null,
                RotationChallengeCanonicalBase64Url: null,
                SuccessorProofCanonicalBase64Url: null);
            // The pairing material is untouched, so this commit advances the configuration
            // revision but not the device session revision.
            var committed = CommitConfigurationLocked(candidate, forceDeviceSessionRevision: false);
            // Returns the record from the committed copy, which is what later steps must pass back
            // as their expected state.
            return committed.HybridEdge.SessionResumePending
                ?? throw new InvalidOperationException("The Bridge session-resume saga was not persisted.");
        }
    }

    /// <summary>
    /// First checks, outside the lock, that the response agrees with the pending saga and with the
    /// verified challenge and receipt. Then, under the lock, installs the replacement token and
    /// identity and advances the device session revision, keeping the saga so that finalization can
    /// follow.
    /// </summary>
    internal bool TryRecordSessionResumeCompletion(
        BridgeSessionResumePendingStateV1 expectedPending,
        Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeCompletionTransportV1 response,
        Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeChallengeV1 verifiedChallenge,
        Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeCompletionReceiptV1 verifiedReceipt,
        out Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(expectedPending);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(verifiedChallenge);
        ArgumentNullException.ThrowIfNull(verifiedReceipt);
        if (!IsMatchingSessionResumeCompletion(expectedPending, response, verifiedChallenge, verifiedReceipt))
        {
            configuration = GetConfiguration();
            return false;
        }

        // Each stored identity field must be either unset or equal to the saga's value; a
        // BusinessId of zero or less counts as unset.
        return TryUpdateConfigurationCore(
            current => current.HybridEdge.SessionResumePending == expectedPending
                // An already-committed recovery for this exact source is
                // a same-material retry, not new session material.
                && (current.DeviceId is null || current.DeviceId == expectedPending.Descriptor.CloudBridgeDeviceId)
                && (current.BusinessId is null || current.BusinessId <= 0 || current.BusinessId == response.BusinessId)
                && (current.HybridEdge.OperationAdmissionV3KeyGeneration is null
                    || current.HybridEdge.OperationAdmissionV3KeyGeneration ==
                       expectedPending.Descriptor.CurrentKeyGeneration)
                && (current.HybridEdge.OperationAdmissionV3ActivationReceiptSha256 is null
                    || string.Equals(
                        current.HybridEdge.OperationAdmissionV3ActivationReceiptSha256,
                        expectedPending.Descriptor.ActivationReceiptSha256,
                        StringComparison.Ordinal)),
            candidate =>
            {
                // The replacement token generated in PrepareSessionResume becomes the live device
                // token here.
                candidate.DeviceToken = expectedPending.ReplacementDeviceToken;
                candidate.ApiUrl = expectedPending.ApiUrl;
                candidate.TokenSavedAt = DateTime.UtcNow;
                candidate.DeviceId = expectedPending.Descriptor.CloudBridgeDeviceId;
                candidate.BusinessId = response.BusinessId;
                candidate.BusinessName = response.BusinessName;
                // The resumed session discards any operation-admission
                // binding and runtime policy from the prior session.
                ClearOperationAdmissionV3ActivationBinding(candidate.HybridEdge);
                // The saga is kept and not cleared; it now carries the completion receipt that
                // TryFinalizeSessionResume requires.
                candidate.HybridEdge.SessionResumePending = expectedPending with
                {
                    CompletionReceiptCanonicalBase64Url = response.CompletionReceiptCanonicalBase64Url,
                    CompletedAtUtc = response.CompletedAtUtc
                };
            },
            forceDeviceSessionRevision: true,
            out configuration);
    }

    /// <summary>
    /// Records the challenge on the saga. A blank challenge returns false without taking the lock.
    /// The stored saga must still equal the expected one, which also rejects a call whose expected
    /// state predates another recorded step.
    /// </summary>
    internal bool TryRecordSessionResumeChallenge(
        BridgeSessionResumePendingStateV1 expectedPending,
        string challengeCanonicalBase64Url,
        out BridgeSessionResumePendingStateV1 pending)
    {
        ArgumentNullException.ThrowIfNull(expectedPending);
        if (string.IsNullOrWhiteSpace(challengeCanonicalBase64Url))
        {
            pending = expectedPending;
            return false;
        }

        var success = TryUpdateConfigurationCore(
            current => current.HybridEdge.SessionResumePending == expectedPending,
            current => current.HybridEdge.SessionResumePending =
                expectedPending with { ChallengeCanonicalBase64Url = challengeCanonicalBase64Url },
            forceDeviceSessionRevision: false,
            out var configuration);
        // On failure the out configuration is the current stored copy, so pending reports the saga
        // as it is now, or the caller's expected one if the saga has been cleared.
        pending = configuration.HybridEdge.SessionResumePending ?? expectedPending;
        return success;
    }

    /// <summary>
    /// Each rotation field may be set once. A repeat with identical values succeeds, and a
    /// different value is refused: if request id A is recorded, a call with B returns false.
    /// </summary>
    internal bool TryRecordSessionResumeRotationPreparation(
        BridgeSessionResumePendingStateV1 expectedPending,
        Guid rotationRequestId,
        string currentKeyProofSignature,
        string drainFenceCanonicalBase64Url,
        out BridgeSessionResumePendingStateV1 pending)
    {
        ArgumentNullException.ThrowIfNull(expectedPending);
        if (rotationRequestId == Guid.Empty
            || string.IsNullOrWhiteSpace(currentKeyProofSignature)
            || string.IsNullOrWhiteSpace(drainFenceCanonicalBase64Url))
        {
            pending = expectedPending;
            return false;
        }

        var success = TryUpdateConfigurationCore(
            current => current.HybridEdge.SessionResumePending == expectedPending
                && (expectedPending.RotationRequestId is null
                    || expectedPending.RotationRequestId == rotationRequestId)
                && ((expectedPending.RotationCurrentKeyProofSignature is string existingSignature
                        && string.Equals(existingSignature, currentKeyProofSignature, StringComparison.Ordinal))
                    || expectedPending.RotationCurrentKeyProofSignature is null)
                && ((expectedPending.RotationDrainFenceCanonicalBase64Url is string existingFence
                        && string.Equals(existingFence, drainFenceCanonicalBase64Url, StringComparison.Ordinal))
                    || expectedPending.RotationDrainFenceCanonicalBase64Url is null),
            current => current.HybridEdge.SessionResumePending =
                expectedPending with
                {
                    RotationRequestId = rotationRequestId,
                    RotationCurrentKeyProofSignature = currentKeyProofSignature,
                    RotationDrainFenceCanonicalBase64Url = drainFenceCanonicalBase64Url
                },
            forceDeviceSessionRevision: false,
            out var configuration);
        pending = configuration.HybridEdge.SessionResumePending ?? expectedPending;
        return success;
    }

    /// <summary>
    /// Allowed only after rotation preparation has recorded a request id; an existing rotation
    /// challenge may only be repeated with the same value.
    /// </summary>
    internal bool TryRecordSessionResumeRotationChallenge(
        BridgeSessionResumePendingStateV1 expectedPending,
        string challengeCanonicalBase64Url,
        out BridgeSessionResumePendingStateV1 pending)
    {
        ArgumentNullException.ThrowIfNull(expectedPending);
        if (string.IsNullOrWhiteSpace(challengeCanonicalBase64Url))
        {
            pending = expectedPending;
            return false;
        }

        var success = TryUpdateConfigurationCore(
            current => current.HybridEdge.SessionResumePending == expectedPending
                && expectedPending.RotationRequestId is not null
                && (expectedPending.RotationChallengeCanonicalBase64Url is null
                    || string.Equals(
                        expectedPending.RotationChallengeCanonicalBase64Url,
                        challengeCanonicalBase64Url,
                        StringComparison.Ordinal)),
            current => current.HybridEdge.SessionResumePending =
                expectedPending with { RotationChallengeCanonicalBase64Url = challengeCanonicalBase64Url },
            forceDeviceSessionRevision: false,
            out var configuration);
        pending = configuration.HybridEdge.SessionResumePending ?? expectedPending;
        return success;
    }

    /// <summary>
    /// Allowed only after a rotation challenge is recorded; an existing successor proof may only be
    /// repeated with the same value.
    /// </summary>
    internal bool TryRecordSessionResumeSuccessorProof(
        BridgeSessionResumePendingStateV1 expectedPending,
        string successorProofCanonicalBase64Url,
        out BridgeSessionResumePendingStateV1 pending)
    {
        ArgumentNullException.ThrowIfNull(expectedPending);
        if (string.IsNullOrWhiteSpace(successorProofCanonicalBase64Url))
        {
            pending = expectedPending;
            return false;
        }

        var success = TryUpdateConfigurationCore(
            current => current.HybridEdge.SessionResumePending == expectedPending
                && expectedPending.RotationChallengeCanonicalBase64Url is not null
                && (expectedPending.SuccessorProofCanonicalBase64Url is null
                    || string.Equals(
                        expectedPending.SuccessorProofCanonicalBase64Url,
                        successorProofCanonicalBase64Url,
                        StringComparison.Ordinal)),
            current => current.HybridEdge.SessionResumePending =
                expectedPending with { SuccessorProofCanonicalBase64Url = successorProofCanonicalBase64Url },
            forceDeviceSessionRevision: false,
            out var configuration);
        pending = configuration.HybridEdge.SessionResumePending ?? expectedPending;
        return success;
    }

    /// <summary>
    /// Last step: clears the saga once the completion receipt is recorded and the successor
    /// activation is valid. The stored business, device, node, token and V3 admission binding must
    /// all already name the successor, and the binding must be for the current device session
    /// revision. The device session revision is not advanced.
    /// </summary>
    internal bool TryFinalizeSessionResume(
        BridgeSessionResumePendingStateV1 expectedPending,
        HybridEdgeOperationAdmissionActivationStateV3 successorActivation,
        out Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(expectedPending);
        ArgumentNullException.ThrowIfNull(successorActivation);
        // The successor is checked against the saga's descriptor before the lock is taken.
        if (string.IsNullOrWhiteSpace(expectedPending.CompletionReceiptCanonicalBase64Url)
            || !IsValidSessionResumeSuccessor(expectedPending, successorActivation))
        {
            configuration = GetConfiguration();
            return false;
        }
        return TryUpdateConfigurationCore(
            current => current.HybridEdge.SessionResumePending == expectedPending
                && current.BusinessId == successorActivation.BusinessId
                && current.DeviceId == successorActivation.CloudBridgeDeviceId
                && string.Equals(current.LocalNode.NodeId?.Trim(), successorActivation.NodeId, StringComparison.Ordinal)
                && string.Equals(current.DeviceToken, expectedPending.ReplacementDeviceToken, StringComparison.Ordinal)
                && current.HybridEdge.OperationAdmissionV3DeviceSessionRevision == current.DeviceSessionRevision
                && current.HybridEdge.OperationAdmissionV3KeyGeneration == successorActivation.KeyGeneration
                && string.Equals(
                    current.HybridEdge.OperationAdmissionV3ActivationReceiptSha256,
                    successorActivation.ActivationReceiptSha256,
                    StringComparison.Ordinal),
            candidate => candidate.HybridEdge.SessionResumePending = null,
            forceDeviceSessionRevision: false,
            out configuration);
    }

    /// <summary>
    /// Uses GetConfiguration, so a development API URL override counts toward the pairing check.
    /// </summary>
    public bool HasStoredDeviceSession()
    {
        return IsPaired(GetConfiguration());
    }

    // Notice about an unreadable configuration this startup fell back
    // from; cleared once the Bridge is paired again.
    public BridgeConfigurationRecovery? GetUnreadableConfigurationNotice()
    {
        return GetConfiguration().UnreadableConfiguration;
    }

    /// <summary>
    /// Also takes the fence, so a reload cannot happen in the middle of a fenced writer's
    /// publication.
    /// </summary>
    public void InvalidateCache()
    {
        using var realtimePublicationFenceLease = _realtimePublicationFence?.Acquire();
        lock (_fileLock)
        {
            // Discard the cached snapshot AND any persistence deferred onto
            // it, so the next read reloads from disk; the configuration
            // revision advances so earlier snapshots read as stale.
            _config = null;
            _configurationLoaded = false;
            _configurationNeedsPersistence = false;
            // For example, with the in-memory revision at 9, invalidation makes it 10; if the file
            // still says 9, the reload keeps max(10, 9) = 10, so a snapshot saved with revision 9
            // is refused.
            _configurationRevision = checked(_configurationRevision + 1);
        }
    }

    /// <summary>
    /// Exposed so that other components can hold the same fence that configuration writes take.
    /// </summary>
    internal LocalNodeRealtimePublicationFence? RealtimePublicationFence => _realtimePublicationFence;

    /// <summary>
    /// Built from the cached configuration, without runtime overrides; a missing node id becomes an
    /// empty string, and the revision is the in-process one.
    /// </summary>
    internal LocalNodeRealtimeConfigurationBinding GetRealtimeConfigurationBinding()
    {
        lock (_fileLock)
        {
            var configuration = GetOrLoadConfigurationLocked();
            return new LocalNodeRealtimeConfigurationBinding(
                configuration.BusinessId,
                configuration.LocalNode.NodeId?.Trim() ?? string.Empty,
                _configurationRevision,
                configuration.HybridEdge.EdgeCacheReadsEnabled);
        }
    }

    public string GetDataPath() => _appDataPath;
    public string GetLogsPath() => Path.Combine(_appDataPath, "logs");
    /// <summary>
    /// Only the path is returned; this class does not create the local-node directory.
    /// </summary>
    public string GetLocalNodePath() => Path.Combine(_appDataPath, "local-node");

    public string GetLocalNodeDatabasePath() => Path.Combine(GetLocalNodePath(), LocalNodeDatabaseFileName);
    public string GetLocalNodeIdentityDatabasePath() => Path.Combine(GetLocalNodePath(), LocalNodeIdentityDatabaseFileName);

    /// <summary>
    /// Must be called under the lock. A loaded cache is returned as is. Otherwise the file is read,
    /// recovered from a copy, or replaced by defaults; the revisions are normalized, the cache is
    /// filled, and whether a write is needed is recorded without writing.
    /// </summary>
    private Configuration GetOrLoadConfigurationLocked()
    {
        if (_configurationLoaded && _config is not null)
        {
            return _config;
        }

        var changed = false;
        var configuration = _config;
        if (configuration is null && File.Exists(_configPath))
        {
            // I/O errors that remain after the read retries propagate from here; only decryption
            // and parse failures come back as an unreadable result.
            var read = ReadConfigurationFile(_configPath);
            if (read.Configuration is not null)
            {
                configuration = read.Configuration;
            }
            else
            {
                // Returns either a restored copy or an unpaired configuration with a notice; both
                // count as a change so that Initialize writes them, after the unreadable bytes are
                // preserved.
                configuration = RecoverUnreadableConfigurationLocked(read);
                changed = true;
            }
        }
        else if (configuration is null)
        {
            configuration = new Configuration();
            changed = true;
        }

        // A negative stored revision is clamped to zero. For example, a fresh process (0) loading
        // a file at 12 gets 12; if defaults had to be filled in, the line below makes it 13.
        _configurationRevision = Math.Max(_configurationRevision, Math.Max(0, configuration.ConfigurationRevision));
        if (configuration.EnsureDefaults())
        {
            changed = true;
        }
        if (changed)
        {
            _configurationRevision = checked(_configurationRevision + 1);
        }

        configuration.ConfigurationRevision = _configurationRevision;
        // A negative stored device session revision is clamped to zero.
        configuration.DeviceSessionRevision = Math.Max(0, configuration.DeviceSessionRevision);
        // The cache holds a clone, so the object obtained from reading or recovery is not shared
        // with it.
        _config = CloneConfiguration(configuration);
        _configurationLoaded = true;
        // The caller (Initialize) persists exactly once under the
        // realtime publication fence. Deferring - rather than writing
        // here - preserves ordering: a caller may need to create the
        // app-data directory before the file can be written.
        _configurationNeedsPersistence = changed;
        return _config;
    }

    /// <summary>
    /// Must be called under the lock with the fence held. Validates the candidate, picks the device
    /// session revision, persists a copy with the next configuration revision, and only then
    /// replaces the cache. If the persist fails, the cache and both revisions stay as they were and
    /// the exception propagates.
    /// </summary>
    private Configuration CommitConfigurationLocked(Configuration candidate, bool forceDeviceSessionRevision)
    {
        var current = GetOrLoadConfigurationLocked();
        // Defaults are applied before validation, so a candidate whose delegate removed a section
        // is filled in rather than rejected.
        candidate.EnsureDefaults();

        // A paired configuration proves a working one: stop describing
        // the machine as broken. The preserved unreadable file is kept.
        if (candidate.UnreadableConfiguration is not null && IsPaired(candidate))
        {
            candidate.UnreadableConfiguration = null;
        }

        ValidateConfiguration(candidate);

        // The API URL is compared exactly here, so "…/api/" versus "…/api" counts as new material
        // and advances the device session revision.
        var materialChanged = !HasSameDeviceSessionMaterial(current, candidate);
        candidate.DeviceSessionRevision = forceDeviceSessionRevision || materialChanged
            ? checked(current.DeviceSessionRevision + 1)
            : current.DeviceSessionRevision;

        // Cloned so that the caller's candidate object is never the cached one.
        var committed = CloneConfiguration(candidate);
        var nextConfigurationRevision = checked(_configurationRevision + 1);
        committed.ConfigurationRevision = nextConfigurationRevision;

        try
        {
            PersistConfigurationLocked(committed);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save configuration");
            throw;
        }

        // Advance both identities only after the new snapshot is durable.
        // A persistence failure must not make a request authenticate or
        // publish against a reverted candidate.
        _configurationRevision = nextConfigurationRevision;
        _config = committed;
        _configurationLoaded = true;
        _configurationNeedsPersistence = false;
        // Another clone goes back to the caller; later changes to it do not reach the cache.
        return CloneConfiguration(committed);
    }

    /// <summary>
    /// Changes only the object it is given; both overrides come from the environment on every call.
    /// </summary>
    private static void ApplyRuntimeOverrides(Configuration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // A development run may override the cloud API base URL.
        var apiUrlOverride = BridgeRuntimeEnvironment.ResolveDevelopmentApiUrlOverrideFromEnvironment();
        if (apiUrlOverride is not null)
        {
            configuration.ApiUrl = apiUrlOverride;
        }

        // So may the local-node API's port, so runs side by side on one machine do not collide.
        if (BridgeRuntimeEnvironment.ResolveDevelopmentLocalNodePortOverrideFromEnvironment() is { } localNodePort)
        {
            configuration.LocalNode.Port = localNodePort;
        }
    }

    /// <summary>
    /// Serializes to UTF-8 JSON, encrypts it with the current secret protection, keeps any
    /// unreadable original first, then replaces config.dat atomically and mirrors the ciphertext to
    /// the backup.
    /// </summary>
    private void PersistConfigurationLocked(Configuration config)
    {
        var json = JsonSerializer.Serialize(config);
        var plaintext = Encoding.UTF8.GetBytes(json);
        var encrypted = BridgeSecretProtection.Current.Protect(plaintext);

        Directory.CreateDirectory(_appDataPath);
        // Must run before the move below, because the move overwrites the unreadable bytes that
        // this copy preserves.
        KeepUnreadableConfigurationBeforeReplacingIt();

        // The ciphertext is fully written under a temporary name and then
        // moved over config.dat, so a crash never leaves a partial file.
        var temporaryPath = _configPath + PendingCopySuffix;
        File.WriteAllBytes(temporaryPath, encrypted);
        File.Move(temporaryPath, _configPath, overwrite: true);

        WriteBackupCopy(encrypted);
    }

    // Secondary, ciphertext copy of every committed configuration for
    // corruption recovery: a later unreadable config.dat falls back to
    // this instead of losing the pairing outright. Best-effort - the save
    // it mirrors already succeeded. A copy failure must not poison the save.
    private void WriteBackupCopy(byte[] encrypted)
    {
        var backupPath = _configPath + BackupCopySuffix;
        var temporaryPath = backupPath + PendingCopySuffix;
        try
        {
            File.WriteAllBytes(temporaryPath, encrypted);
            File.Move(temporaryPath, backupPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex,
                "The Bridge configuration backup copy could not be written; config.dat itself was saved.");
        }
    }

    // An unreadable config.dat never takes the pairing with it: its bytes
    // are kept in a timestamped copy before the next save, and the latest
    // readable backup is restored instead. When none is readable, the
    // Bridge starts unpaired with a notice.
    private Configuration RecoverUnreadableConfigurationLocked(ConfigurationFileRead unreadable)
    {
        var detectedAtUtc = DateTimeOffset.UtcNow;
        _unreadableConfigurationCopyPath = ChooseUnreadableCopyPath(detectedAtUtc);
        var preservedFile = Path.GetFileName(_unreadableConfigurationCopyPath);

        // Candidates are the backup and a leftover staging file.
        var restored = ReadLatestReadableCopy();
        if (restored is not null)
        {
            _logger?.LogWarning(unreadable.Failure,
                "The Bridge configuration could not be read ({Reason}); its latest readable copy is restored. " +
                "The unreadable file is kept as {PreservedFile}.",
                unreadable.Reason, preservedFile);
            return restored;
        }

        _logger?.LogError(unreadable.Failure,
            "The Bridge configuration could not be read ({Reason}); the Bridge starts unpaired and asks for a new " +
            "pairing. The unreadable file is kept as {PreservedFile} and is never deleted.",
            unreadable.Reason, preservedFile);
        // The empty configuration is unpaired; the notice it carries is cleared by the first
        // commit that is paired again.
        return new Configuration
        {
            UnreadableConfiguration = new BridgeConfigurationRecovery(
                unreadable.Reason, preservedFile, detectedAtUtc)
        };
    }

    // Timestamped copy name: several unreadable files (one per run) stay
    // distinguishable and nothing is ever overwritten by a later find.
    // The counter only keeps a same-tick collision from replacing one.
    private string ChooseUnreadableCopyPath(DateTimeOffset detectedAtUtc)
    {
        var stamp = detectedAtUtc.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        for (var counter = 0; ; counter++)
        {
            var candidate = _configPath + UnreadableCopyInfix + stamp +
                            (counter == 0 ? string.Empty : "-" + counter.ToString(CultureInfo.InvariantCulture));
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Copies the current config.dat to the chosen path once. If config.dat has vanished, nothing
    /// is copied but the path is still cleared.
    /// </summary>
    private void KeepUnreadableConfigurationBeforeReplacingIt()
    {
        if (_unreadableConfigurationCopyPath is not { } path)
        {
            return;
        }

        if (File.Exists(_configPath))
        {
            // With overwrite set to false, a file already at this path makes the copy throw, and
            // that exception propagates out of the save.
            File.Copy(_configPath, path, overwrite: false);
        }
        // Once per run: after the first save this run the file on disk is
        // ours, and a later copy would bury the original bytes instead.
        _unreadableConfigurationCopyPath = null;
    }

    /// <summary>
    /// Returns null when neither copy exists or both are unreadable, which sends recovery to the
    /// unpaired path.
    /// </summary>
    private Configuration? ReadLatestReadableCopy()
    {
        // The readable copy with the highest revision wins; an unreadable
        // copy is simply skipped.
        return new[] { _configPath + BackupCopySuffix, _configPath + PendingCopySuffix }
            .Where(File.Exists)
            .Select(path =>
            {
                try
                {
                    // ReadConfigurationFile reports decryption and parse failures as a null
                    // configuration, so only I/O and access errors need catching here.
                    return ReadConfigurationFile(path).Configuration;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return null;
                }
            })
            .OfType<Configuration>()
            .OrderByDescending(configuration => configuration.ConfigurationRevision)
            .FirstOrDefault();
    }

    /// <summary>
    /// Static read with no cache, recovery or revision handling. A missing file, an unreadable file
    /// and almost any exception all give null.
    /// </summary>
    internal static Configuration? TryReadStoredConfiguration(string dataDirectory)
    {
        try
        {
            var configPath = Path.Combine(dataDirectory, ConfigurationFileName);
            return File.Exists(configPath) ? ReadConfigurationFile(configPath).Configuration : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    // One definition of decrypt-then-deserialize shared by startup,
    // recovery and stored-configuration reads.
    private static ConfigurationFileRead ReadConfigurationFile(string path)
    {
        var encrypted = ReadConfigurationBytes(path);
        byte[] plaintext;
        try
        {
            plaintext = BridgeSecretProtection.Current.Unprotect(encrypted);
        }
        catch (System.Security.Cryptography.CryptographicException cryptographicFailure)
        {
            // A decryption failure is classified from the raw ciphertext, so a file protected for
            // another scope gets its own reason instead of "damaged".
            return new ConfigurationFileRead(
                null,
                ClassifyUnprotectFailure(encrypted, cryptographicFailure),
                cryptographicFailure);
        }

        try
        {
            var configuration = JsonSerializer.Deserialize<Configuration>(Encoding.UTF8.GetString(plaintext));
            // A payload that is the JSON literal null decrypts and parses but yields no object,
            // and is treated as damaged.
            return configuration is null
                ? new ConfigurationFileRead(
                    null,
                    "damaged",
                    new JsonException("Bridge configuration payload was null."))
                : new ConfigurationFileRead(configuration, null, null);
        }
        catch (JsonException parseFailure)
        {
            // The bytes decrypted, but the document itself is damaged.
            return new ConfigurationFileRead(null, "damaged", parseFailure);
        }
    }

    /// <summary>
    /// Retries only IOException, which also covers a file that is momentarily missing;
    /// UnauthorizedAccessException is thrown at once. Attempt 0 fails and sleeps 100 ms, attempt 1
    /// fails and sleeps 400 ms, and a failure on attempt 2 is thrown.
    /// </summary>
    private static byte[] ReadConfigurationBytes(string path)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            // A transient IOException (for example during an atomic
            // replace) is retried a limited number of times.
            catch (IOException) when (attempt < ReadRetryDelays.Length)
            {
                Thread.Sleep(ReadRetryDelays[attempt]);
            }
        }
    }

    // A bad-key-state failure on a blob with a readable scope marker means
    // the file belongs to another Windows user or another machine; every
    // other failure is classified as damaged.
    internal static string ClassifyUnprotectFailure(
        ReadOnlySpan<byte> protectedValue,
        System.Security.Cryptography.CryptographicException exception)
    {
        // Both conditions must hold: this exact HResult, and a scope marker that can be read from
        // the blob. Any other combination falls through to "damaged".
        if (exception.HResult == unchecked((int)0x8009000B)
            && BridgeDpapiBlob.TryReadScope(protectedValue, out var scope))
        {
            // A scope other than CurrentUser gives "other_machine"; a CurrentUser scope gives
            // "other_windows_user".
            if (scope != BridgeSecretProtectionScope.CurrentUser)
            {
                return "other_machine";
            }
            return "other_windows_user";
        }

        return "damaged";
    }

    /// <summary>
    /// Requires a token, an API URL and a business id; a BusinessId of 0 still counts as paired
    /// because only null is checked.
    /// </summary>
    private static bool IsPaired(Configuration configuration)
    {
        return !string.IsNullOrWhiteSpace(configuration.DeviceToken)
            && !string.IsNullOrWhiteSpace(configuration.ApiUrl)
            && configuration.BusinessId is not null;
    }

    /// <summary>
    /// Runs on every commit candidate. The accepted port range is 0 through 65535 inclusive.
    /// </summary>
    private static void ValidateConfiguration(Configuration config)
    {
        // A negative revision would suppress every subsequent advance and
        // reintroduce stale-snapshot authorization; refuse it instead.
        if (config.ConfigurationRevision < 0)
        {
            throw new InvalidDataException("Bridge configuration revision cannot be negative.");
        }

        if (config.LocalNode.Port is < 0 or > 65535)
        {
            throw new InvalidDataException("Local Node port is outside the supported range.");
        }
    }

    // Full-snapshot equality intentionally excludes the configuration
    // revision. Same-material pairing retains the current device session;
    // different material must present a distinct device-session generation.
    internal static bool HasSameDeviceSession(Configuration left, Configuration right)
    {
        return string.Equals(left.DeviceToken, right.DeviceToken, StringComparison.Ordinal)
            && string.Equals(left.ApiUrl?.TrimEnd('/'), right.ApiUrl?.TrimEnd('/'), StringComparison.Ordinal)
            && left.BusinessId == right.BusinessId
            && left.DeviceId == right.DeviceId
            && left.DeviceSessionRevision == right.DeviceSessionRevision;
    }

    /// <summary>
    /// Decides whether a commit must advance the device session revision. Unlike
    /// HasSameDeviceSession, the URL is compared exactly and the revision itself is ignored.
    /// </summary>
    private static bool HasSameDeviceSessionMaterial(Configuration left, Configuration right)
    {
        return string.Equals(left.DeviceToken, right.DeviceToken, StringComparison.Ordinal)
            && string.Equals(left.ApiUrl, right.ApiUrl, StringComparison.Ordinal)
            && left.BusinessId == right.BusinessId
            && left.DeviceId == right.DeviceId;
    }

    /// <summary>
    /// ApiUrl is left in place; the revision advance comes from the caller forcing it.
    /// </summary>
    private static void ClearDeviceSession(Configuration config)
    {
        config.DeviceToken = null;
        config.TokenSavedAt = null;
        config.DeviceId = null;
        config.BusinessId = null;
        config.BusinessName = null;
        ClearOperationAdmissionV3ActivationBinding(config);
    }

    /// <summary>
    /// Trims whitespace and trailing slashes before parsing, then accepts only absolute http or
    /// https URLs with no user info and no fragment; a query string is allowed.
    /// </summary>
    private static string NormalizeSessionResumeApiUrl(string apiUrl)
    {
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            throw new ArgumentException("The Bridge session-resume API URL is required.", nameof(apiUrl));
        }

        var normalized = apiUrl.Trim().TrimEnd('/');
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length != 0
            || uri.Fragment.Length != 0)
        {
            throw new ArgumentException("The Bridge session-resume API URL is invalid.", nameof(apiUrl));
        }
        return normalized;
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one '=' pad, trimmed to 43 URL-safe
    /// characters, so every token is 47 characters including the four-character prefix.
    /// </summary>
    private static string GenerateSessionResumeDeviceToken()
    {
        Span<byte> bytes = stackalloc byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return "gcb_" + Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    // The completion must name the request that created the pending saga
    // and agree with the verified challenge and receipt.
    private static bool IsMatchingSessionResumeCompletion(
        BridgeSessionResumePendingStateV1 pending,
        Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeCompletionTransportV1 response,
        Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeChallengeV1 verifiedChallenge,
        Edge.Contracts.Transport.HybridEdgeBridgeSessionResumeCompletionReceiptV1 verifiedReceipt)
    {
        return response.RecoveryRequestId == pending.RecoveryRequestId
            && pending.ChallengeCanonicalBase64Url is not null
            && response.PairingCodeId == verifiedChallenge.PairingCodeId
            && response.ChallengeId == verifiedChallenge.ChallengeId
            && response.RecoveryRequestId == verifiedChallenge.RecoveryRequestId
            && response.PairingCodeId == verifiedReceipt.PairingCodeId
            && response.ChallengeId == verifiedReceipt.ChallengeId
            && response.RecoveryRequestId == verifiedReceipt.RecoveryRequestId
            && verifiedChallenge.Descriptor == pending.Descriptor
            && verifiedChallenge.TokenCommitmentSha256 == pending.TokenCommitmentSha256
            && response.BusinessId == pending.Descriptor.BusinessId
            && verifiedReceipt.Descriptor == pending.Descriptor
            && string.Equals(
                verifiedReceipt.TokenCommitmentSha256,
                pending.TokenCommitmentSha256,
                StringComparison.Ordinal)
            && response.CloudBridgeDeviceId == pending.Descriptor.CloudBridgeDeviceId
            && response.BridgeTokenId == pending.Descriptor.BridgeTokenId
            && response.CurrentKeyGeneration == pending.Descriptor.CurrentKeyGeneration
            && string.Equals(response.CurrentKeyId, pending.Descriptor.CurrentKeyId, StringComparison.Ordinal)
            && string.Equals(
                response.ActivationReceiptSha256,
                pending.Descriptor.ActivationReceiptSha256,
                StringComparison.Ordinal)
            && verifiedReceipt.CompletedAtUtc == response.CompletedAtUtc
            && !string.IsNullOrWhiteSpace(response.CompletionReceiptCanonicalBase64Url)
            && string.Equals(
                EncodeBase64Url(verifiedChallenge.GetCanonicalJsonUtf8()),
                pending.ChallengeCanonicalBase64Url,
                StringComparison.Ordinal)
            && string.Equals(
                EncodeBase64Url(verifiedReceipt.GetCanonicalJsonUtf8()),
                response.CompletionReceiptCanonicalBase64Url,
                StringComparison.Ordinal)
            && response.CompletedAtUtc >= pending.CreatedAtUtc;
    }

    // Unpadded, '-'/'_' alphabet encoding for matching decoded protocol
    // material against response fields.
    private static string EncodeBase64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // The next V3 row is durable only when it names the same Bridge
    // and Edge identity, takes the next key generation, has distinct
    // activation evidence, and carries signing material.
    private static bool IsValidSessionResumeSuccessor(
        BridgeSessionResumePendingStateV1 pending,
        HybridEdgeOperationAdmissionActivationStateV3 successor)
    {
        return successor.BusinessId == pending.Descriptor.BusinessId
            && string.Equals(successor.NodeId, pending.Descriptor.NodeId, StringComparison.Ordinal)
            && successor.CloudBridgeDeviceId == pending.Descriptor.CloudBridgeDeviceId
            && successor.BridgeTokenId == pending.Descriptor.BridgeTokenId
            && successor.KeyGeneration == checked(pending.Descriptor.CurrentKeyGeneration + 1)
            && !string.Equals(
                successor.ActivationReceiptSha256,
                pending.Descriptor.ActivationReceiptSha256,
                StringComparison.Ordinal)
            && successor.ActivationReceiptBytes.Length > 0
            && successor.SigningPublicKeySpki.Length > 0;
    }

    private static void ClearOperationAdmissionV3ActivationBinding(Configuration config)
    {
        ClearOperationAdmissionV3ActivationBinding(config.HybridEdge);
    }

    /// <summary>
    /// Leaves SimpleTrust, its binding and any pending session-resume saga untouched; only the V3
    /// admission binding and the runtime policy are reset.
    /// </summary>
    private static void ClearOperationAdmissionV3ActivationBinding(HybridEdgeConfiguration hybridEdge)
    {
        hybridEdge.OperationAdmissionV3DeviceSessionRevision = null;
        hybridEdge.OperationAdmissionV3KeyGeneration = null;
        hybridEdge.OperationAdmissionV3ActivationReceiptSha256 = null;
        ClearHybridEdgeRuntimePolicy(hybridEdge);
    }

    /// <summary>
    /// Resets every policy flag to disabled and every value to empty or null; with the revision
    /// null, the next valid policy passes IsStrictlyNewerPolicy without comparison.
    /// </summary>
    private static void ClearHybridEdgeRuntimePolicy(HybridEdgeConfiguration hybridEdge)
    {
        hybridEdge.EdgeCacheReadsEnabled = false;
        hybridEdge.OfflineWritesEnabled = false;
        hybridEdge.OfflineWriteCommandTypes = [];
        hybridEdge.OfflineWriteProfileId = string.Empty;
        hybridEdge.OfflineWriteCommandContractSetSha256 = string.Empty;
        hybridEdge.SyncPushEnabled = false;
        hybridEdge.PrinterDispatchEnabled = false;
        hybridEdge.ManagedLanEnabled = false;
        hybridEdge.RuntimePolicyRevision = null;
        hybridEdge.RuntimePolicyIssuedAtUtc = null;
        hybridEdge.RuntimePolicySha256 = null;
    }

    /// <summary>
    /// Besides the evidence match, the policy must be issued for the stored business, device,
    /// device session revision and trimmed node id.
    /// </summary>
    private static bool MatchesRuntimePolicyBinding(
        Configuration configuration,
        BridgeDeviceSessionEvidence expectedSession,
        Shared.HybridEdge.HybridEdgeRuntimePolicyV1 policy)
    {
        return expectedSession.Matches(configuration)
            && configuration.BusinessId == policy.BusinessId
            && configuration.DeviceId == policy.BridgeDeviceId
            && configuration.DeviceSessionRevision == policy.DeviceSessionRevision
            && string.Equals(configuration.LocalNode.NodeId?.Trim(), policy.NodeId, StringComparison.Ordinal);
    }

    /// <summary>
    /// The revision may stay the same, but the issue time must be strictly later. With a stored
    /// policy at revision 5 issued at time T, revision 5 at T plus one second is accepted, while
    /// revision 6 at T and revision 4 at any later time are refused.
    /// </summary>
    private static bool IsStrictlyNewerPolicy(
        HybridEdgeConfiguration current,
        Shared.HybridEdge.HybridEdgeRuntimePolicyV1 candidate)
    {
        return current.RuntimePolicyRevision is null
            || current.RuntimePolicyIssuedAtUtc is null
            || (candidate.PolicyRevision >= current.RuntimePolicyRevision.Value
                && candidate.IssuedAtUtc > current.RuntimePolicyIssuedAtUtc.Value);
    }

    /// <summary>
    /// True only when the stored policy has the same revision and content and was not issued after
    /// the candidate; the candidate is then rebuilt with the stored issue time and hash, which must
    /// pass the integrity check.
    /// </summary>
    private static bool IsEquivalentCurrentPolicy(
        HybridEdgeConfiguration current,
        Shared.HybridEdge.HybridEdgeRuntimePolicyV1 candidate)
    {
        if (current.RuntimePolicyRevision != candidate.PolicyRevision
            || current.RuntimePolicyIssuedAtUtc is null
            || current.RuntimePolicyIssuedAtUtc.Value > candidate.IssuedAtUtc
            || current.EdgeCacheReadsEnabled != candidate.EdgeCacheReadsEnabled
            || current.OfflineWritesEnabled != candidate.OfflineWritesEnabled
            || !current.OfflineWriteCommandTypes.SequenceEqual(
                candidate.OfflineWriteCommandTypes,
                StringComparer.Ordinal)
            || !string.Equals(
                current.OfflineWriteProfileId,
                candidate.OfflineWriteProfileId,
                StringComparison.Ordinal)
            || !string.Equals(
                current.OfflineWriteCommandContractSetSha256,
                candidate.OfflineWriteCommandContractSetSha256,
                StringComparison.Ordinal)
            || current.SyncPushEnabled != candidate.SyncPushEnabled
            || current.PrinterDispatchEnabled != candidate.PrinterDispatchEnabled
            || current.ManagedLanEnabled != candidate.ManagedLanEnabled)
        {
            return false;
        }

        var reconstructed = candidate with
        {
            IssuedAtUtc = current.RuntimePolicyIssuedAtUtc.Value,
            PolicySha256 = current.RuntimePolicySha256 ?? string.Empty
        };
        return reconstructed.HasValidBindingAndIntegrity();
    }

    /// <summary>
    /// Deep-copies the LocalNode and HybridEdge sections and the command-type array, while the
    /// session-resume record and recovery notice are shared by reference. Commits persist a clone,
    /// so any Configuration property not listed here is dropped on the next save.
    /// </summary>
    private static Configuration CloneConfiguration(Configuration config) =>
        new()
        {
            ConfigurationRevision = config.ConfigurationRevision,
            DeviceSessionRevision = config.DeviceSessionRevision,
            DeviceToken = config.DeviceToken,
            ApiUrl = config.ApiUrl,
            TokenSavedAt = config.TokenSavedAt,
            DeviceId = config.DeviceId,
            BusinessId = config.BusinessId,
            BusinessName = config.BusinessName,
            StartWithWindows = config.StartWithWindows,
            MinimizeToTray = config.MinimizeToTray,
            LastEnvironment = config.LastEnvironment,
            UpdateUrl = config.UpdateUrl,
            LocalNode = new LocalNodeConfiguration
            {
                Enabled = config.LocalNode.Enabled,
                Host = config.LocalNode.Host,
                Port = config.LocalNode.Port,
                NodeId = config.LocalNode.NodeId,
                AllowLanAccess = config.LocalNode.AllowLanAccess,
                AllowLanAccessPreferenceSet = config.LocalNode.AllowLanAccessPreferenceSet,
                LanAddress = config.LocalNode.LanAddress,
                LanPort = config.LocalNode.LanPort
            },
            HybridEdge = new HybridEdgeConfiguration
            {
                EdgeCacheReadsEnabled = config.HybridEdge.EdgeCacheReadsEnabled,
                OfflineWritesEnabled = config.HybridEdge.OfflineWritesEnabled,
                OfflineWriteCommandTypes = config.HybridEdge.OfflineWriteCommandTypes.ToArray(),
                OfflineWriteProfileId = config.HybridEdge.OfflineWriteProfileId,
                OfflineWriteCommandContractSetSha256 = config.HybridEdge.OfflineWriteCommandContractSetSha256,
                SyncPushEnabled = config.HybridEdge.SyncPushEnabled,
                PrinterDispatchEnabled = config.HybridEdge.PrinterDispatchEnabled,
                LanAccessEnabled = config.HybridEdge.LanAccessEnabled,
                ManagedLanEnabled = config.HybridEdge.ManagedLanEnabled,
                RuntimePolicyRevision = config.HybridEdge.RuntimePolicyRevision,
                RuntimePolicyIssuedAtUtc = config.HybridEdge.RuntimePolicyIssuedAtUtc,
                RuntimePolicySha256 = config.HybridEdge.RuntimePolicySha256,
                OperationAdmissionV3DeviceSessionRevision = config.HybridEdge.OperationAdmissionV3DeviceSessionRevision,
                OperationAdmissionV3KeyGeneration = config.HybridEdge.OperationAdmissionV3KeyGeneration,
                OperationAdmissionV3ActivationReceiptSha256 = config.HybridEdge.OperationAdmissionV3ActivationReceiptSha256,
                SessionResumePending = config.HybridEdge.SessionResumePending,
                SimpleTrust = config.HybridEdge.SimpleTrust,
                SimpleTrustDeviceSessionRevision = config.HybridEdge.SimpleTrustDeviceSessionRevision,
                SimpleTrustSignedWindows = config.HybridEdge.SimpleTrustSignedWindows,
                CloudInventoryStockDeltaRebase = config.HybridEdge.CloudInventoryStockDeltaRebase,
                SettledOperationReadExclusion = config.HybridEdge.SettledOperationReadExclusion,
                SettledInventoryWalkExclusion = config.HybridEdge.SettledInventoryWalkExclusion,
                SettledStockLineRetirement = config.HybridEdge.SettledStockLineRetirement
            },
            WindowLeft = config.WindowLeft,
            WindowTop = config.WindowTop,
            WindowWidth = config.WindowWidth,
            WindowHeight = config.WindowHeight,
            WindowMaximized = config.WindowMaximized,
            UnreadableConfiguration = config.UnreadableConfiguration
        };

    /// <summary>
    /// Either Configuration is set and both other fields are null, or Configuration is null and
    /// Reason and Failure describe why.
    /// </summary>
    private sealed record ConfigurationFileRead(
        Configuration? Configuration,
        string? Reason,      // "damaged" | "other_machine" | "other_windows_user"
        Exception? Failure);
}
