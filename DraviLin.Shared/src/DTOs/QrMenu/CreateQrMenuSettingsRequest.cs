using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.QrMenu
{
    /// <summary>
    /// QR Menu ayarı oluşturma isteği.
    /// </summary>
    public record CreateQrMenuSettingsRequest
    {
        /// <summary>
        /// MaxLength applies only to a non-null value. Null passes validation.
        /// </summary>
        [MaxLength(100)]
        public string? Slug { get; set; }
    }
}
