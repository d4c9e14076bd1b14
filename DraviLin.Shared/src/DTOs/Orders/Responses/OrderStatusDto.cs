/*
 * Reports an order's payment position: its total, the amount paid, the amount still due, whether
 * it is fully paid, and any change owed.
 */
namespace DraviLin.Shared.DTOs.Orders.Responses;

public class OrderStatusDto
    {
        public int Id { get; set; }
        public string Status { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal AmountDue { get; set; }
        public bool IsFullyPaid { get; set; }
        public decimal? ChangeAmount { get; set; }
    }
