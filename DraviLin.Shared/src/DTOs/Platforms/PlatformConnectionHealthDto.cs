using System;
using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// Bağlantının genel teknik sağlığı. Teknik içlik: mağaza yayına hazırlığı
/// gibi <c>PlatformStoreSetupDto.Steps</c> zinciri ve oradaki kurallar olduğu
/// gibi yeniden kullanıldı. Yeni bir "sağlık durumu" kuralı YAZILMADI — yalnız o tek
/// kuralın bakıldığı alan okunur, kasıtlı atlanmış kanallar ayrı bir kod ile
/// <c>attention</c> olmadan yansıtılır. Sürücüden TERİM değil; bilgi — ilgili eylemi
/// olan kart kendi terimini bildirir. Okuma modeli.
/// </summary>
public sealed record PlatformConnectionHealthDto(
    string State,
    string Label,
    string Code,
    string Text,
    DateTime? CheckedAtUtc,
    DateTime? ChangedAtUtc,
    IReadOnlyList<PlatformConnectionHealthCheckDto> Checks);

/// <summary>Sağlığı oluşturan tek bir kontrol.</summary>
public sealed record PlatformConnectionHealthCheckDto(
    string Code,
    string Name,
    string State,
    string Label,
    string Text);

/// <summary>Geliştirme/test anahtarı.</summary>
public sealed record PlatformTestKeyRequest(bool Refused);

/// <summary>Geliştirme/test anahtarı.</summary>
public sealed record PlatformTestUnreachableRequest(bool Unreachable);
