/*
 * Shapes loyalty-program data: LoyaltyTransactionDto describes one points movement,
 * LoyaltyBalanceDto summarizes a customer's points in one program, and EarnPointsRequest and
 * RedeemPointsRequest carry earn and redeem inputs whose limits are checked by DataAnnotations
 * validation.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs
{
    public class LoyaltyTransactionDto
    {
        public int Id { get; set; }
        public int ProgramId { get; set; }
        public int CustomerId { get; set; }
        /// <summary>
        /// OrderId and PaymentId are nullable, so a transaction need not be tied to an order or a
        /// payment.
        /// </summary>
        public int? OrderId { get; set; }
        public int? PaymentId { get; set; }
        public string TransactionType { get; set; } = string.Empty;
        public int Points { get; set; }
        public string? Description { get; set; }
        public string? Reference { get; set; }
        public string? SourceOperationId { get; set; }
        public DateTime TransactionDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? CustomerName { get; set; }
    }
    public class LoyaltyBalanceDto
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public int ProgramId { get; set; }
        public string ProgramName { get; set; } = string.Empty;
        public int TotalPoints { get; set; }
        public decimal PointsValue { get; set; }
        public int MinimumPointsToRedeem { get; set; }
        public bool CanRedeem { get; set; }
    }

    public class EarnPointsRequest
    {
        [Required]
        public int CustomerId { get; set; }
        public int? OrderId { get; set; }
        /// <summary>
        /// A request whose OrderTotal is left at the default 0 fails this range, because the lower
        /// bound is 0.01.
        /// </summary>
        [Range(0.01,10_000_000, ErrorMessage = "Sipariş tutarı 0.01 ile 10.000.000 arasında olmalıdır")] public decimal OrderTotal { get; set; }
    }
    public class RedeemPointsRequest
    {
        [Required]
        public int CustomerId { get; set; }
        public int? OrderId { get; set; }
        /// <summary>
        /// Points left at the default 0 fail validation, while any value from 1 through 1,000,000
        /// inclusive passes.
        /// </summary>
        [Range(1,1_000_000, ErrorMessage = "Kullanılacak puan 1 ile 1.000.000 arasında olmalıdır")] public int Points { get; set; }
        [MaxLength(36)] public string? SourceOperationId { get; set; }
    }
}
