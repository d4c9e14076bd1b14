namespace DraviLin.Shared.Constants;

/// <summary>
/// Rıza tipleri sabitleri (ConsentLog.ConsentType için)
/// </summary>
public static class ConsentTypes
{
    /// <summary>Hizmet Koşulları (Terms of Service / KVKK Aydınlatma Metni)</summary>
    public const string TermsOfService = "TermsOfService";
    
    /// <summary>Gizlilik Politikası (Privacy Policy)</summary>
    public const string PrivacyPolicy = "PrivacyPolicy";
    
    /// <summary>KVKK Aydınlatma Metni (KVKK Disclosure)</summary>
    public const string KvkkDisclosure = "KvkkDisclosure";
    
    /// <summary>Pazarlama E-postaları (Marketing Communications)</summary>
    public const string Marketing = "Marketing";
    
    /// <summary>Çerez Politikası (Cookie Policy)</summary>
    public const string Cookies = "Cookies";

    /// <summary>Çerez tercih kaydı (Cookie preferences)</summary>
    public const string CookiePreferences = "CookiePreferences";

    /// <summary>Analiz/performans çerezleri onayı</summary>
    public const string AnalyticsCookies = "AnalyticsCookies";

    /// <summary>Pazarlama çerezleri onayı</summary>
    public const string MarketingCookies = "MarketingCookies";

    /// <summary>QR müşteri işlem/KVKK disclosure onayı</summary>
    public const string QrCustomerDisclosure = "QrCustomerDisclosure";

    /// <summary>QR müşteri sipariş hizmet koşulları onayı</summary>
    public const string QrCustomerTerms = "QrCustomerTerms";

    /// <summary>Destek/geri bildirim iletişim bilgilerinin işlenmesi onayı</summary>
    public const string FeedbackContactDisclosure = "FeedbackContactDisclosure";

    /// <summary>Çalışan/staff kişisel veri işleme kabulü</summary>
    public const string StaffDataProcessingAcknowledgment = "StaffDataProcessingAcknowledgment";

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

    /// <summary>Abonelik satin alma sozlesmelerinin okunup kabulû.</summary>
    public const string SubscriptionPurchase = "SubscriptionPurchase";

    /// <summary>Aktif aboneligi dolana kadar duraklatan OTOMATIK YENILEME icin ayri ticari rîza.</summary>
    /// <remarks>
    /// 6502 m.48 + Mesafeli SES m.15: itiraz usûlû olmayan, aktif durumda tutan otomatik
    /// tahsilat hükmü için c-bendi istisnasi geçerli degil; ödemeden once ayri rîza alinir.
    /// SubscriptionPurchase fiil onayi bu kombine rizayi KAPSAMAZ.
    /// </remarks>
    public const string SubscriptionAutoRenew = "SubscriptionAutoRenew";

    /// <summary>Cihaz hafıza (EJ) ve AĞ YAZICI (Net Printer) sınırlı OKC profilinin kendi operasyonu için geçersiz resmî belge veya mali raporlama sayılmadığının açık kabulü (BCR m.9 tr_supervisory_legitimacy_gap). Mükelleflik kurallı mali hüküm uygulanmaz.</summary>
    public const string OkcAcknowledgement = "OkcAcknowledgement";

    /// <summary>
    /// Tüm geçerli rıza tipleri
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        TermsOfService,
        PrivacyPolicy,
        KvkkDisclosure,
        Marketing,
        Cookies,
        CookiePreferences,
        AnalyticsCookies,
        MarketingCookies,
        QrCustomerDisclosure,
        QrCustomerTerms,
        FeedbackContactDisclosure,
        StaffDataProcessingAcknowledgment,
        DataProcessingAddendum,
        SubprocessorList,
        InternationalTransferMatrix,
        RetentionDeletionPolicy,
        SecurityCompliance,
        SubscriptionPurchase,
        SubscriptionAutoRenew,
        OkcAcknowledgement
    };

    /// <summary>
    /// Zorunlu rıza tipleri (kullanıcı bunları kabul etmeden işlem yapamaz)
    /// </summary>
    public static readonly IReadOnlyList<string> Required = new[]
    {
        TermsOfService,
        PrivacyPolicy,
        KvkkDisclosure,
        DataProcessingAddendum,
        SubprocessorList,
        InternationalTransferMatrix,
        RetentionDeletionPolicy
    };
}
