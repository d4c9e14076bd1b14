namespace DraviLin.Bridge.Services;

/// <summary>
/// Redispatch of commands parked by a technical conflict. A supervisor (one who may approve cash
/// differences) who also holds every permission the parked command required authorizes its
/// resend once the contract fault is remediated; the journal verifies the conflict's signed
/// evidence and the not-applied proof, and returns the command to pending with the receipt.
/// </summary>
internal sealed class HybridEdgeTechnicalConflictRedispatchServiceV1
{
    internal const int ContractVersion = 1;
    internal const string ReasonCode = "technical_contract_remediated";
    internal const string RequiredAuthorizationPermission = "CanApproveCashDifference";

    private readonly HybridEdgeCommandJournalV2Store _journal;

    public HybridEdgeTechnicalConflictRedispatchServiceV1(HybridEdgeCommandJournalV2Store journal)
    {
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
    }

    /// <summary>True when the request is the one contract this service answers.</summary>
    internal static bool IsValidRequest(HybridEdgeTechnicalConflictRedispatchRequestV1? request)
        => request is { ContractVersion: ContractVersion, ReasonCode: ReasonCode } &&
           HybridEdgeOfflineCapabilityLeaseStateContractV2.IsLowercaseSha256(request.ConflictResponseSha256);

    /// <summary>
    /// Authorizes the resend of the parked command under <paramref name="receiptId"/> on this
    /// lease's business and node. <paramref name="hasPermission"/> answers for the lease's role.
    /// </summary>
    internal async Task<HybridEdgeTechnicalConflictRedispatchResultV1> RedispatchAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        string receiptId,
        HybridEdgeTechnicalConflictRedispatchRequestV1 request,
        Func<string, bool> hasPermission,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(hasPermission);
        if (lease is not { IsValid: true, BusinessId: { } businessId, NodeId: { Length: > 0 } nodeId,
                DeviceId: { Length: > 0 } deviceId, UserId: { Length: > 0 } userId, RoleVersion: > 0 and var roleVersion })
        {
            return HybridEdgeTechnicalConflictRedispatchResultV1.PermissionDenied();
        }

        if (!hasPermission(RequiredAuthorizationPermission))
        {
            return HybridEdgeTechnicalConflictRedispatchResultV1.PermissionDenied();
        }

        HybridEdgeTechnicalConflictRedispatchPreparationV1? preparation;
        try
        {
            preparation = await _journal.PrepareTechnicalConflictRedispatchAsync(businessId, nodeId, receiptId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            return HybridEdgeTechnicalConflictRedispatchResultV1.NotFound();
        }
        catch (InvalidDataException)
        {
            return HybridEdgeTechnicalConflictRedispatchResultV1.ProofUnavailable("technical_redispatch_evidence_invalid");
        }

        if (preparation is null)
        {
            return HybridEdgeTechnicalConflictRedispatchResultV1.NotFound();
        }

        // The supervisor must be able to run the parked command themself.
        if (!preparation.OriginalRequiredUserPermissions.IsDefault &&
            !preparation.OriginalRequiredUserPermissions.All(hasPermission))
        {
            return HybridEdgeTechnicalConflictRedispatchResultV1.PermissionDenied();
        }

        // The terminal names the conflict it saw; a newer conflict on the same receipt is not
        // the one it decided on.
        if (!string.Equals(preparation.ConflictResponseSha256, request.ConflictResponseSha256, StringComparison.Ordinal))
        {
            return HybridEdgeTechnicalConflictRedispatchResultV1.StaleConflict();
        }

        try
        {
            var receipt = await _journal.AuthorizeTechnicalConflictRedispatchAsync(
                    preparation, ReasonCode, RequiredAuthorizationPermission, deviceId, userId, roleVersion,
                    cancellationToken)
                .ConfigureAwait(false);
            return receipt is null
                ? HybridEdgeTechnicalConflictRedispatchResultV1.StaleConflict()
                : HybridEdgeTechnicalConflictRedispatchResultV1.Authorized(receipt);
        }
        catch (InvalidDataException)
        {
            return HybridEdgeTechnicalConflictRedispatchResultV1.ProofUnavailable("technical_redispatch_evidence_invalid");
        }
        catch (InvalidOperationException exception)
        {
            return HybridEdgeTechnicalConflictRedispatchResultV1.AuthorityUnavailable(exception.Message);
        }
    }
}
