namespace DraviLin.Bridge.Services;

/// <summary>
/// 저장소 경계 처리와 HTTP 응답 생성을 분리하기 위한 v2 결과입니다.
/// </summary>
internal sealed record HybridEdgePosCommandIntakeCoreResultV2(
    HybridEdgePosCommandAdmissionKindV2 Kind,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null,
    Action? AfterResponse = null);
