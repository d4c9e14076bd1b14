/*
 * Defines the immutable data carriers used when acquiring an offline capability lease. These are a
 * managed-LAN authorization expectation, the acquisition request, a snapshot of the cash shift
 * bound during admission, and the acquisition result. The result has one factory method per
 * outcome kind. Every ToString override shown redacts identities, authorities and state, so
 * logging any of these types prints only non-identifying fields. Only the Acquired outcome carries
 * lease state; every other outcome carries just its kind and a reason string.
 */
using System.Text.Json.Serialization;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>A parent-issued managed-LAN authorization expectation that carries no
/// credential bytes and is not an acquisition on its own.</summary>
internal sealed record HybridEdgeManagedLanAuthorizationExpectation(
    Guid SessionId,
    int BusinessId,
    string NodeId,
    string LocalDeviceId,
    Guid UserId,
    int RoleVersion,
    long FencingEpoch,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc
)
{
    /// <summary>
    /// Each property is initialised from the positional parameter of the same name, so values can
    /// change only through object initialisers or with-expressions.
    /// </summary>
    public Guid SessionId { get; init; } = SessionId;
    public int BusinessId { get; init; } = BusinessId;
    public string NodeId { get; init; } = NodeId;
    public string LocalDeviceId { get; init; } = LocalDeviceId;
    public Guid UserId { get; init; } = UserId;
    public int RoleVersion { get; init; } = RoleVersion;
    public long FencingEpoch { get; init; } = FencingEpoch;
    public DateTimeOffset IssuedAtUtc { get; init; } = IssuedAtUtc;
    public DateTimeOffset ExpiresAtUtc { get; init; } = ExpiresAtUtc;

    public override string ToString()
    {
        // Only RoleVersion and FencingEpoch are printed; the session, node, device, user and
        // timestamps are hidden. The doubled closing brace emits a literal brace in the
        // interpolated string.
        return "HybridEdgeManagedLanAuthorizationExpectation { Session = [REDACTED], Identity = [REDACTED], " +
               $"RoleVersion = {RoleVersion}, FencingEpoch = {FencingEpoch} }}";
    }
}

/// <summary>
/// Only CloudAuthority and PrincipalExpectation must be supplied. The command evidence, LAN
/// expectation and trusted request time default to null, and DeliveryCourier defaults to false.
/// </summary>
internal sealed record HybridEdgeOfflineCapabilityLeaseAcquisitionRequest(
    HybridEdgeOfflineCapabilityLeaseCloudAuthority CloudAuthority,
    HybridEdgePrincipalLeaseLocatorExpectation PrincipalExpectation,
    HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2 CommandEvidence = null,
    HybridEdgeManagedLanAuthorizationExpectation ManagedLanExpectation = null,
    DateTimeOffset? TrustedRequestUtc = null,
    bool DeliveryCourier = false
)
{
    /// <summary>
    /// Every property of this record carries JsonIgnore, so serialising a request with
    /// System.Text.Json writes none of its members.
    /// </summary>
    [JsonIgnore]
    public HybridEdgeOfflineCapabilityLeaseCloudAuthority CloudAuthority { get; init; } = CloudAuthority;
    [JsonIgnore]
    public HybridEdgePrincipalLeaseLocatorExpectation PrincipalExpectation { get; init; } = PrincipalExpectation;
    [JsonIgnore]
    public HybridEdgeOfflineCapabilityLeaseCommandEvidenceV2 CommandEvidence { get; init; } = CommandEvidence;
    [JsonIgnore]
    public HybridEdgeManagedLanAuthorizationExpectation ManagedLanExpectation { get; init; } = ManagedLanExpectation;
    [JsonIgnore]
    public DateTimeOffset? TrustedRequestUtc { get; init; } = TrustedRequestUtc;
    [JsonIgnore]
    public bool DeliveryCourier { get; init; } = DeliveryCourier;

    public override string ToString()
    {
        // The LAN expectation shows only whether it is present, as [NONE] or [BOUND], never its
        // contents.
        return "HybridEdgeOfflineCapabilityLeaseAcquisitionRequest { CloudAuthority = [REDACTED], PrincipalExpectation = [REDACTED], CommandEvidence = [REDACTED], ManagedLanExpectation = " +
               (ManagedLanExpectation is null ? "[NONE]" : "[BOUND]") +
               " }";
    }
}

/// <summary>Mirrors the cash shift that the distinct acquisition challenge bound while
/// the lease admission held <c>BEGIN IMMEDIATE</c>, so the acquirer adopts the same
/// authority instead of re-reading one a local session could later change.</summary>
internal sealed record HybridEdgeAcquiredCashShiftStateV2(
    Guid LeaseId,
    long FencingEpoch,
    string FenceEnvelopeSha256,
    long RegisterEpoch,
    HybridEdgeCurrentCashShiftState CurrentShift
);

/// <summary>
/// The constructor is private, so instances come only from the static factories below, and each
/// factory fixes Kind to match its name.
/// </summary>
internal sealed class HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2
{
    private HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2(
        HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind kind,
        string reason,
        HybridEdgeOfflineCapabilityLeaseStateV2 state,
        HybridEdgeOfflineCashRegisterFenceStateV2 cashRegisterFence,
        HybridEdgeAcquiredCashShiftStateV2 acquiredCashShift = null
    )
    {
        Kind = kind;
        Reason = reason;
        State = state;
        CashRegisterFence = cashRegisterFence;
        AcquiredCashShift = acquiredCashShift;
    }

    internal HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind Kind { get; }
    internal string Reason { get; }
    /// <summary>
    /// State is non-null exactly when Kind is Acquired, because Acquired throws on a null state and
    /// every other factory passes null.
    /// </summary>
    internal HybridEdgeOfflineCapabilityLeaseStateV2 State { get; }
    internal HybridEdgeOfflineCashRegisterFenceStateV2 CashRegisterFence { get; }
    internal HybridEdgeAcquiredCashShiftStateV2 AcquiredCashShift { get; }

    internal static HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 Acquired(
        HybridEdgeOfflineCapabilityLeaseStateV2 state,
        string reason = "offline_capability_lease_v2_acquired",
        HybridEdgeOfflineCashRegisterFenceStateV2 cashRegisterFence = null,
        HybridEdgeAcquiredCashShiftStateV2 acquiredCashShift = null)
    {
        // A null state throws ArgumentNullException, while a null fence or cash shift is accepted
        // and stored as null. Callers that omit reason get the default acquired reason string.
        return new HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2(
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Acquired,
            reason,
            state ?? throw new ArgumentNullException(nameof(state)),
            cashRegisterFence,
            acquiredCashShift);
    }

    /// <summary>
    /// Rejected, AuthorizationDenied, RateLimited and Unavailable differ only in Kind. Each stores
    /// the caller's reason and leaves State, CashRegisterFence and AcquiredCashShift null.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 Rejected(string reason)
    {
        return new HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2(
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Rejected,
            reason,
            null,
            null);
    }

    internal static HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 AuthorizationDenied(string reason)
    {
        return new HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2(
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.AuthorizationDenied,
            reason,
            null,
            null);
    }

    internal static HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 RateLimited(string reason)
    {
        return new HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2(
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.RateLimited,
            reason,
            null,
            null);
    }

    internal static HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2 Unavailable(string reason)
    {
        return new HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2(
            HybridEdgeOfflineCapabilityLeaseAcquisitionResultKind.Unavailable,
            reason,
            null,
            null);
    }

    public override string ToString()
    {
        // Kind and Reason are printed as they are, so a reason string passed to a factory appears
        // in logs; the three state members are always redacted.
        return $"{nameof(HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2)} {{ " +
               $"Kind = {Kind}, Reason = {Reason}, State = [REDACTED], " +
               "CashRegisterFence = [REDACTED], AcquiredCashShift = [REDACTED] }";
    }
}
