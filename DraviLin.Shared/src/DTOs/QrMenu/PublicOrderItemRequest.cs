using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// Public menü sipariş kalemi isteği
/// </summary>
public class PublicOrderItemRequest
{
    /// <summary>
    /// Ürün ID
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Adet
    /// </summary>
    [Range(1, 99, ErrorMessage = "Miktar 1 ile 99 arasında olmalıdır")]
    public decimal Quantity { get; set; } = 1;

    /// <summary>
    /// Sipariş notu
    /// </summary>
    [MaxLength(300, ErrorMessage = "Notlar en fazla 300 karakter olabilir")]
    public string? Notes { get; set; }

    /// <summary>
    /// Varyasyon seçimleri (ID listesi)
    /// </summary>
    public List<int>? SelectedOptionIds { get; set; }

    /// <summary>
    /// Menu Bundle seçimleri
    /// </summary>
    public List<PublicMenuItemSelectionRequest>? MenuSelections { get; set; }
}

/// <summary>
/// Public menüden gelen Menu Bundle seçim isteği (paket içindeki slot seçimi).
/// </summary>
public class PublicMenuItemSelectionRequest
{
    /// <summary>
    /// Zero and negative ids fail validation, so an unset ProductId (default 0) is rejected rather
    /// than looked up.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int ProductId { get; set; }

    /// <summary>
    /// Required rejects null, empty and whitespace-only names, so the default empty string fails
    /// validation unless a name is supplied.
    /// </summary>
    [Required]
    [MaxLength(200)]
    public string ProductName { get; set; } = string.Empty;

    /// <summary>
    /// Aynı ProductId için birden fazla seçim olduğunda hangisi olduğunu ayırt eder.
    /// </summary>
    [Range(0, 100)]
    public int InstanceIndex { get; set; }

    /// <summary>
    /// At most 20 characters. The accepted values are not checked here, only the length.
    /// </summary>
    [MaxLength(20)]
    public string? SelectionType { get; set; }

    /// <summary>
    /// Null when the slot does not belong to a choice group. The Range rule on ProductId does not
    /// apply here, so any int passes.
    /// </summary>
    public int? ChoiceGroupId { get; set; }

    [MaxLength(100)]
    public string? ChoiceGroupName { get; set; }

    public List<int>? SelectedOptionIds { get; set; }

    /// <summary>
    /// Same 300-character limit as the order line's Notes, so a bundle slot note can hold no more
    /// than a plain line note.
    /// </summary>
    [MaxLength(300)]
    public string? Notes { get; set; }
}

/// <summary>
/// Garson çağırma isteği (public QR menü için)
/// </summary>
public class CallWaiterPublicRequest
{
    /// <summary>
    /// Çağrı oturum anahtarı
    /// </summary>
    [Required(ErrorMessage = "Oturum anahtarı zorunludur")]
    [MaxLength(200)]
    public string SessionToken { get; set; } = string.Empty;

    /// <summary>
    /// Çağrı tipi
    /// </summary>
    [MaxLength(50)]
    public string? CallType { get; set; }

    /// <summary>
    /// Müşterinin notu (örn: "Garson gelirken 1 adet su getirebilir misiniz?")
    /// </summary>
    [MaxLength(500)]
    public string? Notes { get; set; }

    /// <summary>
    /// Müşteri adı (opsiyonel)
    /// </summary>
    [MaxLength(100)]
    public string? CustomerName { get; set; }

    /// <summary>
    /// Müşteri telefonu (opsiyonel)
    /// </summary>
    [MaxLength(20)]
    public string? CustomerPhone { get; set; }
}

/// <summary>
/// Customer lookup response for recognizing returning customers
/// </summary>
public class CustomerLookupResponse
{
    /// <summary>
    /// When false, the name, phone and last order date are expected to be left null, and OrderCount
    /// left at 0.
    /// </summary>
    public bool Found { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public int OrderCount { get; set; }
    public DateTime? LastOrderDate { get; set; }
    public string? Message { get; set; }
}
