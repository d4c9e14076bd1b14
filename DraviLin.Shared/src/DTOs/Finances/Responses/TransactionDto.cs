/*
 * Carries one finance transaction to clients, with the account and optional category given as ids
 * plus display names, along with a transfer link and audit fields.
 */
using System;

namespace DraviLin.Shared.DTOs.Finances.Responses;

public class TransactionDto
    {
        public int Id { get; set; }
        public int AccountId { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public int? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Type is a free string that defaults to "Expense" when unset; nothing here limits its
        /// values.
        /// </summary>
        public string Type { get; set; } = "Expense";
        public decimal Amount { get; set; }
        public string? Description { get; set; }

        // Linkages
        public Guid? TransferGroupId { get; set; }

        // Audit Fields
        public Guid? CreatedByUserId { get; set; }
        public string? CreatedByUserName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
