using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// #299 — mağazanın bağlantıları (ayna). Kiracı JWT'sinden tenant okunur ve filtreye
/// yazılır; gövdede/YOLda tenant alanı YOK (gevşetilmiş uç #297'de kapatıldı). Yanıtta
/// <c>createInput</c> GİTMEZ. Kilitleri gate'li uç (#173) durum bilgisiyle döner.
/// Okuma modeli.
/// </summary>
public sealed record PlatformConnectionListResponse(
    IReadOnlyList<PlatformConnectionDto> Connections);

/// <summary>
/// #299 — önce bağlan (taslak, henüz 'active' değil); tenant JWT'sinden. Mağazayı
/// kaydetme (#297) bunu çağırıp dönen Uuid'ı kaydeder.
/// Enum'lar string; <c>credentials</c> non-secret görünür alan SÖZLÜĞÜ
/// (#298 §7 §4.8) — platformun kendi canonical tipine serbest dict yayılmadı.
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
