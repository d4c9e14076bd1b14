/*
 * Defines immutable records for authorizing the redispatch of a technical conflict: a stored
 * authorization, the receipt it holds, and a result type that reports the outcome. The result is
 * built through static factories, and each one fixes which of the receipt and reason fields are
 * set for its kind. Only the authorized outcome carries a receipt.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bundles a receipt with the command type and the permission list the original command required.
/// </summary>
internal sealed record HybridEdgeTechnicalConflictRedispatchStoredAuthorizationV1(
    HybridEdgeTechnicalConflictRedispatchReceiptV1 Receipt,
    string CommandType,
    ImmutableArray<string> OriginalRequiredUserPermissions);

internal sealed record HybridEdgeTechnicalConflictRedispatchResultV1(
    HybridEdgeTechnicalConflictRedispatchResultKindV1 Kind,
    HybridEdgeTechnicalConflictRedispatchReceiptV1? Receipt,
    string? Reason)
{
    /// <summary>
    /// A null receipt throws ArgumentNullException, so an authorized result always has a receipt.
    /// </summary>
    internal static HybridEdgeTechnicalConflictRedispatchResultV1 Authorized(
        HybridEdgeTechnicalConflictRedispatchReceiptV1 receipt)
        => new(
            HybridEdgeTechnicalConflictRedispatchResultKindV1.RedispatchAuthorized,
            receipt ?? throw new ArgumentNullException(nameof(receipt)),
            Reason: null);

    /// <summary>
    /// This outcome and the permission and stale ones carry neither receipt nor reason, so only
    /// Kind tells them apart.
    /// </summary>
    internal static HybridEdgeTechnicalConflictRedispatchResultV1 NotFound()
        => new(
            HybridEdgeTechnicalConflictRedispatchResultKindV1.NotFound,
            Receipt: null,
            Reason: null);

    internal static HybridEdgeTechnicalConflictRedispatchResultV1 PermissionDenied()
        => new(
            HybridEdgeTechnicalConflictRedispatchResultKindV1.PermissionDenied,
            Receipt: null,
            Reason: null);

    internal static HybridEdgeTechnicalConflictRedispatchResultV1 StaleConflict()
        => new(
            HybridEdgeTechnicalConflictRedispatchResultKindV1.StaleConflict,
            Receipt: null,
            Reason: null);

    /// <summary>
    /// The two unavailable outcomes are the only ones with a reason, which is passed on unchecked
    /// and may be null.
    /// </summary>
    internal static HybridEdgeTechnicalConflictRedispatchResultV1 ProofUnavailable(string reason)
        => new(
            HybridEdgeTechnicalConflictRedispatchResultKindV1.NotAppliedProofUnavailable,
            Receipt: null,
            reason);

    internal static HybridEdgeTechnicalConflictRedispatchResultV1 AuthorityUnavailable(string reason)
        => new(
            HybridEdgeTechnicalConflictRedispatchResultKindV1.AuthorityUnavailable,
            Receipt: null,
            reason);
}

/// <summary>
/// Timestamp, hashes and transport state are all strings, and record equality compares all sixteen
/// fields by value.
/// </summary>
internal sealed record HybridEdgeTechnicalConflictRedispatchReceiptV1(
    string AuthorizationId,
    string AuthorizationSha256,
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string PriorAttemptId,
    long PriorAttemptNumber,
    string ConflictResponseSha256,
    string NotAppliedProofKind,
    string NotAppliedProofSha256,
    int OverlayMemberCount,
    string OverlaySetSha256,
    string ReasonCode,
    string RequiredAuthorizationPermission,
    string AuthorizedAtUtc,
    string TransportState);
