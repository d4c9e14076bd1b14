/*
 * Describes one option on an inbound order line, with its price and a mapped flag.
 */
namespace DraviLin.Shared.DTOs.Platforms;

public sealed record PlatformInboundOrderOptionDto(
    string ExternalOptionId,
    string Name,
    int Quantity,
    decimal Price,
    bool Mapped);
