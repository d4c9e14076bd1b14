/*
 * Builds an offline cash-payment lease issuance that joins a capability lease with a signed
 * register fence envelope and a shift lifecycle snapshot envelope, and refuses to construct unless
 * all three bind to the same business, branch, user scope, role version, device, lease and open
 * shift. The constructor checks the version, rejects nulls, then calls ValidateExactCashBindings.
 * That method checks both manifests against the lease scope. It then decodes and validates the
 * snapshot payload and uses its register id and epoch to validate the fence payload. Finally it
 * cross-checks both payloads against the command descriptor. Decoded payload bytes are wiped
 * before it returns or throws.
 */
using System;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Atomically issued offline cash-payment lease plus its exact open register
/// fence and shift lifecycle snapshot. These signed domain artifacts are not
/// endpoint-served store inputs and are never credentials.
/// </summary>
public sealed record HybridEdgeOfflineCashPaymentCapabilityLeaseResponseV2
{
    /// <summary>
    /// Versioned cash offline lease delivery contract.
    /// </summary>
    public const int CurrentContractVersion = 2;

    /// <param name="contractVersion">
    /// Must be <see cref="CurrentContractVersion"/>. Clients reject unknown
    /// versions before opening credential-bearing lease or domain envelopes.
    /// </param>
    /// <param name="lease">
    /// Redactable lease authority plus the initial credential until the server
    /// durably stores only its verifier hash.
    /// </param>
    /// <param name="cashRegisterFence">
    /// A newly issued signed open register fence. The protected edge imports it
    /// and may settle only replay/conflict/no-op when the row is already active.
    /// </param>
    /// <param name="cashShiftLifecycleSnapshot">
    /// Coherent parent shift state proving the same register is presently open.
    /// </param>
    public HybridEdgeOfflineCashPaymentCapabilityLeaseResponseV2(
        int contractVersion,
        HybridEdgeOfflineCapabilityLeaseResponseV2 lease,
        EdgeBundleEnvelopeV1 cashRegisterFence,
        EdgeBundleEnvelopeV1 cashShiftLifecycleSnapshot)
    {
        // The version is checked before any null check, so an unsupported version throws
        // ArgumentOutOfRangeException even when other arguments are null.
        if (contractVersion != CurrentContractVersion)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The offline cash payment lease response version is invalid.");
        }

        // Nulls are rejected before validation because ValidateExactCashBindings dereferences
        // Lease.Scope and both manifests without further null checks.
        Lease = lease ?? throw new ArgumentNullException(nameof(lease));
        CashRegisterFence = cashRegisterFence ?? throw new ArgumentNullException(nameof(cashRegisterFence));
        CashShiftLifecycleSnapshot = cashShiftLifecycleSnapshot
            ?? throw new ArgumentNullException(nameof(cashShiftLifecycleSnapshot));

        // Validation reads the just-assigned properties, so any mismatch throws from the
        // constructor and no partially bound instance is returned.
        ValidateExactCashBindings(Lease, CashRegisterFence, CashShiftLifecycleSnapshot);
        ContractVersion = contractVersion;
    }

    /// <summary>
    /// Contract version emitted by this server for the atomic cash issuance.
    /// </summary>
    public int ContractVersion { get; }

    public HybridEdgeOfflineCapabilityLeaseResponseV2 Lease { get; }

    public EdgeBundleEnvelopeV1 CashRegisterFence { get; }

    public EdgeBundleEnvelopeV1 CashShiftLifecycleSnapshot { get; }

    /// <summary>
    /// Overriding ToString replaces the record's default member listing, so the lease with its
    /// token and both signed envelopes stay out of logs and string interpolation; only the type
    /// name appears.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeOfflineCashPaymentCapabilityLeaseResponseV2)} " +
           "{ Lease = [REDACTED], CashRegisterFence = [REDACTED], " +
           "CashShiftLifecycleSnapshot = [REDACTED] }";

    /// <summary>
    /// Throws ArgumentException at the first failing stage: fence manifest, snapshot manifest,
    /// payload validation, then the combined cross-check. The lease scope is the reference for
    /// every comparison.
    /// </summary>
    private static void ValidateExactCashBindings(
        HybridEdgeOfflineCapabilityLeaseResponseV2 lease,
        EdgeBundleEnvelopeV1 fence,
        EdgeBundleEnvelopeV1 snapshot)
    {
        HybridEdgeOfflineCapabilityLeaseScopeV2 scope = lease.Scope;
        // The lease must be for one of the three cash commands. The fence's bundle type, business,
        // branch, user-scope hash and role version must match the scope, with strings compared
        // ordinally so case differences fail.
        if (!IsExactCashCommandType(scope.CommandType)
            || !string.Equals(
                fence.Manifest.BundleType,
                "pos-cash-register-fence-v2",
                StringComparison.Ordinal)
            || fence.Manifest.BusinessId != scope.BusinessId
            || fence.Manifest.BranchId != scope.BranchId
            || !string.Equals(
                fence.Manifest.UserScopeSha256,
                scope.UserScopeSha256,
                StringComparison.Ordinal)
            || fence.Manifest.RoleVersion != scope.RoleVersion)
        {
            throw new ArgumentException(
                "The cash-register fence manifest does not match the lease.",
                nameof(fence));
        }

        // The snapshot gets the same manifest checks under its own bundle type; the command type
        // was already checked in the fence step.
        if (!string.Equals(
                snapshot.Manifest.BundleType,
                "pos-cash-shift-lifecycle-snapshot-v1",
                StringComparison.Ordinal)
            || snapshot.Manifest.BusinessId != scope.BusinessId
            || snapshot.Manifest.BranchId != scope.BranchId
            || !string.Equals(
                snapshot.Manifest.UserScopeSha256,
                scope.UserScopeSha256,
                StringComparison.Ordinal)
            || snapshot.Manifest.RoleVersion != scope.RoleVersion)
        {
            throw new ArgumentException(
                "The cash-shift snapshot manifest does not match the lease.",
                nameof(snapshot));
        }

        // Both buffers start empty so the finally block can zero them unconditionally, even when
        // decoding throws before either is assigned.
        byte[] fencePayload = Array.Empty<byte>();
        byte[] snapshotPayload = Array.Empty<byte>();
        try
        {
            // The snapshot is decoded first because fence validation below needs the register
            // stable sync id and register epoch from the lifecycle.
            snapshotPayload = snapshot.DecodeCanonicalPayloadUtf8();
            // The snapshot validator receives only business, user scope and role version; node,
            // device, bridge and user identities are compared against the snapshot scope in the
            // combined check.
            PosCashShiftLifecycleSnapshotPayloadV1 lifecycle =
                PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                    snapshotPayload,
                    scope.BusinessId,
                    scope.UserScopeSha256,
                    scope.RoleVersion);

            fencePayload = fence.DecodeCanonicalPayloadUtf8();
            // Guids are passed with the "D" format (hyphenated 36-character form) so the validator
            // compares them with the same string form on both sides.
            PosCashRegisterFencePayloadV2 payload =
                PosCashRegisterFencePayloadV2Validator.ParseAndValidate(
                    fencePayload,
                    scope.BusinessId,
                    scope.NodeId,
                    scope.LocalDeviceId,
                    scope.CloudBridgeDeviceId.ToString("D"),
                    scope.BridgeTokenId.ToString("D"),
                    scope.UserId.ToString("D"),
                    scope.UserScopeSha256,
                    scope.RoleVersion,
                    scope.LeaseId.ToString("D"),
                    scope.FencingEpoch,
                    lifecycle.Register.RegisterStableSyncId,
                    lifecycle.Register.RegisterEpoch);

            // The descriptor chosen by command type, contract version and engine version supplies
            // the expected scope key, capability, lease permission and user permission used below.
            HybridEdgePosCommandDescriptorV2 command = HybridEdgePosCommandRegistryV2.Require(
                scope.CommandType,
                scope.CommandContractVersion,
                scope.EngineVersion);
            PosCashRegisterFenceScopeV2 fenceScope = lifecycle.Scope;
            PosCashShiftLifecycleAuthorityV1 authority = lifecycle.Authority;
            // ActiveShift may be null, meaning no shift; that case fails the combined check
            // instead of throwing a null reference.
            PosCashShiftLifecycleStateV1? activeShift = lifecycle.ActiveShift;
            // The authority must be unrevoked, and its fencing epoch and minimum valid epoch must
            // both equal the lease epoch. The active shift must be open and share register, shift
            // and currency with the fence. The snapshot may not outlive the fence: a snapshot
            // expiring at 10:05 with a fence expiring at 10:00 is rejected, while equal times
            // pass.
            if (fenceScope.BranchId != scope.BranchId
                || !string.Equals(fenceScope.NodeId, scope.NodeId, StringComparison.Ordinal)
                || !string.Equals(fenceScope.LocalDeviceId, scope.LocalDeviceId, StringComparison.Ordinal)
                || !string.Equals(
                    fenceScope.CloudBridgeDeviceId,
                    scope.CloudBridgeDeviceId.ToString("D"),
                    StringComparison.Ordinal)
                || !string.Equals(
                    fenceScope.BridgeTokenId,
                    scope.BridgeTokenId.ToString("D"),
                    StringComparison.Ordinal)
                || !string.Equals(fenceScope.UserId, scope.UserId.ToString("D"), StringComparison.Ordinal)
                || !string.Equals(scope.ScopeKey, command.OfflineLeaseScopeKey, StringComparison.Ordinal)
                || !string.Equals(scope.Capability, command.RequiredCapability, StringComparison.Ordinal)
                || !string.Equals(scope.Permission, command.RequiredLeasePermission, StringComparison.Ordinal)
                || !scope.RequiredUserPermissions.Contains(
                    command.RequiredPermission,
                    StringComparer.Ordinal)
                || !string.Equals(authority.LeaseId, scope.LeaseId.ToString("D"), StringComparison.Ordinal)
                || authority.FencingEpoch != scope.FencingEpoch
                || authority.MinimumValidFencingEpoch != scope.FencingEpoch
                || authority.IsRevoked
                || !string.Equals(authority.RequiredPermission, command.RequiredPermission, StringComparison.Ordinal)
                || !string.Equals(authority.Capability, command.RequiredCapability, StringComparison.Ordinal)
                || !string.Equals(authority.CommandType, command.CommandType, StringComparison.Ordinal)
                || !string.Equals(authority.EngineVersion, command.EngineVersion, StringComparison.Ordinal)
                || activeShift is null
                || !activeShift.IsOpen
                || !string.Equals(
                    lifecycle.Register.RegisterStableSyncId,
                    payload.RegisterSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    activeShift.CashShiftStableSyncId,
                    payload.ShiftSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    activeShift.RegisterStableSyncId,
                    payload.RegisterSyncId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    lifecycle.Register.CurrencyCode,
                    payload.Currency,
                    StringComparison.Ordinal)
                || !string.Equals(activeShift.CurrencyCode, payload.Currency, StringComparison.Ordinal)
                || lifecycle.ExpiresAtUtc > payload.ExpiresAtUtc)
            {
                // One message covers every cross-check failure, so the exception does not reveal
                // which field differed.
                throw new ArgumentException(
                    "The exact cash artifacts do not share one parent and child binding.",
                    nameof(snapshot));
            }
        }
        finally
        {
            // Zeroing runs whether validation succeeds or throws, so the decoded plaintext is not
            // left in memory after this method.
            CryptographicOperations.ZeroMemory(fencePayload);
            CryptographicOperations.ZeroMemory(snapshotPayload);
        }
    }

    /// <summary>
    /// Exact ordinal match against three literals: "Payment.Reversed" or a value with extra spaces
    /// is not treated as a cash command.
    /// </summary>
    internal static bool IsExactCashCommandType(string commandType)
        => string.Equals(
               commandType,
               "payment.cash-created",
               StringComparison.Ordinal)
           || string.Equals(
               commandType,
               "payment.reversed",
               StringComparison.Ordinal)
           || string.Equals(
               commandType,
               "payment.refunded",
               StringComparison.Ordinal);
}
