/*
 * Carries an order's cloud-behind state with optional target version, remaining milliseconds and
 * release reason.
 */
namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeCloudBehindViewV1(
    string State,
    long? TargetVersion,
    long? RemainingMs,
    string? ReleaseReason);

internal sealed record HybridEdgeCloudBehindNoticeAnswerV1(
    string OrderStableSyncId,
    string State,
    long? RemainingMs,
    string? ReleaseReason);
