/*
 * Resolves the cash-register fence bundle generation pinned by a protected POS command and returns
 * its verified payload. ReadAsync checks the command against its pin and lease binding, builds a
 * lease-state identity, loads the exact lease, then loads the fence state for that lease, and
 * passes both to CreateGeneration. CreateGeneration checks the fence against the lease and matches
 * the envelope and payload hashes to the pin. It also checks the manifest scope against the
 * command and requires the payload to already be canonical JSON. Rejections and the listed parse
 * or store failures all surface as one InvalidDataException, while cancellation passes through
 * unchanged.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeCommandJournalV2ProtectedCashFenceGenerationReader
{
    /// <summary>
    /// Case-sensitive names and disallowed unmapped members make an envelope with a differently
    /// cased or extra property fail with JsonException, which ReadAsync then reports as
    /// unavailable.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJson = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _leaseStateStore;
    private readonly HybridEdgeOfflineCashRegisterFenceStateStoreV2 _cashFenceStateStore;

    public HybridEdgeCommandJournalV2ProtectedCashFenceGenerationReader(
        HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,
        HybridEdgeOfflineCashRegisterFenceStateStoreV2 cashFenceStateStore)
    {
        _leaseStateStore = leaseStateStore
            ?? throw new ArgumentNullException(nameof(leaseStateStore));
        _cashFenceStateStore = cashFenceStateStore
            ?? throw new ArgumentNullException(nameof(cashFenceStateStore));
    }

    internal async ValueTask<HybridEdgeCommandJournalV2ExactGeneration> ReadAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandDispatchBundlePinV2 pin,
        HybridEdgeOfflineCapabilityLeaseBinding binding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(binding);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Pure in-memory checks run first, so a mismatched command or pin never reaches either
            // store.
            ValidateCommandAndPin(command, pin, binding);
            var identity = CreateIdentity(command, binding);
            var leaseId = ParseCanonicalLeaseId(binding.LeaseId);
            // The lease must match every binding value at once: id, fencing epoch, token hash and
            // parent lease; no match yields null and so unavailable.
            var lease = await _leaseStateStore.FindExactAsync(
                    identity,
                    leaseId,
                    binding.FencingEpoch,
                    binding.CapabilityTokenSha256,
                    binding.ParentPrincipalLeaseId,
                    cancellationToken)
                .ConfigureAwait(false)
                ?? throw Unavailable();
            // The fence is looked up with the lease just found, so it cannot be read before the
            // lease lookup succeeds.
            var fence = await _cashFenceStateStore.LoadExactAsync(identity, lease, cancellationToken)
                .ConfigureAwait(false)
                ?? throw Unavailable();

            return CreateGeneration(command, pin, lease, fence);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is, so callers see it as cancellation and not as
            // unavailable data.
            throw;
        }
        catch (InvalidDataException)
        {
            // Already-built unavailable errors are rethrown unchanged instead of being wrapped a
            // second time.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or FormatException or InvalidOperationException
            or JsonException or HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2
            or HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2)
        {
            // Only the filtered exception types are wrapped; any other type, such as
            // OverflowException from CreateIdentity, escapes unchanged.
            throw Unavailable(exception);
        }
    }

    private static HybridEdgeCommandJournalV2ExactGeneration CreateGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandDispatchBundlePinV2 pin,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence)
    {
        // Starting with empty arrays lets the finally block zero all three buffers even when an
        // earlier step throws before they are assigned.
        byte[] envelopeBytes = [];
        byte[] payloadBytes = [];
        byte[] canonical = [];
        try
        {
            HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(
                fence,
                lease);
            envelopeBytes = fence.GetCanonicalEnvelopeUtf8();
            // Both the hash recorded on the fence and a fresh hash of its canonical envelope bytes
            // must equal the pin's generation id, so a fence whose stored hash disagrees with its
            // bytes is rejected.
            if (!FixedTimeEqualsSha256(fence.EnvelopeSha256, pin.GenerationId)
                || !FixedTimeEqualsSha256(
                    CanonicalJsonV1.ComputeSha256Hex(envelopeBytes),
                    pin.GenerationId))
            {
                throw Unavailable();
            }

            var envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(
                envelopeBytes,
                EnvelopeJson) ?? throw Unavailable();
            // The manifest must name the cash-fence bundle type and the command's business,
            // branch, role version and user scope, and it must carry the pin's snapshot version
            // and payload hash.
            if (!string.Equals(envelope.Manifest.BundleType, "pos-cash-register-fence-v2", StringComparison.Ordinal)
                || envelope.Manifest.BusinessId != command.BusinessId
                || envelope.Manifest.BranchId != command.BranchId
                || envelope.Manifest.RoleVersion != command.RoleVersion
                || !FixedTimeEqualsSha256(
                    envelope.Manifest.UserScopeSha256,
                    command.UserScopeSha256)
                || !string.Equals(
                    envelope.Manifest.SnapshotVersion,
                    pin.SnapshotVersion,
                    StringComparison.Ordinal)
                || !FixedTimeEqualsSha256(envelope.PayloadSha256, pin.PayloadSha256))
            {
                throw Unavailable();
            }

            payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(payloadBytes);
            // The payload must be byte-identical to its own canonical form. For example, a payload
            // with extra whitespace canonicalizes to different bytes and is rejected. The raw
            // bytes must then also hash to the pin's payload hash.
            if (!CryptographicOperations.FixedTimeEquals(payloadBytes, canonical)
                || !FixedTimeEqualsSha256(
                    CanonicalJsonV1.ComputeSha256Hex(payloadBytes),
                    pin.PayloadSha256))
            {
                throw Unavailable();
            }

            // The issued, fresh-until and stale-until times are taken from the manifest only after
            // every check above has passed.
            return new HybridEdgeCommandJournalV2ExactGeneration(
                pin,
                payloadBytes,
                envelope.Manifest.IssuedAtUtc,
                envelope.Manifest.FreshUntilUtc,
                envelope.Manifest.StaleUntilUtc,
                true);
        // Every transient canonical copy is internal to this short load and is
        // zeroed before returning or propagating any validation failure.
        }
        finally
        {
            CryptographicOperations.ZeroMemory(envelopeBytes);
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static void ValidateCommandAndPin(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandDispatchBundlePinV2 pin,
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        // Exactly one cash-fence pin may exist on the command, and the given pin must be that one.
        // With two fence pins the command is rejected even if one of them equals the pin.
        int cashFencePinCount = command.BundlePins.Count(candidate =>
            string.Equals(candidate.BundleType, "pos-cash-register-fence-v2", StringComparison.Ordinal));
        // Besides scope equality between pin and command, the command's permission lease id and
        // fencing epoch must equal the binding's, which ties the lease lookup to this command.
        if (!HybridEdgeCommandJournalV2ProtectedCashCommandTypes.IsSupported(command.CommandType)
            || !string.Equals(pin.BundleType, "pos-cash-register-fence-v2", StringComparison.Ordinal)
            || cashFencePinCount != 1
            || !command.BundlePins.Contains(pin)
            || pin.BusinessId != command.BusinessId
            || pin.BranchId != command.BranchId
            || pin.RoleVersion != command.RoleVersion
            || !FixedTimeEqualsSha256(pin.UserScopeSha256, command.UserScopeSha256)
            || !string.Equals(pin.NodeId, command.NodeId, StringComparison.Ordinal)
            || !string.Equals(pin.DeviceId, command.DeviceId, StringComparison.Ordinal)
            || !string.Equals(
                command.PermissionLeaseId,
                binding.LeaseId,
                StringComparison.Ordinal)
            || command.FencingEpoch != binding.FencingEpoch)
        {
            throw Unavailable();
        }
    }

    private static HybridEdgeOfflineCapabilityLeaseStateIdentityV2 CreateIdentity(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        // The user id must parse in "D" form, be non-empty and round-trip exactly. An uppercase
        // GUID string parses but fails the comparison, because ToString("D") yields lowercase.
        if (!Guid.TryParseExact(command.UserId, "D", out Guid userId)
            || userId == Guid.Empty
            || !string.Equals(command.UserId, userId.ToString("D"), StringComparison.Ordinal))
        {
            throw Unavailable();
        }

        // The checked cast throws OverflowException for a branch id outside the int range instead
        // of wrapping it silently.
        return HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
            command.Descriptor,
            command.BusinessId,
            command.BranchId is { } branchId
                ? checked((int)branchId)
                : null,
            nodeId: command.NodeId,
            localDeviceId: command.DeviceId,
            cloudDeviceId: binding.CloudBridgeDeviceId,
            bridgeTokenId: binding.BridgeTokenId,
            userId,
            command.UserScopeSha256,
            command.RoleVersion);
    }

    private static Guid ParseCanonicalLeaseId(string value)
    {
        // Lease ids follow the same canonical rule as user ids: lowercase hyphenated "D" form, not
        // all zeros, and an exact round trip.
        if (!Guid.TryParseExact(value, "D", out Guid result) || result == Guid.Empty
            || !string.Equals(value, result.ToString("D"), StringComparison.Ordinal))
        {
            throw Unavailable();
        }

        return result;
    }

    private static bool FixedTimeEqualsSha256(string left, string right)
    {
        // Both values must be 64 characters, the length of a hex SHA-256 digest, before their
        // ASCII bytes are compared in fixed time. The comparison is case-sensitive, so uppercase
        // and lowercase hex of the same digest do not match.
        return !string.IsNullOrEmpty(left)
            && !string.IsNullOrEmpty(right)
            && left.Length == 64
            && right.Length == 64
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(left),
                Encoding.ASCII.GetBytes(right));
    }

    private static InvalidDataException Unavailable(Exception? inner = null)
    {
        // Every rejection carries this same message; the only difference between them is the
        // optional inner exception.
        return new InvalidDataException(
            "The exact protected cash-register fence generation is unavailable.",
            inner);
    }
}
