/*
 * Represents one numbered instalment of an InstallmentPlan with its amount and due date; IsPaid
 * and PaidDate are separate fields that nothing here keeps consistent.
 */
using DraviLin.Shared.Interfaces;
using System;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.Models
{
    public class InstallmentItem : IEntity<int>
    {
        public int Id { get; set; }
        public int BusinessId { get; set; }
        public int InstallmentPlanId { get; set; }
        public int InstallmentNumber { get; set; }

        public decimal Amount { get; set; }
        public DateTime DueDate { get; set; }
        public DateTime? PaidDate { get; set; }

        public bool IsPaid { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// JsonIgnore stops the plan from being written out with each instalment.
        /// </summary>
        [JsonIgnore]
        public virtual InstallmentPlan? InstallmentPlan { get; set; }
    }
}
