/*
 * Transfers one payment record with its tender details, the items it paid for and its reversal
 * state.
 */
using System;
using System.Collections.Generic;
using DraviLin.Shared.Models;

namespace DraviLin.Shared.DTOs.Payments.Responses;

using DraviLin.Shared.Enums;

    public class PaymentDto
    {
        public int Id { get; set; }

        /// <summary>
        /// Stable logical lane id aligned with close-flow idempotency (omits random
        /// per-attempt suffixes); legacy rows leave this null.
        /// </summary>
        public string? SourceOperationId { get; set; }

        public int OrderId { get; set; }

        public int? PaymentTypeId { get; set; }

        /// <summary>
        /// The payment type can be identified both by a numeric id and by a Guid, and either may be
        /// null.
        /// </summary>
        public Guid? PaymentTypeSyncId { get; set; }

        /// <summary>
        /// Category, collection mode and the cash-drawer flag are all nullable, so a payment may
        /// carry none of them.
        /// </summary>
        public PaymentTenderCategory? PaymentTypeCategory { get; set; }

        public PaymentCollectionMode? CollectionMode { get; set; }

        public bool? AffectsCashDrawer { get; set; }

        public string PaymentMethod { get; set; } = string.Empty;

        public List<PaymentItem> PaymentItems { get; set; } = new List<PaymentItem>();

        public decimal Amount { get; set; }

        /// <summary>
        /// Unlike PaymentMethod and Status, Currency has no default and stays null unless set.
        /// </summary>
        public string Currency { get; set; }

        public string? TransactionId { get; set; }

        public string Status { get; set; } = string.Empty;

        public Guid? ProcessedByUserId { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime PaymentDate { get; set; }

        public int BusinessId { get; set; }

        /// <summary>
        /// Reversal state spans three members: this flag plus a nullable time and a nullable id.
        /// </summary>
        public bool IsReversed { get; set; }
        public DateTime? ReversedAt { get; set; }
        public int? ReversalId { get; set; }
    }
