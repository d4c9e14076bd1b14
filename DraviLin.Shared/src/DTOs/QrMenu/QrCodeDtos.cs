using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// QR kod oluşturma isteği
/// </summary>
public record CreateQrCodeRequest
{
    /// <summary>
    /// QR kod adı (örn: "Masa 1", "Terasvasta 3")
    /// </summary>
    [Required(ErrorMessage = "QR kod adı zorunludur")]
    [StringLength(100, ErrorMessage = "QR kod adı en fazla 100 karakter olabilir")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// QR kod tipi: table, takeaway
    /// </summary>
    [Required(ErrorMessage = "QR kod tipi zorunludur")]
    [RegularExpression("^(table|takeaway)$", ErrorMessage = "Geçerli değerler: table, takeaway")]
    public string Type { get; set; } = "table";

    /// <summary>
    /// Masa ID'si (sadece table tipi için)
    /// </summary>
    public int? TableId { get; set; }

    /// <summary>
    /// Son kullanma tarihi (opsiyonel)
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// QR kod güncelleme isteği
/// </summary>
public record UpdateQrCodeRequest
{
    /// <summary>
    /// QR kod adı
    /// </summary>
    [StringLength(100, ErrorMessage = "QR kod adı en fazla 100 karakter olabilir")]
    public string? Name { get; set; }

    /// <summary>
    /// QR kod tipi
    /// </summary>
    [RegularExpression("^(table|takeaway)$", ErrorMessage = "Geçerli değerler: table, takeaway")]
    public string? Type { get; set; }

    /// <summary>
    /// Masa ID'si
    /// </summary>
    public int? TableId { get; set; }

    /// <summary>
    /// Aktif mi?
    /// </summary>
    public bool? IsActive { get; set; }

    /// <summary>
    /// Son kullanma tarihi
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// Toplu QR kod oluşturma isteği
/// </summary>
public record BulkCreateQrCodesRequest
{
    /// <summary>
    /// Oluşturulacak QR kod sayısı
    /// </summary>
    [Required(ErrorMessage = "Sayı zorunludur")]
    [Range(1, 1000, ErrorMessage = "Sayı 1 ile 1000 arasında olmalıdır")]
    public int Count { get; set; } = 1;

    /// <summary>
    /// QR kod tipi
    /// </summary>
    [Required(ErrorMessage = "QR kod tipi zorunludur")]
    [RegularExpression("^(table|takeaway)$", ErrorMessage = "Geçerli değerler: table, takeaway")]
    public string Type { get; set; } = "table";

    /// <summary>
    /// İsim ön eki (örn: "Masa ", "Terasvasta ")
    /// </summary>
    public string NamePrefix { get; set; } = "QR";

    /// <summary>
    /// Başlangıç numarası
    /// </summary>
    public int StartNumber { get; set; } = 1;

    /// <summary>
    /// Son kullanma tarihi (opsiyonel)
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}

/// <summary>
/// QR kod tarama yanıtı
/// </summary>
public record QrCodeScanResponse
{
    /// <summary>
    /// Başarılı mı?
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// QR kod bilgisi
    /// </summary>
    public QrCodeDto? QrCode { get; set; }

    /// <summary>
    /// İşletme slug'ı (WhatsApp yönlendirmesi için)
    /// </summary>
    public string? BusinessSlug { get; set; }

    /// <summary>
    /// Hata mesajı
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Hata kodu
    /// </summary>
    public string? ErrorCode { get; set; }
}

/// <summary>
/// QR kod istatistikleri
/// </summary>
public record QrCodeStatsDto
{
    /// <summary>
    /// Toplam QR kod sayısı
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Aktif QR kod sayısı
    /// </summary>
    public int ActiveCount { get; set; }

    /// <summary>
    /// Bugün taranan sayı
    /// </summary>
    public int TodayScans { get; set; }

    /// <summary>
    /// Bu hafta taranan sayı
    /// </summary>
    public int WeeklyScans { get; set; }

    /// <summary>
    /// Bu ay taranan sayı
    /// </summary>
    public int MonthlyScans { get; set; }

    /// <summary>
    /// En çok taranan QR kod
    /// </summary>
    public QrCodeDto? TopScannedQrCode { get; set; }
}

/// <summary>
/// One table that still has no QR code, listed so a QR code can be created for it again; TableId
/// identifies the table, and the names are for display only.
/// </summary>
public record TableQrRetryItemDto
{
    public int TableId { get; set; }
    public string TableName { get; set; } = string.Empty;
    public string AreaName { get; set; } = string.Empty;
    /// <summary>
    /// Position is carried as the server sends it; nothing in these shapes gives it a range or says
    /// whether it starts at zero or one.
    /// </summary>
    public int Position { get; set; }
}

/// <summary>
/// Response for the list of tables still missing a QR code, together with the two settings that
/// decide whether table QR codes apply at all.
/// </summary>
public record TableQrRetryItemsResponse
{
    /// <summary>
    /// When the QR menu module or dine-in is off, the client can tell from these flags why there
    /// may be nothing to create, instead of treating an empty list as "all tables covered".
    /// </summary>
    public bool QrMenuModuleEnabled { get; set; }
    public bool AllowDineIn { get; set; }
    /// <summary>
    /// MissingCount is a separate field from Items, so it is not forced to equal Items.Count; do
    /// not derive one from the other.
    /// </summary>
    public int MissingCount { get; set; }
    /// <summary>
    /// Initialised to an empty list so a response with no tables deserialises to zero items rather
    /// than null.
    /// </summary>
    public List<TableQrRetryItemDto> Items { get; set; } = new();
}
