/*
 * Records one option chosen on an order item, keeping a copy of the option name and its extra
 * price next to the ProductOption reference. ExtraPrice allows values down to -99999.99, while
 * OrderItem.ExtraCharge starts at 0.
 */
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.Models
{
    public class OrderItemOption
    {
        public int Id { get; set; }
        public int BusinessId { get; set; }
        public int OrderItemId { get; set; }
        public int ProductOptionId { get; set; }
        
        /// <summary>
        /// Seçenek adı
        /// </summary>
        public string OptionName { get; set; } = string.Empty;
        
        [Range(-99999.99, 99999.99)]
        public decimal ExtraPrice { get; set; }
        
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // Navigation properties
        [JsonIgnore]
        public virtual OrderItem OrderItem { get; set; } = null!;
        [JsonIgnore]
        public virtual ProductOption ProductOption { get; set; } = null!;
    }
}
