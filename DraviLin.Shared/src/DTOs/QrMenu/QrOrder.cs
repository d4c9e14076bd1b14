using System;
using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.QrMenu
{
    /// <summary>
    /// QR menüden gelen sipariş bilgileri (public API için)
    /// </summary>
    public class QrOrderDto
    {
        /// <summary>
        /// QR Order ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// İşletme ID
        /// </summary>
        public int BusinessId { get; set; }

        /// <summary>
        /// Bağlı sipariş ID'si (POS siparişine bağlandıysa)
        /// </summary>
        public int? OrderId { get; set; }

        /// <summary>
        /// QR oturum ID'si
        /// </summary>
        public int QrSessionId { get; set; }

        /// <summary>
        /// QR kod ID'si
        /// </summary>
        public int QrCodeId { get; set; }

        /// <summary>
        /// Masa ID'si (QR'dan tespit edilen)
        /// </summary>
        public int? TableId { get; set; }

        /// <summary>
        /// Masa adı
        /// </summary>
        public string? TableName { get; set; }

        /// <summary>
        /// QR kod adı
        /// </summary>
        public string? QrCodeName { get; set; }

        /// <summary>
        /// Müşteri adı
        /// </summary>
        public string? CustomerName { get; set; }

        /// <summary>
        /// Müşteri telefon
        /// </summary>
        public string? CustomerPhone { get; set; }

        /// <summary>
        /// Müşteri email
        /// </summary>
        public string? CustomerEmail { get; set; }

        /// <summary>
        /// Müşteri notu
        /// </summary>
        public string? CustomerNote { get; set; }

        /// <summary>
        /// Sipariş durumu
        /// </summary>
        public string Status { get; set; } = "pending";

        /// <summary>
        /// Durum görünen adı
        /// </summary>
        public string? StatusDisplayName { get; set; }

        /// <summary>
        /// Toplam tutar
        /// </summary>
        public decimal TotalAmount { get; set; }

        /// <summary>
        /// İndirim tutarı
        /// </summary>
        public decimal DiscountAmount { get; set; }

        /// <summary>
        /// Nihai tutar
        /// </summary>
        public decimal FinalAmount { get; set; }

        /// <summary>
        /// Toplam ürün adedi
        /// </summary>
        public decimal ItemCount { get; set; }

        /// <summary>
        /// Kazanılan loyalty puanı
        /// </summary>
        public int LoyaltyPointsEarned { get; set; }

        /// <summary>
        /// Tahmini hazırlık süresi
        /// </summary>
        public int? EstimatedPrepTime { get; set; }

        /// <summary>
        /// Özel talimatlar
        /// </summary>
        public string? SpecialInstructions { get; set; }

        /// <summary>
        /// Aktif mi
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Silindi mi
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// POS'a bağlandı mı
        /// </summary>
        public bool IsLinkedToPOS { get; set; }

        /// <summary>
        /// İptal edilebilir mi
        /// </summary>
        public bool CanBeCancelled { get; set; }

        /// <summary>
        /// İşleme alınabilir mi
        /// </summary>
        public bool CanBeProcessed { get; set; }

        /// <summary>
        /// Oluşturulma tarihi
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Güncellenme tarihi
        /// </summary>
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Gösterilebilir oluşturulma tarihi
        /// </summary>
        public string? CreatedAtDisplay { get; set; }

        /// <summary>
        /// Geçen süre
        /// </summary>
        public string? ElapsedTime { get; set; }

        /// <summary>
        /// Sipariş kalemleri
        /// </summary>
        public List<QrOrderItemDto> OrderItems { get; set; } = new();
    }

    /// <summary>
    /// Yeni sipariş oluşturma isteği
    /// </summary>
    public class CreateQrOrderRequest
    {
        /// <summary>
        /// Session token
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public string SessionToken { get; set; } = string.Empty;

        /// <summary>
        /// Müşteri adı
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string? CustomerName { get; set; }

        /// <summary>
        /// Müşteri telefon
        /// </summary>
        [System.ComponentModel.DataAnnotations.Phone]
        [System.ComponentModel.DataAnnotations.StringLength(20)]
        public string? CustomerPhone { get; set; }

        /// <summary>
        /// Müşteri email
        /// </summary>
        [System.ComponentModel.DataAnnotations.EmailAddress]
        [System.ComponentModel.DataAnnotations.StringLength(255)]
        public string? CustomerEmail { get; set; }

        /// <summary>
        /// Müşteri notu
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(500)]
        public string? CustomerNote { get; set; }

        /// <summary>
        /// Sipariş kalemleri
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public List<CreateQrOrderItemRequest> Items { get; set; } = new();

        /// <summary>
        /// Özel talimatlar
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(1000)]
        public string? SpecialInstructions { get; set; }
    }

    /// <summary>
    /// Sipariş kalemi oluşturma isteği
    /// </summary>
    public class CreateQrOrderItemRequest
    {
        /// <summary>
        /// Ürün ID'si
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public int ProductId { get; set; }

        /// <summary>
        /// Adet
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Range(1, 99)]
        public decimal Quantity { get; set; } = 1;

        /// <summary>
        /// Not
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(500)]
        public string? Note { get; set; }

        /// <summary>
        /// Seçilen opsiyonlar
        /// </summary>
        public List<int> SelectedOptionIds { get; set; } = new();
    }

    /// <summary>
    /// Sipariş onaylama isteği
    /// </summary>
    public class ConfirmQrOrderRequest
    {
        /// <summary>
        /// Tahmini hazırlık süresi (dakika)
        /// </summary>
        [System.ComponentModel.DataAnnotations.Range(1, 120)]
        public int? EstimatedPrepTime { get; set; }

        /// <summary>
        /// Personel notu
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(500)]
        public string? StaffNote { get; set; }
    }
}
