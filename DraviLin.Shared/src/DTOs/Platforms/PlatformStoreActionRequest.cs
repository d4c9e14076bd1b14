/*
 * Immutable records carry the data for actions on platform stores, a test store's open status,
 * menu feature support and point-of-sale menu items.
 */
namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// ConnectionIds defaults to null when the caller omits it, and Minutes may be null.
/// </summary>
public sealed record PlatformStoreActionRequest(
    string Action,
    int? Minutes,
    IReadOnlyList<int>? ConnectionIds = null);

public sealed record PlatformStoreActionResultDto(
    int ConnectionId,
    string DisplayName,
    string ChannelName,
    string Outcome,
    string Text);

/// <summary>
/// Returns the message, the per-connection results and a store overview together.
/// </summary>
public sealed record PlatformStoreActionResponse(
    string Message,
    IReadOnlyList<PlatformStoreActionResultDto> Results,
    PlatformStoreOverviewResponse Overview);

public sealed record PlatformTestStoreStatusRequest(bool Open);

public sealed record PlatformTestStoreStatusResponse(string Message);

public sealed record PlatformMenuFeatureDto(
    string Key,
    string Name,
    bool Supported,
    string Note);

/// <summary>
/// VariantId is nullable, so an item can carry a ProductId alone; decimal keeps Price exact.
/// </summary>
public sealed record PlatformMenuPosItemDto(
    int ProductId,
    int? VariantId,
    string Name,
    string CategoryName,
    decimal Price,
    bool OnSale);
