namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// Mapping güncellemesinden sonra, yeni eşleşmeyle varyant bilgisi geri çözülebilecek bekleyen
/// sipariş sayısını döndürür. Normal mapping güncellemesi bekleyen snapshotları otomatik tamamlamaz;
/// kullanıcı "Bekleyenleri Al" ile açık onam verir.
/// </summary>
public sealed record PlatformProductMappingUpdateResponse(
    PlatformProductMappingDto Mapping,
    int OrdersReadyToAccept,
    string Message);
