/*
 * Carries a product for editing and display, with DataAnnotations limits on text lengths, price,
 * calories and preparation time, plus category, recipe, image, menu-content and dietary fields.
 */
using System.ComponentModel.DataAnnotations;
using DraviLin.Shared.Models;

namespace DraviLin.Shared.DTOs
{
    public class ProductDto
    {
        public int Id { get; set; }
        
        /// <summary>
        /// Name starts empty, so an unset name fails Required, which treats empty strings as
        /// missing by default.
        /// </summary>
        [Required(ErrorMessage = "Ürün adı zorunludur.")]
        [MaxLength(200, ErrorMessage = "Ürün adı en fazla 200 karakter olabilir.")]
        public string Name { get; set; } = string.Empty;
        
        [MaxLength(1000, ErrorMessage = "Açıklama en fazla 1000 karakter olabilir.")]
        public string? Description { get; set; }
        
        /// <summary>
        /// Price accepts 0 through 1,000,000 inclusive, so a zero price passes.
        /// </summary>
        [Range(0, 1000000, ErrorMessage = "Fiyat 0-1.000.000 arasında olmalıdır.")]
        public decimal Price { get; set; }
        
        public int CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public bool HasRecipe { get; set; }
        public bool IsIngredient { get; set; }
        /// <summary>
        /// New instances are active and shown in the QR menu unless a caller sets these to false.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool ShowInQrMenu { get; set; } = true;
        public string? ImageUrl { get; set; }
        public int? ImageLibraryAssetId { get; set; }
        public string? ImageSource { get; set; }
        public DateTime? ImageAutoAssignedAt { get; set; }
        
        /// <summary>
        /// Range treats null as valid, so omitting calories passes, while a given value must lie
        /// between 0 and 10,000.
        /// </summary>
        [Range(0, 10000, ErrorMessage = "Kalori 0-10.000 arasında olmalıdır.")]
        public int? Calories { get; set; }
        
        [MaxLength(4000, ErrorMessage = "Menü içeriği en fazla 4000 karakter olabilir.")]
        public string? MenuIngredients { get; set; }
        
        [MaxLength(200, ErrorMessage = "Porsiyon bilgisi en fazla 200 karakter olabilir.")]
        public string? ServingInfo { get; set; }
        
        [MaxLength(1000, ErrorMessage = "Alerjen bilgisi en fazla 1000 karakter olabilir.")]
        public string? Allergens { get; set; }
        
        /// <summary>
        /// These nullable flags allow a third, unset state besides true and false.
        /// </summary>
        public bool? ContainsAlcoholIngredient { get; set; }
        
        public bool? ContainsPorkDerivedIngredient { get; set; }
        
        /// <summary>
        /// The upper bound of 1440 minutes equals 24 hours; a null value skips the check.
        /// </summary>
        [Range(0, 1440, ErrorMessage = "Hazırlama süresi 0-1440 dakika arasında olmalıdır.")]
        public int? PreparationTimeMinutes { get; set; }
        
        public string? Tags { get; set; }
        public string? Translations { get; set; }
    }
}
