/*
 * Pairs a read outcome string and optional message with the menu.
 */
namespace DraviLin.Shared.DTOs.Platforms;

public sealed record PlatformMenuReadResponse(
    string Outcome,
    string? Message,
    PlatformMenuResponse Menu);
