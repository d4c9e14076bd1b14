/*
 * Asks for a payment, optionally tied to order item quantities and a gift card. It includes its
 * own check that no item quantity is negative.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using DraviLin.Shared.Models;

namespace DraviLin.Shared.DTOs.Payments.Requests;


    public class CreatePaymentRequest : IValidatableObject // Implement IValidatableObject for custom validation
    {
        // PaidItems: Key is OrderItem ID, Value is the quantity to pay for that item.
        public Dictionary<int, decimal>? PaidItems { get; set; }

        public Payment PaymentDetails { get; set; } = new Payment();

        public string? GiftCardCode { get; set; }

        /// <summary>
        /// Runs during data-annotation validation alongside the attributes. A null PaidItems
        /// passes, and so does a zero quantity. Each negative entry yields its own error naming its
        /// item id, so two bad items give two results.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (PaidItems != null)
            {
                foreach (var item in PaidItems)
                {
                    if (item.Value < 0)
                    {
                        yield return new ValidationResult(
                            $"PaidItems quantity for OrderItemId {item.Key} cannot be negative.",
                            new[] { nameof(PaidItems) }
                        );
                    }
                }
            }
        }
    }
