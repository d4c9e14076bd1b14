namespace DraviLin.Shared.Constants;

/// <summary>
/// Kanıt paketi / güvenlik-compliance formu için yasal belge tipi anahtarları.
/// </summary>
public static class LegalDocumentTypes
{
    /// <summary>Ticari şartlar / hizmet sözleşmesi (/hakkim-var-mi/03)</summary>
    public const string Terms = "terms";

    /// <summary>Gizlilik politikası (/hakkim-var-mi/04)</summary>
    public const string Privacy = "privacy";

    /// <summary>KVKK aydınlatma metni (/hakkim-var-mi/08)</summary>
    public const string Kvkk = "kvkk";

    /// <summary>Çerez politikası (/hakkim-var-mi/06)</summary>
    public const string Cookies = "cookies";

    /// <summary>Çerez tercihlerim (/hakkim-var-mi/07)</summary>
    public const string CookiePreferences = "cookie-preferences";

    /// <summary>QR müşteri sipariş / KVKK işlem metni (/hakkim-var-mi/12)</summary>
    public const string QrCustomerDisclosure = "qr-customer-disclosure";

    /// <summary>QR müşteri sipariş hizmet koşulları (/hakkim-var-mi/13)</summary>
    public const string QrCustomerTerms = "qr-customer-terms";

    /// <summary>Çalışan kullanıcı bilgilendirmesi (/hakkim-var-mi/14)</summary>
    public const string StaffUserDisclosure = "staff-user-disclosure";

    /// <summary>Veri İşleme Ek Protokolü (GDPR Art. 28) (/hakkim-var-mi/15)</summary>
    public const string DataProcessingAddendum = "data-processing-addendum";

    /// <summary>Alt-İşleyen Listesi (GDPR Art. 28) (/hakkim-var-mi/16)</summary>
    public const string SubprocessorList = "subprocessor-list";

    /// <summary>Uluslararası Aktarım Matrisi (BCR m.8-10) (/hakkim-var-mi/17)</summary>
    public const string InternationalTransferMatrix = "international-transfer-matrix";

    /// <summary>Saklama ve İmha (/hakkim-var-mi/18)</summary>
    public const string RetentionDeletionPolicy = "retention-deletion-policy";

    /// <summary>Güvenlik uyum formu — Security Compliance (GDPR Art. 28(1)(b)) (/hakkim-var-mi/19)</summary>
    public const string SecurityCompliance = "security-compliance";

    /// <summary>
    /// Tüm geçerli belge anahtarları.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Terms, Privacy, Kvkk, Cookies, CookiePreferences,
        QrCustomerDisclosure, QrCustomerTerms, StaffUserDisclosure,
        DataProcessingAddendum, SubprocessorList, InternationalTransferMatrix,
        RetentionDeletionPolicy,
        SecurityCompliance
    };
}
