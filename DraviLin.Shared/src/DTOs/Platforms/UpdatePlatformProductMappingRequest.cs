namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// Mapping PUT body'si. Null <see cref="ProductId"/> mapping'i cozulmemis yapar. OptionMap'in
/// anahtarlari listing'in external option adlaridir; degerler actual product option.Id degerleridir.
/// </summary>
public sealed record UpdatePlatformProductMappingRequest(
    int? ProductId,
    int? VariantId,
    Dictionary<string, int> OptionMap);
