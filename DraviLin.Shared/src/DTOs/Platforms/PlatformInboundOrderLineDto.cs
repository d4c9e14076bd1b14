/*
 * Describes one inbound platform order line: external product, quantity and prices, an optional
 * link to a local product, and its option entries.
 */
using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.Platforms;

public sealed record PlatformInboundOrderLineDto(
    string ExternalProductId,
    string Name,
    int Quantity,
    decimal UnitPrice,
    decimal TotalPrice,
    string? Note,
    int? MappingId,
    int? ProductId,
    string? ProductName,
    bool Mapped,
    IReadOnlyList<PlatformInboundOrderOptionDto> Options);
