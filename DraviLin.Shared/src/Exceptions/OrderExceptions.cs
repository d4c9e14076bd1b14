/*
 * Defines DomainException subclasses for order, payment and product failures, each with a fixed
 * error code and an HTTP status: 404 for a missing payment and 400 for the rest. Constructors copy
 * their arguments into read-only properties and context entries, so handlers can read either the
 * typed values or the Context dictionary.
 */
namespace DraviLin.Shared.Exceptions;

/// <summary>
/// Thrown when an order operation is attempted on an order with invalid status.
/// </summary>
public class InvalidOrderStatusException : DomainException
{
    public int OrderId { get; }
    public string CurrentStatus { get; }
    public string AttemptedOperation { get; }

    /// <summary>
    /// Status and operation are free strings; orderId 12, status "Paid" and operation "AddItem"
    /// give "Cannot perform 'AddItem' on order 12 with status 'Paid'".
    /// </summary>
    public InvalidOrderStatusException(int orderId, string currentStatus, string attemptedOperation)
        : base($"Cannot perform '{attemptedOperation}' on order {orderId} with status '{currentStatus}'", "INVALID_ORDER_STATUS", 400)
    {
        OrderId = orderId;
        CurrentStatus = currentStatus;
        AttemptedOperation = attemptedOperation;
        WithContext("OrderId", orderId);
        WithContext("CurrentStatus", currentStatus);
        WithContext("AttemptedOperation", attemptedOperation);
    }
}

/// <summary>
/// Thrown when attempting to perform an operation on an empty order.
/// </summary>
public class EmptyOrderException : DomainException
{
    public int OrderId { get; }

    public EmptyOrderException(int orderId)
        : base($"Order {orderId} has no items", "EMPTY_ORDER", 400)
    {
        OrderId = orderId;
        WithContext("OrderId", orderId);
    }
}

/// <summary>
/// Thrown when payment processing fails.
/// </summary>
public class PaymentProcessingException : DomainException
{
    public string? TransactionId { get; }
    public string PaymentMethod { get; }
    public decimal Amount { get; }

    /// <summary>
    /// innerException is forwarded to the base so the underlying cause stays attached; the reason
    /// appears in the message and under "Reason" but has no property of its own.
    /// </summary>
    public PaymentProcessingException(
        string? transactionId,
        string paymentMethod,
        decimal amount,
        string reason,
        Exception? innerException = null)
        : base($"Payment failed for transaction {transactionId}: {reason}", "PAYMENT_FAILED", 400, innerException)
    {
        TransactionId = transactionId;
        PaymentMethod = paymentMethod;
        Amount = amount;
        // A null transaction id prints as empty in the message and stays null in TransactionId,
        // but the context gets "N/A", so this entry is never null.
        WithContext("TransactionId", transactionId ?? "N/A");
        WithContext("PaymentMethod", paymentMethod);
        WithContext("Amount", amount);
        WithContext("Reason", reason);
    }
}

/// <summary>
/// Thrown when payment amount doesn't match the order total.
/// </summary>
public class InvalidPaymentAmountException : DomainException
{
    public decimal ExpectedAmount { get; }
    public decimal ReceivedAmount { get; }

    /// <summary>
    /// The C format uses the current culture, so the message text depends on the thread's culture;
    /// 12.5 prints as "$12.50" under en-US, while the context keeps the raw decimals.
    /// </summary>
    public InvalidPaymentAmountException(decimal expectedAmount, decimal receivedAmount)
        : base($"Invalid payment amount. Expected: {expectedAmount:C}, Received: {receivedAmount:C}", "INVALID_PAYMENT_AMOUNT", 400)
    {
        ExpectedAmount = expectedAmount;
        ReceivedAmount = receivedAmount;
        WithContext("ExpectedAmount", expectedAmount);
        WithContext("ReceivedAmount", receivedAmount);
    }
}

/// <summary>
/// Thrown when a payment is not found.
/// </summary>
public class PaymentNotFoundException : DomainException
{
    public int PaymentId { get; }

    public PaymentNotFoundException(int paymentId)
        : base($"Payment with ID {paymentId} not found", "PAYMENT_NOT_FOUND", 404)
    {
        PaymentId = paymentId;
        WithContext("PaymentId", paymentId);
    }
}

/// <summary>
/// Thrown when a payment cannot be refunded.
/// </summary>
public class PaymentCannotBeRefundedException : DomainException
{
    public int PaymentId { get; }
    public string PaymentStatus { get; }

    /// <summary>
    /// The status is taken as a string and shown verbatim in quotes.
    /// </summary>
    public PaymentCannotBeRefundedException(int paymentId, string paymentStatus)
        : base($"Payment {paymentId} with status '{paymentStatus}' cannot be refunded", "PAYMENT_CANNOT_BE_REFUNDED", 400)
    {
        PaymentId = paymentId;
        PaymentStatus = paymentStatus;
        WithContext("PaymentId", paymentId);
        WithContext("PaymentStatus", paymentStatus);
    }
}

/// <summary>
/// Thrown when attempting to use a product that is inactive.
/// </summary>
public class ProductInactiveException : DomainException
{
    public int ProductId { get; }
    public string ProductName { get; }

    /// <summary>
    /// Uses 400, as CampaignInactiveException does, and puts the product name in both the message
    /// and the context.
    /// </summary>
    public ProductInactiveException(int productId, string productName)
        : base($"Product '{productName}' (ID: {productId}) is inactive and cannot be used", "PRODUCT_INACTIVE", 400)
    {
        ProductId = productId;
        ProductName = productName;
        WithContext("ProductId", productId);
        WithContext("ProductName", productName);
    }
}
