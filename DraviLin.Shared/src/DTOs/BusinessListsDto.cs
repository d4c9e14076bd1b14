namespace DraviLin.Shared.DTOs;

/// <summary>
/// İşletme düzeyindeki POS preset listeleri: indirim butonları ve iptal nedenleri.
/// </summary>
public sealed record BusinessListsDto(
    IReadOnlyList<DiscountPresetDto> Discounts,
    IReadOnlyList<CancellationReasonPresetDto> CancellationReasons);

/// <summary>
/// Type is free text, so the code that applies a preset decides how Value is read, for example as a
/// percentage or as an amount.
/// </summary>
public sealed record DiscountPresetDto(string Name, string Type, decimal Value);

/// <summary>
/// When RequiresNote is true, choosing this reason should ask the user for a note.
/// </summary>
public sealed record CancellationReasonPresetDto(string Name, bool RequiresNote);
