namespace DraviLin.Shared.Constants;

/// <summary>
/// Yasal belge tipleri.
/// </summary>
public static class DocumentTypes
{
    /// <summary>Hizmet Sözleşmesi</summary>
    public const string TermsOfService = "TermsOfService";

    /// <summary>Gizlilik Politikası</summary>
    public const string PrivacyPolicy = "PrivacyPolicy";

    /// <summary>KVKK Aydınlatma Metni</summary>
    public const string KvkkDisclosure = "KvkkDisclosure";

    /// <summary>Çerez Politikası</summary>
    public const string Cookies = "Cookies";

    /// <summary>Çerez Tercihleri</summary>
    public const string CookiePreferences = "CookiePreferences";

    /// <summary>QR Müşteri Sipariş / KVKK İşlem Metni</summary>
    public const string QrCustomerDisclosure = "QrCustomerDisclosure";

    /// <summary>QR Müşteri Sipariş Hizmet Koşulları</summary>
    public const string QrCustomerTerms = "QrCustomerTerms";

    /// <summary>Çalışan Kullanıcı Bilgilendirmesi</summary>
    public const string StaffUserDisclosure = "StaffUserDisclosure";

    /// <summary>Veri İşleme Ek Protokolü (GDPR Art. 28)</summary>
    public const string DataProcessingAddendum = "DataProcessingAddendum";

    /// <summary>Alt-İşleyen Listesi (GDPR Art. 28)</summary>
    public const string SubprocessorList = "SubprocessorList";

    /// <summary>Uluslararası Aktarım Matrisi (BCR madde 8-10)</summary>
    public const string InternationalTransferMatrix = "InternationalTransferMatrix";

    /// <summary>Saklama ve İmha — Retention &amp; Deletion</summary>
    public const string RetentionDeletionPolicy = "RetentionDeletionPolicy";

    /// <summary>Güvenlik uyum formu — Security Compliance (GDPR Art. 28(1)(b))</summary>
    public const string SecurityCompliance = "SecurityCompliance";
    /// <summary>Mesafeli Satış Sözleşmesi (Ek-5, Ticaret Bakanlığı Pro Forma)</summary>
    public const string DistanceServiceContract = "DistanceServiceContract";

    /// <summary>Mesafeli Satış Ön Bilgilendirme Formu (Ek-3/Ek-4)</summary>
    public const string PreContractInformation = "PreContractInformation";

    /// <summary>Cayma, İade ve Öğrenme Hakkı Rehberi</summary>
    public const string CancellationRefundPolicy = "CancellationRefundPolicy";

    /// <summary>
    /// Abonelik satın alma akışında tüketiciye açıkça gösterilip kabul edilmesi zorunlu sözleşmeler
    /// (Mesafeli Satış Sözleşmesi + Ön Bilgilendirme Formu).
    /// Cayma hakkı politikası bu listede DEĞİLDİR.
    /// </summary>
    public static readonly IReadOnlyList<string> SubscriptionPurchaseRequired = new[]
    {
        PreContractInformation,
        DistanceServiceContract
    };

    /// <summary>
    /// Tüm geçerli belge tipleri.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        TermsOfService,
        PrivacyPolicy,
        KvkkDisclosure,
        Cookies,
        CookiePreferences,
        QrCustomerDisclosure,
        QrCustomerTerms,
        StaffUserDisclosure,
        DataProcessingAddendum,
        SubprocessorList,
        InternationalTransferMatrix,
        RetentionDeletionPolicy,
        SecurityCompliance,
        DistanceServiceContract,
        PreContractInformation,
        CancellationRefundPolicy
    };
}
