/*
 * Joins one payment type to one revenue center within a business. It holds an active flag and an
 * optional per-center commission rate and amount limits, which sit beside the payment type's own
 * values.
 */
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DraviLin.Shared.Models
{
    public class PaymentTypeRevenueCenter
    {
        [Key]
        public int Id { get; set; }

        public int PaymentTypeId { get; set; }
        [ForeignKey("PaymentTypeId")]
        public virtual PaymentType PaymentType { get; set; }  = null!;

        public int RevenueCenterId { get; set; }
        [ForeignKey("RevenueCenterId")]
        public virtual RevenueCenter RevenueCenter { get; set; } = null!;

        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Uses the same decimal(5,2) shape as the payment type's commission rate, but has no range
        /// attribute, so no 0–100 validation applies here.
        /// </summary>
        [Column(TypeName = "decimal(5,2)")]
        public decimal? CustomCommissionRate { get; set; }
        [Column(TypeName = "decimal(18,2)")]
        public decimal? CustomMinAmount { get; set; }
        [Column(TypeName = "decimal(18,2)")]
        public decimal? CustomMaxAmount { get; set; }

        public int BusinessId { get; set; }
        [ForeignKey("BusinessId")]
        public virtual Business Business { get; set; } = null!;
        public DateTime? UpdatedAt { get; set; }
    }
}
