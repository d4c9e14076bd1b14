using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using DraviLin.Shared.Enums;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Google ile yeni kullanıcı kaydı için ek bilgiler
/// </summary>
public class GoogleBusinessRegistrationDto
{
    /// <summary>
    /// Required rejects empty and whitespace strings before the 3 to 100 length rule is applied.
    /// </summary>
    [Required(ErrorMessage = "İşletme adı zorunludur.")]
    [StringLength(100, MinimumLength = 3, ErrorMessage = "İşletme adı 3-100 karakter arasında olmalıdır.")]
    public string BusinessName { get; set; } = string.Empty;

    /// <summary>
    /// Kullanıcının seçtiği ürün
    /// </summary>
    public ProductSelection SelectedProduct { get; set; } = ProductSelection.Both;

    /// <summary>
    /// İşletme tipi
    /// </summary>
    public BusinessType BusinessType { get; set; } = BusinessType.Restaurant;

    [Required(ErrorMessage = "Kullanıcı adı zorunludur.")]
    [StringLength(50, MinimumLength = 3, ErrorMessage = "Kullanıcı adı 3-50 karakter arasında olmalıdır.")]
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// An empty or missing ticket fails Required, and the error message reads as an invalid or
    /// expired Google session.
    /// </summary>
    [Required(ErrorMessage = "Google kayıt oturumu geçersiz veya süresi dolmuş.")]
    public string RegistrationTicket { get; set; } = string.Empty;

    /// <summary>
    /// GoogleEmail and GoogleFullName have no validation attributes, so empty values pass model
    /// validation.
    /// </summary>
    public string GoogleEmail { get; set; } = string.Empty;

    public string GoogleFullName { get; set; } = string.Empty;

    public string? GoogleUserId { get; set; }

    /// <summary>
    /// Phone accepts null, so the phone number is optional, but a value that is given must parse as
    /// a phone number.
    /// </summary>
    [Phone(ErrorMessage = "Geçerli bir telefon numarası giriniz.")]
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// Kullanıcı kullanıcı sözleşmesini kabul etti mi? (KVKK/GDPR gereği)
    /// </summary>
    public bool AcceptedTerms { get; set; }

    /// <summary>
    /// Kullanıcı gizlilik politikasını kabul etti mi? (KVKK/GDPR gereği)
    /// </summary>
    public bool AcceptedPrivacy { get; set; }

    /// <summary>
    /// Kullanıcı KVKK metnini okuduğunu beyan etti mi?
    /// </summary>
    public bool AcknowledgedKvkk { get; set; }

    /// <summary>
    /// Kullanıcı ticari ileti onayı verdi mi? (Opsiyonel)
    /// </summary>
    public bool AcceptedMarketing { get; set; }

    /// <summary>
    /// Kullanıcı çerez politikasını kabul etti mi?
    /// </summary>
    public bool AcceptedCookies { get; set; }

    /// <summary>
    /// Kullanıcı ÖKC bilgilendirmesini okuduğunu beyan etti mi?
    /// </summary>
    public bool AcknowledgedOkc { get; set; }

    /// <summary>
    /// Kullanıcı veri işleme ekini kabul etti mi?
    /// </summary>
    public bool AcceptedDataProcessingAddendum { get; set; }

    /// <summary>
    /// Kullanıcı alt işleyen listesini kabul etti mi?
    /// </summary>
    public bool AcceptedSubprocessorList { get; set; }

    /// <summary>
    /// Kullanıcı yurt dışına veri aktarımını kabul etti mi?
    /// </summary>
    public bool AcceptedInternationalTransfer { get; set; }

    /// <summary>
    /// Kullanıcı saklama politikasını kabul etti mi?
    /// </summary>
    public bool AcceptedRetentionPolicy { get; set; }

    /// <summary>
    /// KVKK Audit Trail - Consent timestamp for legal evidence
    /// Records the exact moment when user gave consent
    /// </summary>
    public DateTime? ConsentDate { get; set; }

    /// <summary>
    /// KVKK Audit Trail - Client IP address used during consent
    /// </summary>
    public string? ConsentIpAddress { get; set; }

    /// <summary>
    /// KVKK Audit Trail - Client user agent used during consent
    /// </summary>
    public string? ConsentUserAgent { get; set; }

    /// <summary>
    /// Kaydın hangi cihaz/bağlamdan tetiklendiği bilgisi.
    /// </summary>
    public SignupSourceDto? SignupSource { get; set; }
}

/// <summary>
/// Google OAuth callback response'u
/// </summary>
public class GoogleCallbackResponse
{
    /// <summary>
    /// Yeni kullanıcı mı yoksa mevcut kullanıcı mı?
    /// </summary>
    [JsonPropertyName("isNewUser")]
    public bool IsNewUser { get; init; }

    /// <summary>
    /// JWT access token (mevcut kullanıcıyla giriş yapıldıysa dolu)
    /// </summary>
    [JsonPropertyName("token")]
    public string? Token { get; init; }

    /// <summary>
    /// Refresh token (mevcut kullanıcıyla giriş yapıldıysa dolu)
    /// </summary>
    [JsonPropertyName("refreshToken")]
    public string? RefreshToken { get; init; }

    /// <summary>
    /// CSRF token (mevcut kullanıcıyla giriş yapıldıysa dolu)
    /// </summary>
    [JsonPropertyName("csrfToken")]
    public string? CsrfToken { get; init; }

    /// <summary>
    /// Kullanıcı ID (mevcut kullanıcıyla giriş yapıldıysa dolu)
    /// </summary>
    [JsonPropertyName("userId")]
    public Guid? UserId { get; init; }

    /// <summary>
    /// Kullanıcı adı (mevcut kullanıcıyla giriş yapıldıysa dolu)
    /// </summary>
    [JsonPropertyName("username")]
    public string? Username { get; init; }

    /// <summary>
    /// Kullanıcı pozisyonu (mevcut kullanıcıyla giriş yapıldıysa dolu)
    /// </summary>
    [JsonPropertyName("position")]
    public string? Position { get; init; }

    /// <summary>
    /// İşletme ID (mevcut kullanıcıyla giriş yapıldıysa dolu)
    /// </summary>
    [JsonPropertyName("businessId")]
    public int? BusinessId { get; init; }

    /// <summary>
    /// Kullanıcının şube seçmesi gerekiyor mu?
    /// </summary>
    [JsonPropertyName("requiresBranchSelection")]
    public bool RequiresBranchSelection { get; init; }

    /// <summary>
    /// Şube seçimi bekleyen kullanıcının erişebildiği şubeler.
    /// </summary>
    [JsonPropertyName("branches")]
    public IReadOnlyList<Branches.BranchSummaryDto> Branches { get; init; } = Array.Empty<Branches.BranchSummaryDto>();

    /// <summary>
    /// Email adresi (yeni kullanıcı kaydı için)
    /// </summary>
    [JsonPropertyName("email")]
    public string? Email { get; init; }

    /// <summary>
    /// Ad Soyad (yeni kullanıcı kaydı için)
    /// </summary>
    [JsonPropertyName("fullName")]
    public string? FullName { get; init; }

    /// <summary>
    /// Kısa ömürlü pending user ID
    /// </summary>
    [JsonPropertyName("tempUserId")]
    public string? TempUserId { get; init; }

    /// <summary>
    /// Kısa ömürlü Google kayıt bileti
    /// </summary>
    [JsonPropertyName("registrationTicket")]
    public string? RegistrationTicket { get; init; }
}
