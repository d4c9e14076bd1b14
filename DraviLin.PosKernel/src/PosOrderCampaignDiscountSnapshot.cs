/*
 * Immutable record holding a campaign discount's sync id, amount and reversal flag.
 */
namespace DraviLin.PosKernel;

public sealed record PosOrderCampaignDiscountSnapshot(
    string CampaignStableSyncId,
    decimal Amount,
    bool IsReversed);
