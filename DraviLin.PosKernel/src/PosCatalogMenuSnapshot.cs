using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Full POS-side seçeneklendirmeli ürün ayak izi: ürünün kendisi, kombo içeriği ve
/// modifier seçenek grupları.
/// </summary>
public sealed record PosCatalogMenuSnapshot(
    string StableSyncId,
    string Name,
    decimal Price,
    bool IsActive,
    ImmutableArray<PosCatalogMenuItemSnapshot> Items);

/// <summary>
/// Tek bir kombo içeriği veya modifier seçeneği.
/// </summary>
public sealed record PosCatalogMenuItemSnapshot(
    string StableSyncId,
    string ProductStableSyncId,
    int Quantity,
    decimal? OverridePrice,
    string SelectionType,
    int? ChoiceGroupId,
    string? ChoiceGroupName,
    bool IsDefaultChoice,
    int ChoiceGroupMaxSelections,
    int SortOrder);
