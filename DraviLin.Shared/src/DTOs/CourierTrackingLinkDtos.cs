/*
 * Carries tracking links for orders as a list of order id, stable sync id and URL entries inside
 * one response wrapper.
 */
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class CourierTrackingLinksResponse
{
    public List<CourierTrackingLinkDto> Items { get; set; } = new();
}

public class CourierTrackingLinkDto
{
    public int OrderId { get; set; }

    public Guid OrderStableSyncId { get; set; }

    public string TrackingUrl { get; set; } = string.Empty;
}
