/*
 * Carries one order item's new status as required text of at most 50 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.Orders.Requests;

public class UpdateOrderItemStatusRequest
    {
        [Required]
        [MaxLength(50)]
        public string NewStatus { get; set; } = string.Empty; // e.g., "preparing", "ready", "served"
    }
