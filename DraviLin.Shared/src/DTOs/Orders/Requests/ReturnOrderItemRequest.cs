/*
 * Describes a return of part of an order item, with Turkish validation messages.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs.Orders.Requests;

public class ReturnOrderItemRequest
    {
        /// <summary>
        /// The decimal range allows fractional quantities down to 0.001, so a quantity of zero
        /// fails.
        /// </summary>
        [Range(typeof(decimal), "0.001", "1000000", ErrorMessage = "İade miktarı 0'dan büyük olmalıdır.")]
        public decimal Quantity { get; set; }

        [Required(ErrorMessage = "İade nedeni zorunludur.")]
        [MaxLength(200, ErrorMessage = "İade nedeni en fazla 200 karakter olabilir.")]
        public string Reason { get; set; } = string.Empty;
    }
