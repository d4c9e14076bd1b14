namespace DraviLin.Shared.Constants
{
    /// <summary>
    /// İndirim işlemleri için merkezi sabitler
    /// Tüm indirim servislerinde kullanılan sabitler buradan alınmalıdır
    /// </summary>
    public static class DiscountConstants
    {
        /// <summary>
        /// İndirim tipleri
        /// </summary>
        public static class Types
        {
            /// <summary>
            /// Tutar bazlı indirim
            /// </summary>
            public const string Amount = "Amount";

            /// <summary>
            /// Yüzde bazlı indirim
            /// </summary>
            public const string Percent = "Percent";
        }

        /// <summary>
        /// İndirim nedenleri
        /// </summary>
        public static class Reasons
        {
            /// <summary>
            /// Manuel indirim nedeni (varsayılan)
            /// </summary>
            public const string ManualDiscount = "Manuel indirim";

            /// <summary>
            /// Override edilen indirim nedeni
            /// </summary>
            public const string OverrideNewDiscount = "Override - Yeni indirim uygulandı";

            /// <summary>
            /// Kullanıcı talebi
            /// </summary>
            public const string UserRequest = "Kullanıcı talebi";
        }

        /// <summary>
        /// Hata ve başarı mesajları
        /// </summary>
        public static class Messages
        {
            /// <summary>
            /// İndirim başarıyla uygulandı
            /// </summary>
            public const string DiscountApplied = "İndirim başarıyla uygulandı";

            /// <summary>
            /// İndirim geri alındı
            /// </summary>
            public const string DiscountReversed = "İndirim geri alındı";

            /// <summary>
            /// İndirim geri alındı ve kalan borç gösterildi
            /// </summary>
            public const string DiscountReversedWithAmount = "İndirim geri alındı. Kalan ödeme tutarı: {0:N2} ₺";

            /// <summary>
            /// İndirim zaten geri alınmış
            /// </summary>
            public const string DiscountAlreadyReversed = "Bu indirim zaten geri alınmış";

            /// <summary>
            /// İndirim bulunamadı
            /// </summary>
            public const string DiscountNotFound = "İndirim kaydı bulunamadı";

            /// <summary>
            /// Sipariş bulunamadı
            /// </summary>
            public const string OrderNotFound = "Sipariş bulunamadı";

            /// <summary>
            /// İndirim uygulama hatası
            /// </summary>
            public const string ApplyError = "İndirim uygulanırken bir hata oluştu";

            /// <summary>
            /// İndirim geri alma hatası
            /// </summary>
            public const string ReverseError = "İndirim geri alınırken bir hata oluştu";
        }

        /// <summary>
        /// Log mesajları
        /// </summary>
        public static class LogMessages
        {
            /// <summary>
            /// BusinessId bulunamadı
            /// </summary>
            public const string NoBusinessId = "Geçerli BusinessId bulunamadı";

            /// <summary>
            /// UserId bulunamadı
            /// </summary>
            public const string NoUserId = "Geçerli UserId bulunamadı";

            /// <summary>
            /// Indirim override edildi
            /// </summary>
            public const string DiscountOverridden = "Mevcut indirim override edildi. DiscountHistoryId={DiscountId}, OrderId={OrderId}";

            /// <summary>
            /// İndirim uygulandı
            /// </summary>
            public const string DiscountApplied = "İndirim uygulandı. OrderId={OrderId}, Amount={Amount}, Type={Type}";

            /// <summary>
            /// İndirim geri alındı
            /// </summary>
            public const string DiscountReversed = "İndirim geri alındı. OrderId={OrderId}, DiscountId={DiscountId}, ReverseAmount={Amount}, NewAmountDue={AmountDue}";

            /// <summary>
            /// Sipariş durumu PartiallyPaid olarak güncellendi
            /// </summary>
            public const string StatusChangedToPartiallyPaid = "Sipariş durumu PartiallyPaid olarak güncellendi. OrderId={OrderId}, AmountDue={AmountDue}";

            /// <summary>
            /// Cache invalidation veya SignalR hatası
            /// </summary>
            public const string CacheInvalidationFailed = "Cache invalidation veya SignalR bildirimi gönderilemedi. OrderId={OrderId}";
        }

        /// <summary>
        /// Decimal comparison tolerance değeri
        /// 0.009 - Para birimi için yuvarlama sorunlarını önler
        /// </summary>
        public const decimal ComparisonTolerance = 0.009m;
    }
}
