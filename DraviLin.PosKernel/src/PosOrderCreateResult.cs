/*
 * Carries the outcome of an order-create attempt: the acceptance flag, rejection details, hashes,
 * amounts, line results, and stock, side-effect and campaign outputs. A shorter constructor fills
 * CurrencyCode, ResultingOrder and CampaignMaterializations with null or empty values. Reject
 * builds a refusal with zero amounts and empty arrays.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// If CampaignMaterializations is omitted, it holds default(ImmutableArray) with IsDefault true.
/// This differs from the Empty value that the shorter constructor and Reject pass.
/// </summary>
public sealed record PosOrderCreateResult(
    bool Accepted,
    string? RejectionCode,
    string? RejectionMessage,
    string CanonicalPayloadHash,
    string? DeterministicResultHash,
    Guid? OrderStableId,
    decimal TotalAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    string? CurrencyCode,
    ImmutableArray<PosOrderCreateLineResult> Lines,
    ImmutableArray<PosStockMovementIntent> StockIntents,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents,
    PosOpenOrderSnapshot? ResultingOrder = null,
    ImmutableArray<PosOrderCampaignMaterialization> CampaignMaterializations = default)
{
    /// <summary>
    /// Chains to the primary constructor with currency and resulting order set to null and an empty
    /// campaign list, so results built this way report no currency code.
    /// </summary>
    public PosOrderCreateResult(
        bool Accepted,
        string? RejectionCode,
        string? RejectionMessage,
        string CanonicalPayloadHash,
        string? DeterministicResultHash,
        Guid? OrderStableId,
        decimal TotalAmount,
        decimal TaxAmount,
        decimal FinalAmount,
        ImmutableArray<PosOrderCreateLineResult> Lines,
        ImmutableArray<PosStockMovementIntent> StockIntents,
        ImmutableArray<PosSideEffectIntent> SideEffectIntents)
        : this(
            Accepted,
            RejectionCode,
            RejectionMessage,
            CanonicalPayloadHash,
            DeterministicResultHash,
            OrderStableId,
            TotalAmount,
            TaxAmount,
            FinalAmount,
            null,
            Lines,
            StockIntents,
            SideEffectIntents,
            null,
            ImmutableArray<PosOrderCampaignMaterialization>.Empty)
    {
    }

    /// <summary>
    /// Only the canonical payload hash survives a rejection. Amounts are 0m and every collection is
    /// Empty rather than default, so callers can enumerate them directly.
    /// </summary>
    public static PosOrderCreateResult Reject(string code, string message, string canonicalPayloadHash) =>
        new(
            false,
            code,
            message,
            canonicalPayloadHash,
            null,
            null,
            0m,
            0m,
            0m,
            null,
            ImmutableArray<PosOrderCreateLineResult>.Empty,
            ImmutableArray<PosStockMovementIntent>.Empty,
            ImmutableArray<PosSideEffectIntent>.Empty,
            null,
            ImmutableArray<PosOrderCampaignMaterialization>.Empty);
}
