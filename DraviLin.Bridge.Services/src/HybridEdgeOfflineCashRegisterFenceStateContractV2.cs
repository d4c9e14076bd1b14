/*
 * Validates stored V2 cash-register fence records at three levels. Validate checks one fence on
 * its own. ValidateAgainstLease runs Validate and the lease's own ValidateState, then binds the
 * fence to that lease. ValidateSet runs Validate on each retained fence and checks how the fences
 * relate to each other. Each failure becomes an ArgumentException with one shared message,
 * wrapping the Base64 or JSON exception when there is one. IsActiveAt is a separate time test and
 * performs no validation.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static partial class HybridEdgeOfflineCashRegisterFenceStateContractV2
{
    /// <summary>
    /// ValidateSet rejects a set that is empty or holds more than 32 fences.
    /// </summary>
    internal const int MaximumRetainedFenceCount = 32;
    /// <summary>
    /// The Base64 length limit in Validate comes from this cap: (65536 + 2) / 3 * 4 = 87384
    /// characters, the longest padded encoding of 65536 bytes.
    /// </summary>
    internal const int MaximumEnvelopeBytes = 65536;
    /// <summary>
    /// Web defaults supply camelCase names, but case-insensitive matching is turned off and depth
    /// is capped at 8. Any JSON property that does not map onto EdgeBundleEnvelopeV1 makes
    /// deserialization throw, and Validate reports that as invalid state.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJson = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Checks one fence on its own: ids, epochs, principal binding, a strict UTC window, and an
    /// envelope that decodes, fits the size cap, matches its hash and parses as a cash-register
    /// fence bundle.
    /// </summary>
    internal static void Validate(HybridEdgeOfflineCashRegisterFenceStateV2 state)
    {
        ArgumentNullException.ThrowIfNull(state, nameof(state));
        // All field checks run before any decoding, so a record with a bad id, epoch, hash or
        // window never reaches Base64 or JSON work. The length check bounds the buffer that
        // decoding allocates.
        if (state.LeaseId == Guid.Empty ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsValidMonotonicCounter(state.FencingEpoch) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(state.CapabilityTokenSha256) ||
            state.ParentPrincipalLeaseId == Guid.Empty ||
            state.BusinessId <= 0 ||
            state.BranchId is <= 0 ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsBoundedIdentity(state.NodeId) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsBoundedIdentity(state.LocalDeviceId) ||
            state.CloudBridgeDeviceId == Guid.Empty ||
            state.BridgeTokenId == Guid.Empty ||
            state.UserId == Guid.Empty ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(state.UserScopeSha256) ||
            state.RoleVersion <= 0 ||
            state.CashShiftSyncId == Guid.Empty ||
            state.RegisterSyncId == Guid.Empty ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsValidMonotonicCounter(state.RegisterEpoch) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(state.NotBeforeUtc) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsStrictUtc(state.ExpiresAtUtc) ||
            state.ExpiresAtUtc <= state.NotBeforeUtc ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(state.EnvelopeSha256) ||
            string.IsNullOrEmpty(state.CanonicalEnvelopeBase64) ||
            state.CanonicalEnvelopeBase64.Length > (MaximumEnvelopeBytes + 2) / 3 * 4)
        {
            throw InvalidState(nameof(state));
        }

        byte[] utf8;
        try
        {
            // A FormatException from malformed Base64 is wrapped, so callers only ever see
            // ArgumentException.
            utf8 = Convert.FromBase64String(state.CanonicalEnvelopeBase64);
        }
        catch (FormatException exception)
        {
            throw InvalidState(nameof(state), exception);
        }

        try
        {
            // The stored hash is compared against the hash of the decoded bytes themselves, not of
            // the parsed object. An empty decode is rejected separately from the non-empty string
            // check above.
            if (utf8.Length is 0 or > MaximumEnvelopeBytes ||
                !FixedTimeSha256Equals(state.EnvelopeSha256, CanonicalJsonV1.ComputeSha256Hex(utf8)))
            {
                throw InvalidState(nameof(state));
            }

            EdgeBundleEnvelopeV1? envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(utf8, EnvelopeJson);
            }
            catch (JsonException exception)
            {
                throw InvalidState(nameof(state), exception);
            }

            // The manifest must name the fence bundle type with an exact, case-sensitive match.
            // Its issued and fresh-until times must equal the record's NotBeforeUtc and
            // ExpiresAtUtc.
            if (envelope?.Manifest is null ||
                !string.Equals(envelope.Manifest.BundleType, "pos-cash-register-fence-v2", StringComparison.Ordinal) ||
                envelope.Manifest.IssuedAtUtc != state.NotBeforeUtc ||
                envelope.Manifest.FreshUntilUtc != state.ExpiresAtUtc)
            {
                throw InvalidState(nameof(state));
            }
        }
        finally
        {
            // The decoded envelope bytes are cleared whether validation passes or throws.
            CryptographicOperations.ZeroMemory(utf8);
        }
    }

    /// <summary>
    /// After both sides validate independently, every identity field of the fence must equal the
    /// lease's, and the two hash pairs are compared in fixed time. The lease must also pass
    /// IsSupportedCashLease. The fence window must lie inside the lease window, with equal bounds
    /// allowed. Example: for a lease from 10:00 to 12:00, fences of 10:00–12:00 or 10:30–11:00
    /// pass, but a fence starting at 09:59 or ending at 12:01 fails.
    /// </summary>
    internal static void ValidateAgainstLease(
        HybridEdgeOfflineCashRegisterFenceStateV2 state,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease)
    {
        Validate(state);
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        if (!HybridEdgeOfflineCashRegisterFenceStateV2.IsSupportedCashLease(lease) ||
            state.LeaseId != lease.LeaseId ||
            state.FencingEpoch != lease.FencingEpoch ||
            state.ParentPrincipalLeaseId != lease.ParentPrincipalLeaseId ||
            state.BusinessId != lease.BusinessId ||
            state.BranchId != lease.BranchId ||
            state.CloudBridgeDeviceId != lease.CloudBridgeDeviceId ||
            state.BridgeTokenId != lease.BridgeTokenId ||
            state.UserId != lease.UserId ||
            state.RoleVersion != lease.RoleVersion ||
            !Exact(state.NodeId, lease.NodeId) ||
            !Exact(state.LocalDeviceId, lease.LocalDeviceId) ||
            !FixedTimeSha256Equals(state.CapabilityTokenSha256, lease.TokenSha256) ||
            !FixedTimeSha256Equals(state.UserScopeSha256, lease.UserScopeSha256) ||
            state.NotBeforeUtc < lease.NotBeforeUtc ||
            state.ExpiresAtUtc > lease.ExpiresAtUtc)
        {
            throw InvalidState(nameof(state));
        }
    }

    /// <summary>
    /// Every fence must validate, no lease id or epoch may repeat, exactly one fence must carry the
    /// active lease id and epoch pair, and the active epoch must be the highest in the set.
    /// Example: with epochs 3, 5 and 7, an active epoch of 7 passes, while 5 fails because 7 is
    /// higher.
    /// </summary>
    internal static void ValidateSet(HybridEdgeOfflineCashRegisterFenceStateSetV2 stateSet)
    {
        ArgumentNullException.ThrowIfNull(stateSet);
        if (stateSet.ActiveLeaseId == Guid.Empty ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsValidMonotonicCounter(
                stateSet.ActiveFencingEpoch) ||
            stateSet.Fences is null || stateSet.Fences.Count is <= 0 or >
                MaximumRetainedFenceCount)
        {
            throw InvalidState(parameterName: nameof(stateSet));
        }

        var leases = new HashSet<Guid>();
        var epochs = new HashSet<long>();
        var active = 0;
        long highest = 0;
        foreach (var state in stateSet.Fences)
        {
            Validate(state);
            if (!leases.Add(state.LeaseId) || !epochs.Add(state.FencingEpoch))
            {
                throw InvalidState(parameterName: nameof(stateSet));
            }
            if (state.LeaseId == stateSet.ActiveLeaseId &&
                state.FencingEpoch == stateSet.ActiveFencingEpoch)
            {
                active++;
            }
            highest = Math.Max(highest, state.FencingEpoch);
        }
        if (active != 1 || highest != stateSet.ActiveFencingEpoch)
        {
            throw InvalidState(parameterName: nameof(stateSet));
        }
    }

    /// <summary>
    /// A fence is active once NotBeforeUtc has been reached and until ExpiresAtUtc, which is
    /// exclusive. Example: a fence from 10:00 to 11:00 is inactive at exactly 11:00. After expiry
    /// it still counts as active when a current lease is given whose parent branch authority
    /// IsDurableParent accepts.
    /// </summary>
    internal static bool IsActiveAt(
        HybridEdgeOfflineCashRegisterFenceStateV2 state,
        DateTimeOffset trustedNowUtc,
        HybridEdgeOfflineCapabilityLeaseStateV2? currentLease = null) =>
        state.NotBeforeUtc <= trustedNowUtc &&
        (state.ExpiresAtUtc > trustedNowUtc ||
             (currentLease is not null &&
                 HybridEdgeDurableWriterLifetimeV1.IsDurableParent(
                     currentLease.ParentBranchAuthority)));

    /// <summary>
    /// Both values must be well-formed lowercase SHA-256 hex before the fixed-time comparison, so a
    /// malformed value never matches, not even itself.
    /// </summary>
    private static bool FixedTimeSha256Equals(string left, string right) =>
        HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(left) &&
        HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(right) &&
        HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(left, right);
    private static bool Exact(string? left, string? right) =>
        string.Equals(left, right, StringComparison.Ordinal);
    /// <summary>
    /// Every failure carries the same message, so the message alone does not show which check
    /// failed.
    /// </summary>
    private static ArgumentException InvalidState(
        string parameterName,
        Exception? inner = null) => new(
        "The protected V2 cash-register fence state is invalid.",
        parameterName,
        inner);
}
