/*
 * Carries the order id and the payments used to close that order.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using DraviLin.Shared.Models;

namespace DraviLin.Shared.DTOs.Orders.Requests;

public class CloseOrderRequest
    {
        public int OrderId { get; set; }

        /// <summary>
        /// When annotations are validated, this caps the list at 20 payments.
        /// </summary>
        [MaxLength(20)]
        public List<Payment> Payments { get; set; } = new();
    }
