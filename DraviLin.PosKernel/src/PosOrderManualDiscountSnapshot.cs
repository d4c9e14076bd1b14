/*
 * Immutable record of one manual discount, holding its apply details and nullable reversal fields.
 */
using System;

namespace DraviLin.PosKernel;

/// <summary>
/// As a record it compares by value, so snapshots with identical fields are equal.
/// </summary>
public sealed record PosOrderManualDiscountSnapshot(
    string SourceOperationId,
    decimal Amount,
    string DiscountType,
    decimal? PercentValue,
    string Reason,
    string AppliedByUserId,
    DateTimeOffset AppliedAtUtc,
    bool IsReversed,
    string? ReversalSourceOperationId,
    string? ReversalCommandSha256,
    string ApplyCommandSha256);
