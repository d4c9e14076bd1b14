namespace DraviLin.Shared.DTOs
{
    /// <summary>
    /// Abonelik durumu
    /// </summary>
    public class SubscriptionDto
    {
        /// <summary>
        /// Abonelik durumu: none, active, trialing, past_due, canceled, expired, unpaid, paused
        /// </summary>
        public string Status { get; set; } = "none";

        /// <summary>
        /// Plan adı: monthly, yearly, lifetime
        /// </summary>
        public string Plan { get; set; } = string.Empty;

        /// <summary>
        /// Paket ID'si
        /// </summary>
        public string PlanId { get; set; } = string.Empty;

        /// <summary>
        /// Lemon Squeezy subscription ID
        /// </summary>
        public string? LemonSqueezySubscriptionId { get; set; }

        /// <summary>
        /// Lemon Squeezy customer ID
        /// </summary>
        public string? LemonSqueezyCustomerId { get; set; }

        /// <summary>
        /// Deneme süresi
        /// </summary>
        public int TrialDays { get; set; } = 14;

        /// <summary>
        /// Paket ID
        /// </summary>
        public int PackageId { get; set; } = 3;

        /// <summary>
        /// Paket adı
        /// </summary>
        public string PackageName { get; set; } = string.Empty;

        /// <summary>
        /// Kullanılabilir özellikler
        /// </summary>
        public List<string> AvailableFeatures { get; set; } = new();

        /// <summary>
        /// Mevcut dönem başlangıç tarihi
        /// </summary>
        public DateTime? CurrentPeriodStart { get; set; }

        /// <summary>
        /// Mevcut dönem bitiş tarihi
        /// </summary>
        public DateTime? CurrentPeriodEnd { get; set; }

        /// <summary>
        /// Deneme süresinin bitiş tarihi
        /// </summary>
        public DateTime? TrialEndsAt { get; set; }

        /// <summary>
        /// İptal edildiği tarih
        /// </summary>
        public DateTime? CancelledAt { get; set; }

        /// <summary>
        /// Abonelik bitiş tarihi
        /// </summary>
        public DateTime? EndsAt { get; set; }

        /// <summary>
        /// Duraklatıldığı tarih
        /// </summary>
        public DateTime? PausedAt { get; set; }

        /// <summary>
        /// Duraklatma bitiş tarihi
        /// </summary>
        public DateTime? ResumesAt { get; set; }

        /// <summary>
        /// Mevcut abonelik aktif mi?
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Yerel kayıttan mı geliyor?
        /// </summary>
        public bool IsLocal { get; set; }

        /// <summary>
        /// Yerel trial son tarihi
        /// </summary>
        public DateTime? LocalTrialEndsAt { get; set; }

        /// <summary>
        /// Kalan deneme günleri
        /// </summary>
        public int RemainingTrialDays { get; set; }

        /// <summary>
        /// Yıllık abonelik mi?
        /// </summary>
        public bool IsYearly { get; set; }

        /// <summary>
        /// Test modu mu? (Lemon Squeezy test_mode)
        /// </summary>
        public bool IsTestMode { get; set; }

        // ===== Local refund/standing state (IYZ-REFUND-001 / IYZ-DUNNING-001) =====

        /// <summary>
        /// Gercek iyzico odemesi russ (geri odendi) - son iade tarihi.
        /// </summary>
        public DateTime? LastRefundAt { get; set; }

        /// <summary>
        /// Gercek iyzico odemesi russ (geri odendi) - son iade tutari.
        /// </summary>
        public decimal? LastRefundAmount { get; set; }

        /// <summary>
        /// Iyzico gecikmis/geri alinan para sonrasi hesap kapatildi - kapanis tarihi.
        /// </summary>
        public DateTime? ClosedByRefundAt { get; set; }

        /// <summary>
        /// Okunakli standing reason kodu (TrialUsed, FirstPayment, ...).
        /// </summary>
        public string? StandingReason { get; set; }

        /// <summary>
        /// Standing (grace/hard cut/pause/close) bitis tarihi.
        /// </summary>
        public DateTime? StandingEndsAt { get; set; }

        /// <summary>
        /// Grace penceresi bitis tarihi.
        /// </summary>
        public DateTime? GraceEndsAt { get; set; }

        /// <summary>
        /// Owner paketi duraklatmak fiziksel/switch hook'unu istedi.
        /// </summary>
        public bool PauseRequestedByOwner { get; set; }

        // Lane VIEW-DOGRU 2026-07-24 — canonical app-server route read model,
        // local/RC mirror. We intentionally do NOT invent a second, narrower
        // StandingState vocabulary when CompleteSubscriptionStatusDto already
        // has one. Use it and carry the shared branch/window/copy projection.

        /// <summary>
        /// "iyzico_rc" | "legacy_ls" | "none" from canonical AppServer route.
        /// </summary>
        public string? PaymentProvider { get; set; }

        /// <summary>
        /// Canonical renewal mode: "platform_manual" | "platform_auto" | "frozen_legacy".
        /// </summary>
        public string? Renewal { get; set; }

        /// <summary>
        /// Paid-through date; never a second pay date.
        /// </summary>
        public DateTime? PaidThrough { get; set; }

        /// <summary>
        /// True when the license key has the required billing profile.
        /// </summary>
        public bool BillingProfileComplete { get; set; }

        /// <summary>
        /// Canonical standing state: active | trialing | past_due | inert | standing | paused | closed.
        /// </summary>
        public string StandingState { get; set; } = "active";

        /// <summary>
        /// Local/RC campaign display mirror. Null when no safe campaign is active.
        /// </summary>
        public SubscriptionCampaignDto? Campaign { get; set; }

        /// <summary>
        /// Dashboard kart ödemesi canlı fraction görünümü. Local/legacy
        /// satırlarda pozitif fraction doldurulmaz; postgres (emulation KAPALI)
        /// satırlarında mod zincirinden türetilir.
        /// </summary>
        public SubscriptionCardPaymentDto CardPayment { get; set; } = new();

        /// <summary>
        /// Trial end alias: local rows read/write LocalTrialEndsAt,
        /// others read/write TrialEndsAt.
        /// </summary>
        public DateTime? TrialEnd
        {
            // Reads a different field depending on IsLocal. Flipping IsLocal changes what TrialEnd
            // returns without touching either stored date.
            get => IsLocal ? LocalTrialEndsAt : TrialEndsAt;
            set
            {
                // IsLocal must be set before TrialEnd is assigned. If a deserializer sets TrialEnd
                // first while IsLocal is still false, the value goes into TrialEndsAt.
                if (IsLocal)
                    LocalTrialEndsAt = value;
                else
                    TrialEndsAt = value;
            }
        }
    }
}
