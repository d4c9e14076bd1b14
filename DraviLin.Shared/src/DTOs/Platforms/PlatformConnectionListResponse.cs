using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// Mağazanın bağlantıları (ayna). Kiracı JWT'sinden tenant okunur ve filtreye
/// yazılır; gövdede/YOLda tenant alanı YOK (gevşetilmiş uç kapatıldı). Yanıtta
/// <c>createInput</c> GİTMEZ. Kilitleri gate'li uç durum bilgisiyle döner.
/// Okuma modeli.
/// </summary>
public sealed record PlatformConnectionListResponse(
    IReadOnlyList<PlatformConnectionDto> Connections);

/// <summary>
/// Önce bağlan (taslak, henüz 'active' değil); tenant JWT'sinden. Mağazayı
/// kaydetme bunu çağırıp dönen Uuid'ı kaydeder.
/// Enum'lar string; <c>credentials</c> non-secret görünür alan SÖZLÜĞÜ
/// — platformun kendi canonical tipine serbest dict yayılmadı.
/// </summary>
public sealed record CreatePlatformConnectionRequest(
    string Channel,
    string DisplayName,
    string ExternalStoreId,
    Dictionary<string, string> Credentials,
    bool AutoAccept,
    int? DefaultPrepMinutes,
    decimal? CommissionPercent,
    string Environment = null,
    bool CloseWhenUnreachable = true);
