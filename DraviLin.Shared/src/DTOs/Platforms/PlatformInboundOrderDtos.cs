/*
 * Records carrying a platform order inbox listing, accept and reject requests, the decision result
 * and the reject reasons a client can choose from.
 */
namespace DraviLin.Shared.DTOs.Platforms;

using System.Collections.Generic;

public sealed record PlatformInboxResponse(
    IReadOnlyList<PlatformInboundOrderDto> Orders,
    int PendingCount,
    int NeedsMappingCount,
    string OfflineNote)
{
    /// <summary>
    /// Defaults to an empty list, so responses built without attention data carry an empty
    /// collection rather than null.
    /// </summary>
    public IReadOnlyList<int> AttentionIds { get; init; } = [];
    public IReadOnlyList<string> AttentionKeys { get; init; } = [];
}

public sealed record AcceptPlatformOrderRequest(int? PrepMinutes, int? Version);

public sealed record RejectPlatformOrderRequest(string ReasonCode, string Note, int? Version);

public sealed record PlatformOrderDecisionResponse(
    PlatformInboundOrderDto Order,
    string Message)
{
    /// <summary>
    /// Has no default, so it stays null unless it is set in an initializer.
    /// </summary>
    public string Outcome { get; init; }
}

public sealed record PlatformRejectReasonDto(string Code, string Text);

public sealed record PlatformRejectReasonListResponse(
    IReadOnlyList<PlatformRejectReasonDto> Reasons);
