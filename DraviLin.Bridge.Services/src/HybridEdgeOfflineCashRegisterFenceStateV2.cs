/*
 * Turns an offline cash-payment capability lease and a verified cash-register fence bundle into a
 * fence state record. CreateVerified runs cheap checks on the lease and the verification result
 * first. It then parses the bundle payload against identity values taken from the lease and checks
 * the time window. Last, it builds the record and runs the contract validators on it. The record
 * keeps the canonical response body as base64 plus its SHA-256 hex, and the set record groups
 * fences under one active lease id and epoch.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Both constructors use the same fixed message, and the second keeps the cause as InnerException.
/// </summary>
internal sealed class HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2 : Exception
{
    internal HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2() : base("The protected V2 cash-register fence state is unavailable.") { }
    internal HybridEdgeOfflineCashRegisterFenceStateUnavailableExceptionV2(Exception inner) : base("The protected V2 cash-register fence state is unavailable.", inner) { }
}
internal sealed record HybridEdgeOfflineCashRegisterFenceStateV2(
    Guid LeaseId, long FencingEpoch, string CapabilityTokenSha256,
    Guid ParentPrincipalLeaseId, int BusinessId, int? BranchId, string NodeId, string LocalDeviceId,
    Guid CloudBridgeDeviceId, Guid BridgeTokenId, Guid UserId, string UserScopeSha256, int RoleVersion,
    Guid CashShiftSyncId, Guid RegisterSyncId, long RegisterEpoch,
    DateTimeOffset NotBeforeUtc, DateTimeOffset ExpiresAtUtc, string EnvelopeSha256, string CanonicalEnvelopeBase64)
{
    /// <summary>
    /// Throws ArgumentException for every rejection, so callers handle a single exception type.
    /// </summary>
    internal static HybridEdgeOfflineCashRegisterFenceStateV2 CreateVerified(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease, HybridEdgeBundleVerification verification,
        Guid expectedRegisterSyncId, long expectedRegisterEpoch)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        // The register sync id must be non-empty and the epoch must pass the monotonic counter
        // check. The bundle must be valid and Fresh, with envelope, body and time present, and its
        // type must match exactly.
        if (expectedRegisterSyncId == Guid.Empty || !HybridEdgeOfflineCapabilityLeaseStateContractV2.IsValidMonotonicCounter(expectedRegisterEpoch) || !IsSupportedCashLease(lease) || verification is not { IsValid: true, Freshness: HybridEdgeBundleFreshness.Fresh, Envelope: not null, ResponseBody: not null, VerifiedAtUtc: not null } || !string.Equals(verification.Envelope.Manifest.BundleType, "pos-cash-register-fence-v2", StringComparison.Ordinal))
        { throw new ArgumentException("The verified V2 cash-register fence is invalid.", nameof(verification)); }
        // The body is copied into its own array so the finally block can zero it whatever the
        // outcome.
        var envelope = verification.Envelope; var verifiedAtUtc = verification.VerifiedAtUtc.GetValueOrDefault(); var utf8 = verification.CanonicalResponseBodyUtf8.ToArray();
        // The catch turns JSON, format, data and operation errors into ArgumentException, with the
        // original error kept as the cause.
        try {
            var payload = PosCashRegisterFencePayloadV2Validator.ParseAndValidate(envelope.DecodeCanonicalPayloadUtf8(), lease.BusinessId, lease.NodeId, lease.LocalDeviceId, lease.CloudBridgeDeviceId.ToString("D"), lease.BridgeTokenId.ToString("D"), lease.UserId.ToString("D"), lease.UserScopeSha256, lease.RoleVersion, lease.LeaseId.ToString("D"), lease.FencingEpoch, expectedRegisterSyncId.ToString("D"), expectedRegisterEpoch);
            // The verification time must fall inside the payload window, whose end is exclusive.
            // With a NotBefore of 10:00 and an ExpiresAt of 10:05, a check at 10:05 is rejected.
            // The fence may not outlive the lease, and the manifest times must equal the payload
            // times.
            if (verifiedAtUtc < payload.NotBeforeUtc || verifiedAtUtc >= payload.ExpiresAtUtc || payload.ExpiresAtUtc > lease.ExpiresAtUtc || envelope.Manifest.IssuedAtUtc != payload.NotBeforeUtc || envelope.Manifest.FreshUntilUtc != payload.ExpiresAtUtc || envelope.Manifest.StaleUntilUtc != payload.ExpiresAtUtc || !Guid.TryParseExact(payload.ShiftSyncId, "D", out var cashShiftSyncId) || cashShiftSyncId == Guid.Empty)
            { throw new ArgumentException("The verified V2 cash-register fence is not active.", nameof(verification)); }
            var state = new HybridEdgeOfflineCashRegisterFenceStateV2(lease.LeaseId, lease.FencingEpoch, lease.TokenSha256, lease.ParentPrincipalLeaseId, lease.BusinessId, lease.BranchId, lease.NodeId, lease.LocalDeviceId, lease.CloudBridgeDeviceId, lease.BridgeTokenId, lease.UserId, lease.UserScopeSha256, lease.RoleVersion, cashShiftSyncId, expectedRegisterSyncId, expectedRegisterEpoch, payload.NotBeforeUtc, payload.ExpiresAtUtc, CanonicalJsonV1.ComputeSha256Hex(utf8), Convert.ToBase64String(utf8));
            HybridEdgeOfflineCashRegisterFenceStateContractV2.Validate(state); HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(state, lease); return state;
        } catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException or InvalidDataException or InvalidOperationException) { throw new ArgumentException("The verified V2 cash-register fence is invalid.", nameof(verification), exception); }
        finally { CryptographicOperations.ZeroMemory(utf8); }
    }
    /// <summary>
    /// Corrupt stored base64 surfaces as InvalidDataException rather than FormatException.
    /// </summary>
    internal byte[] GetCanonicalEnvelopeUtf8() { try { return Convert.FromBase64String(CanonicalEnvelopeBase64); } catch (FormatException exception) { throw new InvalidDataException("The protected V2 cash-register fence envelope is invalid.", exception); } }
    /// <summary>
    /// Redacts every field so identifiers and the envelope stay out of logs.
    /// </summary>
    public override string ToString() => "HybridEdgeOfflineCashRegisterFenceStateV2 { Lease = [REDACTED], Principal = [REDACTED], CashShift = [REDACTED], Envelope = [REDACTED] }";
    /// <summary>
    /// Left out of System.Text.Json serialization.
    /// </summary>
    [JsonIgnore] public string CanonicalEnvelopeBase64 { get; init; } = CanonicalEnvelopeBase64;
    /// <summary>
    /// Only three payment command types qualify. The registry descriptor must match the lease scope
    /// key and list the fence bundle as required, and lookup failures return false instead of
    /// throwing.
    /// </summary>
    internal static bool IsSupportedCashLease(HybridEdgeOfflineCapabilityLeaseStateV2 lease)
    {
        if (lease.CommandType is not ("payment.cash-created" or "payment.reversed" or "payment.refunded")) { return false; }
        try { var descriptor = HybridEdgePosCommandRegistryV2.Require(lease.CommandType, lease.CommandContractVersion, lease.EngineVersion); return string.Equals(lease.ScopeKey, descriptor.OfflineLeaseScopeKey, StringComparison.Ordinal) && descriptor.RequiredBundleTypes.Contains("pos-cash-register-fence-v2", StringComparer.Ordinal); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { return false; }
    }
}
/// <summary>
/// Pairs a list of fence states with one active lease id and fencing epoch.
/// </summary>
internal sealed record HybridEdgeOfflineCashRegisterFenceStateSetV2(
    Guid ActiveLeaseId, long ActiveFencingEpoch, IReadOnlyList<HybridEdgeOfflineCashRegisterFenceStateV2> Fences);
