namespace DraviLin.Shared.Exceptions;

/// <summary>
/// Business güvenlik ve authorization hataları.
/// Tenant Validation, Middleware, ve JWT için.
/// </summary>
public class BusinessNotFoundException : DomainException
{
    public int BusinessId { get; }

    /// <summary>
    /// Maps to HTTP 404 with code BUSINESS_NOT_FOUND; the id is also put into Context for logging
    /// or responses.
    /// </summary>
    public BusinessNotFoundException(int businessId)
        : base($"Business with ID {businessId} not found", "BUSINESS_NOT_FOUND", 404)
    {
        BusinessId = businessId;
        WithContext("BusinessId", businessId);
    }
}

/// <summary>
/// Kullanıcının bu business'ı erişim yetkisi yoktur.
/// Yabancı business'lara erişimi engelleyen security exception.
/// </summary>
public class UnauthorizedBusinessAccessException : DomainException
{
    public int BusinessId { get; }
    public Guid UserId { get; }

    /// <summary>
    /// Maps to HTTP 403 rather than 401, so the caller is known but lacks access to this business.
    /// </summary>
    public UnauthorizedBusinessAccessException(int businessId, Guid userId)
        : base($"User {userId} does not have permission to access business {businessId}",
            "UNAUTHORIZED_BUSINESS_ACCESS", 403)
    {
        BusinessId = businessId;
        UserId = userId;
        WithContext("BusinessId", businessId);
        WithContext("UserId", userId);
    }
}

/// <summary>
/// Business'ın aboneliği süresi dolmuş.
/// </summary>
public class SubscriptionExpiredException : DomainException
{
    public int BusinessId { get; }
    public DateTime ExpirationDate { get; }

    /// <summary>
    /// Maps to HTTP 402; the message shows only the date part of the expiry.
    /// </summary>
    public SubscriptionExpiredException(int businessId, DateTime expirationDate)
        : base($"Subscription expired for business {businessId} on {expirationDate:yyyy-MM-dd}",
            "SUBSCRIPTION_EXPIRED", 402)
    {
        BusinessId = businessId;
        ExpirationDate = expirationDate;
        WithContext("BusinessId", businessId);
        WithContext("ExpirationDate", expirationDate);
    }
}
