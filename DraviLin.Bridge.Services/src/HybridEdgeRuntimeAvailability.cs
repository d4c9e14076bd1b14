/*
 * Decides whether the bridge may accept domain writes, using a branch-authority snapshot read from
 * a store and a time read from a trusted clock. The service reads the snapshot first and the time
 * second, and returns a fixed clock-unavailable record if either read throws a recognised clock
 * exception. It then runs ordered checks: missing authority, simple-trust shortcut, supervisor
 * fence, process lease and expiry. The first check that matches decides the returned record. The
 * record's members derive write acceptance and a failure reason from its fields, and
 * command-status queries go to an optional journal.
 */
using System.Globalization;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;
using Microsoft.Extensions.Hosting;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Runtime-only promotion availability: this is not a domain fact and it does
/// not redefine the PosKernel reconciliation state machine.
/// </summary>
public sealed record HybridEdgeRuntimeAvailability(
    bool IsReconciling,
    string Status,
    string? EpochId,
    HybridEdgeBranchAuthorityStateV1? BranchAuthority = null,
    bool DomainIntakeFenced = false,
    bool SimpleTrust = false)
{
    /// <summary>
    /// Reconciling always blocks writes. Under simple trust only the writer-selected flag counts,
    /// and the time check and intake fence are skipped. Otherwise the authority must accept writes
    /// at the given time and no fence may be set. A null authority yields false in both branches.
    /// </summary>
    public bool CanBridgeAcceptDomainWrites(DateTimeOffset trustedNowUtc)
        => !IsReconciling
           && (SimpleTrust
               ? BranchAuthority?.BridgeWriterSelected == true
               : BranchAuthority?.CanBridgeAcceptDomainWrites(trustedNowUtc) == true
                 && !DomainIntakeFenced);

    /// <summary>
    /// The order of checks decides the reason when several apply. For example, a reconciling record
    /// with no authority reports its trimmed Status, not the reconciling code. The authority's time
    /// check is not evaluated here, so expiry shows only when Status is exactly
    /// branch_authority_expired.
    /// </summary>
    public string? OperationalAuthorityFailureReason
    {
        get
        {
            // Records without an authority, such as the unbound or clock-unavailable ones, report
            // their own Status as the reason.
            if (BranchAuthority is null)
                return string.IsNullOrWhiteSpace(Status) ? "branch_authority_read_model_unavailable" : Status.Trim();
            if (IsReconciling)
                return "branch_authority_reconciling";
            if (DomainIntakeFenced)
                return string.IsNullOrWhiteSpace(Status) ? "branch_authority_domain_intake_fenced" : Status.Trim();
            if (!BranchAuthority.BridgeWriterSelected)
                return "branch_authority_bridge_writer_not_selected";
            if (string.Equals(Status, "branch_authority_expired", StringComparison.Ordinal))
                return Status;
            return null;
        }
    }

    /// <summary>
    /// A missing authority denies the printer gateway.
    /// </summary>
    public bool PrinterGatewayAllowed => BranchAuthority?.PrinterGatewayAllowed == true;

    /// <summary>
    /// Only a Mode of exactly "Reconciling", compared ordinally and case-sensitively, marks the
    /// record as reconciling. The fence and simple-trust flags keep their false defaults.
    /// </summary>
    public static HybridEdgeRuntimeAvailability FromBranchAuthority(HybridEdgeBranchAuthorityStateV1 authority)
    {
        ArgumentNullException.ThrowIfNull(authority);
        // The epoch is formatted with the invariant culture, so epoch 42 becomes "42" on every
        // locale.
        return new HybridEdgeRuntimeAvailability(
            string.Equals(authority.Mode, "Reconciling", StringComparison.Ordinal),
            authority.Mode,
            authority.AuthorityEpoch.ToString(CultureInfo.InvariantCulture),
            authority);
    }
}

/// <summary>
/// The store and clock are required and throw on null. The renewal state, simple-trust policy and
/// journal are optional, and each is simply skipped when absent.
/// </summary>
internal sealed class HybridEdgeRuntimeAvailabilityService(
    HybridEdgeBranchAuthorityStore store,
    IHybridEdgeBundleClockHighWater trustedClock,
    HybridEdgeBranchAuthorityRenewalState? branchAuthorityRenewalState = null,
    HybridEdgeSimpleTrustPolicy? simpleTrust = null,
    HybridEdgeCommandJournalV2Store? commandJournal = null) : IHybridEdgeRuntimeAvailability
{
    /// <summary>
    /// Shared immutable results. Callers that need changes get copies through with-expressions.
    /// </summary>
    private static readonly HybridEdgeRuntimeAvailability Unbound = new(
        false,
        "branch_authority_not_bound",
        EpochId: null);

    private static readonly HybridEdgeRuntimeAvailability TrustedClockUnavailable = new(
        false,
        "trusted_clock_unavailable",
        EpochId: null);

    private readonly HybridEdgeBranchAuthorityStore _store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly IHybridEdgeBundleClockHighWater _trustedClock = trustedClock ?? throw new ArgumentNullException(nameof(trustedClock));
    private readonly HybridEdgeBranchAuthorityRenewalState? _branchAuthorityRenewalState = branchAuthorityRenewalState;
    private readonly HybridEdgeSimpleTrustPolicy? _simpleTrust = simpleTrust;

    public async Task<HybridEdgeRuntimeAvailability> GetAsync(
        CancellationToken cancellationToken = default,
        bool publicationFenceAlreadyHeld = false)
    {
        // Cancellation is checked before any store or clock read.
        cancellationToken.ThrowIfCancellationRequested();
        HybridEdgeBranchAuthorityDomainIntakeRuntimeSnapshot snapshot;
        try
        {
            // No publication fence: the health/local-status poller must stay
            // responsive while a handoff transaction holds the gate.
            snapshot = await _store.ReadDomainIntakeRuntimeSnapshotAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsTrustedClockUnavailable(exception))
        {
            return TrustedClockUnavailable;
        }
        // Read after the snapshot. The lease and expiry checks below compare against this time.
        DateTimeOffset trustedNowUtc;
        try
        {
            trustedNowUtc = await _trustedClock.GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsTrustedClockUnavailable(exception))
        {
            return TrustedClockUnavailable;
        }
        var authority = snapshot.Authority;
        if (authority is null)
        {
            // A renewal that requires fail-closed publication replaces the generic unbound status
            // with its own reason.
            var renewal = _branchAuthorityRenewalState?.GetSnapshot();
            return renewal?.RequiresFailClosedPublication == true
                ? new HybridEdgeRuntimeAvailability(
                    false,
                    renewal.Reason,
                    EpochId: null)
                : Unbound;
        }
        // This shortcut runs before the fence and lease checks. With simple trust active and the
        // bridge writer selected, a supervisor fence or an expired lease does not block.
        if (authority.BridgeWriterSelected && _simpleTrust?.IsActive == true)
            return HybridEdgeRuntimeAvailability.FromBranchAuthority(authority) with
            {
                SimpleTrust = true,
            };
        // The supervisor fence counts only when it names the same business, branch, device and
        // epoch and carries a matching state digest. A fence left over from another epoch or
        // device is ignored.
        var fence = snapshot.Supervisor is not null
            && snapshot.Supervisor.DomainIntakeFenced
            && snapshot.Supervisor.BusinessId == authority.BusinessId
            && snapshot.Supervisor.BranchId == authority.BranchId
            && snapshot.Supervisor.BridgeDeviceId == authority.BridgeDeviceId
            && snapshot.Supervisor.AuthorityEpoch == authority.AuthorityEpoch
            && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                snapshot.Supervisor.AuthorityStateDigestSha256,
                authority.StateDigestSha256);
        if (fence)
        {
            return new HybridEdgeRuntimeAvailability(
                false,
                "domain_intake_fenced_printer_only",
                authority.AuthorityEpoch.ToString(CultureInfo.InvariantCulture),
                authority,
                DomainIntakeFenced: true);
        }
        // Only writer-selected authorities need a lease. A missing lease gives null, which fails
        // the != true test and fences intake.
        if (authority.BridgeWriterSelected && snapshot.Lease?.Matches(authority, trustedNowUtc) != true)
        {
            return new HybridEdgeRuntimeAvailability(
                false,
                "domain_intake_process_lease_expired",
                authority.AuthorityEpoch.ToString(CultureInfo.InvariantCulture),
                authority,
                DomainIntakeFenced: true);
        }
        // The writer name is compared exactly, so only "Bridge" with that case triggers the expiry
        // check.
        if (authority.Writer == "Bridge"
            && !authority.CanBridgeAcceptDomainWrites(trustedNowUtc))
        {
            return new HybridEdgeRuntimeAvailability(
                false,
                "branch_authority_expired",
                authority.AuthorityEpoch.ToString(CultureInfo.InvariantCulture),
                authority);
        }
        // Every check passed, so the status mirrors the authority's Mode.
        return HybridEdgeRuntimeAvailability.FromBranchAuthority(authority);
    }

    /// <summary>
    /// Besides the dedicated exception, an InvalidOperationException counts only when its message
    /// matches exactly; any other exception propagates to the caller.
    /// </summary>
    /// <summary>Without a command journal no command status is known.</summary>
    Task<HybridEdgeRuntimeCommandStatus?> IHybridEdgeRuntimeAvailability.QueryCommandStatusAsync(
        string receiptId,
        string? tenantId,
        int? branchId) =>
        commandJournal is null
            ? Task.FromResult<HybridEdgeRuntimeCommandStatus?>(null)
            : commandJournal.ReadRuntimeCommandStatusAsync(receiptId, tenantId, branchId);

    /// <summary>
    /// Falls back to null in the same way when no journal is configured.
    /// </summary>
    Task<HybridEdgeRuntimeCommandStatus?> IHybridEdgeRuntimeAvailability.QueryCommandStatusByOperationalIdentityAsync(
        HybridEdgeOperationalCommandStatusIdentityV6 identity,
        string tenantId,
        int? branchId) =>
        commandJournal is null
            ? Task.FromResult<HybridEdgeRuntimeCommandStatus?>(null)
            : commandJournal.ReadRuntimeCommandStatusByOperationalIdentityAsync(identity, tenantId, branchId);

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the message test applies only to
    /// InvalidOperationException.
    /// </summary>
    private static bool IsTrustedClockUnavailable(Exception exception)
        => exception is HybridEdgeBundleClockUnavailableException
           || exception is InvalidOperationException invalid
           && string.Equals(invalid.Message, "The trusted Bridge clock is not available.", StringComparison.Ordinal);
}
