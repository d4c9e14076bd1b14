/*
 * Creates command admission results of three kinds through factory methods; only Accepted carries
 * a runtime plan, while the other two carry a caller-supplied reason and an optional AfterResponse
 * action.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// v1를 변경하지 않고 v2 전용으로 분리한 명령 경계 판정 결과입니다.
/// </summary>
internal sealed record HybridEdgePosCommandAdmissionEvaluationV2(
    HybridEdgePosCommandAdmissionKindV2 Kind,
    string Reason,
    HybridEdgePosCommandRuntimePlanV2? Plan,
    Action? AfterResponse = null)
{
    /// <summary>
    /// Reason is fixed to "accepted" and AfterResponse stays null, so accepted results never carry
    /// an action.
    /// </summary>
    internal static HybridEdgePosCommandAdmissionEvaluationV2 Accepted(HybridEdgePosCommandRuntimePlanV2 plan) => new(
        HybridEdgePosCommandAdmissionKindV2.Accepted,
        "accepted",
        plan);

    /// <summary>
    /// Plan is null here, so a plan is present only when Kind is Accepted.
    /// </summary>
    internal static HybridEdgePosCommandAdmissionEvaluationV2 RequiresOnline(
        string reason,
        Action? afterResponse = null) => new(
            HybridEdgePosCommandAdmissionKindV2.RequiresOnline,
            reason,
            null,
            afterResponse);

    /// <summary>
    /// Same shape as RequiresOnline; only Kind differs.
    /// </summary>
    internal static HybridEdgePosCommandAdmissionEvaluationV2 Rejected(
        string reason,
        Action? afterResponse = null) => new(
            HybridEdgePosCommandAdmissionKindV2.Rejected,
            reason,
            null,
            afterResponse);
}
