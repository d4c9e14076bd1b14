/*
 * Defines two immutable discount ledger entry records, one for a manual discount and one for a
 * campaign discount. Their constructors pass each string, amount and timestamp through a guard
 * helper before storing it, while IsReversed is stored as given. Both records reject unknown JSON
 * members, and both require IsReversed to be present in a payload. Only the manual entry
 * cross-checks its reversal and apply evidence fields against each other.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being silently ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosDiscountManualEntryV1
{
    public PosDiscountManualEntryV1(
        string sourceOperationId, decimal amount, string discountType,
        decimal? percentValue, string reason, string appliedByUserId,
        DateTimeOffset appliedAtUtc, bool isReversed,
        string? reversalSourceOperationId,
        string? reversalCommandSha256,
        string? applyCommandSha256)
    {
        SourceOperationId = PosDiscountLedgerContractGuardV1.ValidateOptionalOperationId(
            sourceOperationId, nameof(sourceOperationId));
        Amount = PosDiscountLedgerContractGuardV1.ValidateMoney(amount, nameof(amount), false);
        // The guard returns the stored discount type and hands back a percent through
        // canonicalPercent, so PercentValue holds that output rather than the raw percentValue
        // argument.
        DiscountType = PosDiscountLedgerContractGuardV1.ValidateDiscount(
            discountType, percentValue, out decimal? canonicalPercent);
        PercentValue = canonicalPercent;
        // The null-forgiving operator only silences the nullable warning on the helper's result
        // and adds no runtime check.
        Reason = PosDiscountLedgerContractGuardV1.ValidateOptionalText(reason, 500, nameof(reason))!;
        AppliedByUserId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            appliedByUserId, nameof(appliedByUserId));
        AppliedAtUtc = PosDiscountLedgerContractGuardV1.ValidateUtc(appliedAtUtc, nameof(appliedAtUtc));
        ReversalSourceOperationId = PosDiscountLedgerContractGuardV1.ValidateOptionalOperationId(
            reversalSourceOperationId, nameof(reversalSourceOperationId));
        ReversalCommandSha256 = PosDiscountLedgerContractGuardV1.ValidateOptionalSha256(
            reversalCommandSha256, nameof(reversalCommandSha256));
        ApplyCommandSha256 = PosDiscountLedgerContractGuardV1.ValidateOptionalSha256(
            applyCommandSha256, nameof(applyCommandSha256));
        IsReversed = isReversed;
        // Reversal evidence is allowed only on a reversed entry, and an apply command hash needs a
        // source operation id. For example, IsReversed false with ReversalCommandSha256 set
        // throws, and so does ApplyCommandSha256 set while SourceOperationId is null.
        if (((!IsReversed) && (ReversalSourceOperationId is not null || ReversalCommandSha256 is not null))
            || (ApplyCommandSha256 is not null && SourceOperationId is null))
        {
            throw new ArgumentException("Discount operation evidence is inconsistent.");
        }
    }

    public string? SourceOperationId { get; }
    public decimal Amount { get; }
    public string DiscountType { get; }
    public decimal? PercentValue { get; }
    public string Reason { get; }
    public string AppliedByUserId { get; }
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset AppliedAtUtc { get; }
    /// <summary>
    /// JsonRequired makes deserialization fail when IsReversed is absent, so a missing flag is
    /// never read as false; JsonInclude lets the serializer set it through the private init
    /// accessor.
    /// </summary>
    [JsonInclude, JsonRequired] public bool IsReversed { get; private init; }
    public string? ReversalSourceOperationId { get; }
    public string? ReversalCommandSha256 { get; }
    public string? ApplyCommandSha256 { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosDiscountCampaignEntryV1
{
    /// <summary>
    /// Unlike the manual entry, this constructor has no cross-field checks, so a reversed or
    /// unreversed entry may carry any validated SourceOperationId, including null.
    /// </summary>
    public PosDiscountCampaignEntryV1(
        string campaignStableSyncId, string? sourceOperationId, decimal amount,
        bool isReversed)
    {
        CampaignStableSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            campaignStableSyncId, nameof(campaignStableSyncId));
        SourceOperationId = PosDiscountLedgerContractGuardV1.ValidateOptionalOperationId(
            sourceOperationId, nameof(sourceOperationId));
        Amount = PosDiscountLedgerContractGuardV1.ValidateMoney(amount, nameof(amount), false);
        IsReversed = isReversed;
    }

    public string CampaignStableSyncId { get; }
    public string? SourceOperationId { get; }
    public decimal Amount { get; }
    [JsonInclude, JsonRequired] public bool IsReversed { get; private init; }
}
