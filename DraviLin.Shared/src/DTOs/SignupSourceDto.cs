/*
 * Carries optional signup attribution: UTM tags, the referring host and a contact phone.
 */
namespace DraviLin.Shared.DTOs;

public sealed class SignupSourceDto
{
    public string? UtmSource { get; set; }
    public string? UtmMedium { get; set; }
    public string? UtmCampaign { get; set; }
    public string? ReferrerHost { get; set; }
    public string? ContactPhone { get; set; }
}
