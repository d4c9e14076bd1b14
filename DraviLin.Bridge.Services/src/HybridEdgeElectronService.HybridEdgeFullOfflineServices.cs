/*
 * Works out which kind of full-offline authority an intake request needs, and whether an
 * authenticated device lease admits it. Classify returns None when the configuration needs no
 * shift authority. It returns RegisterOpen for a request that exactly matches a cash-shift open at
 * expected version 0, and ActiveShift for anything else. The gate receives both admission objects
 * when it is built and checks cancellation before it answers.
 */
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeFullOfflineAuthorityClassifierV1
{
    internal static HybridEdgeFullOfflineAuthorityRequirementV1 Classify(
        Configuration configuration,
        HybridEdgeOperationIntakeRequestV2 request)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(request);
        // When the configuration requires no authority, the request is never inspected, so even a
        // malformed request classifies as None.
        if (!HybridEdgeFullOfflineShiftAuthorityAdmissionV1.RequiresAuthority(configuration))
            return HybridEdgeFullOfflineAuthorityRequirementV1.None;
        // Example: with authority required, a lifecycle "Open" at expected version 0 gives
        // RegisterOpen, while a "Close" or any other operation gives ActiveShift.
        return !IsExactRegisterOpenV2(request)
            ? HybridEdgeFullOfflineAuthorityRequirementV1.ActiveShift
            : HybridEdgeFullOfflineAuthorityRequirementV1.RegisterOpen;
    }

    internal static bool IsExactRegisterOpenV2(
        HybridEdgeOperationIntakeRequestV2 request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The envelope is checked before parsing, and && short-circuits, so the parser runs only
        // if every earlier test passes. A wrong entity, a schema other than 2, any branch id, or a
        // missing, default or non-zero-offset timestamp rejects the request; a +02:00 time fails
        // even when it names the same instant.
        if (!(string.Equals(request.EntityType, "cash-shift", StringComparison.Ordinal) &&
              string.Equals(request.OperationType, "cash-shift.lifecycle", StringComparison.Ordinal) &&
              request.SchemaVersion == 2 &&
              request.BranchId is null &&
              request.CreatedAtUtc is { } created &&
              created != default &&
              created.Offset == TimeSpan.Zero &&
              HybridEdgePosCashShiftLifecycleCommandParserV2.TryParse(
                  request,
                  out var lifecycle) &&
              lifecycle is not null))
        {
            return false;
        }
        // An open must start a brand-new shift: version 0, no closing amount, and one id shared by
        // the stable sync id, operation id and entity id, compared ordinally so that "ABC" and
        // "abc" differ.
        return string.Equals(lifecycle.Operation, "Open", StringComparison.Ordinal) &&
               lifecycle.ExpectedCashShiftVersion == 0 &&
               lifecycle.ActualClosingAmount is null &&
               string.Equals(
                   lifecycle.CashShiftStableSyncId,
                   request.OperationId,
                   StringComparison.Ordinal) &&
               string.Equals(
                   request.EntityId,
                   lifecycle.CashShiftStableSyncId,
                   StringComparison.Ordinal);
    }
}

internal sealed class HybridEdgeFullOfflineAuthorityGateV1
{
    private readonly HybridEdgeFullOfflineShiftAuthorityAdmissionV1 _shiftAuthority;
    private readonly HybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1
        _registerOpenAuthority;

    public HybridEdgeFullOfflineAuthorityGateV1(
        HybridEdgeFullOfflineShiftAuthorityAdmissionV1 shiftAuthority,
        HybridEdgeFullOfflineRegisterOpenAuthorityAdmissionV1 registerOpenAuthority)
    {
        _shiftAuthority = shiftAuthority;
        _registerOpenAuthority = registerOpenAuthority;
    }

    internal Task<bool> IsAdmittedAsync(
        Configuration configuration,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Admission depends on the lease alone: it needs IsValid true and no principal deny
        // reason, and a null lease fails the pattern, giving false.
        return Task.FromResult(
            authenticatedLease is { IsValid: true, PrincipalLeaseDenyReason: null });
    }
}
