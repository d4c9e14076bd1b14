using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Shared.DTOs.Payments.Responses;

using DraviLin.Shared.DTOs.Orders.Responses;
using DraviLin.Shared.DTOs.Tables.Responses;

    public class CreatePaymentResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }

        public PaymentDto? Payment { get; set; }

        public OrderStatusDto? OrderStatus { get; set; }

        /// <summary>
        /// Null unless the table's state is returned with the payment result.
        /// </summary>
        public TableWithStatus? TableStatus { get; set; }

        /// <summary>
        /// Indicates whether external integrations (e.g. PoliPos stock decrement) were queued as hosted background work.
        /// </summary>
        public bool SideEffectsQueued { get; set; }

        /// <summary>
        /// Outbox projection for the local primary reference the customer mutation service attempted to touch.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public HybridEdgeCustomerFinancialMutationV1? CustomerFinancialMutation { get; set; }
    }
