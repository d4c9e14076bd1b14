/*
 * Defines not-found, conflict, inactive, invalid-operation and validation errors as
 * DomainException subclasses. Each constructor passes a message, an error code and an HTTP status
 * to the base. It then keeps its identifying values twice: as read-only properties and, through
 * WithContext, as entries in the base Context dictionary. EntityNotFoundException builds its
 * Turkish message from TurkishEntityNames, which maps entity names to display words and falls back
 * to a generic word for unknown ones.
 */
namespace DraviLin.Shared.Exceptions;

/// <summary>
/// Thrown when a menu is not found.
/// </summary>
public class MenuNotFoundException : DomainException
{
    public int MenuId { get; }

    /// <summary>
    /// The message is a fixed Turkish text asking the user to refresh and retry, and it omits the
    /// id, so the id is only reachable through MenuId or the "MenuId" context entry.
    /// </summary>
    public MenuNotFoundException(int menuId)
        : base("Menü bulunamadı; sayfayı yenileyip yeniden deneyin.", "MENU_NOT_FOUND", 404)
    {
        MenuId = menuId;
        WithContext("MenuId", menuId);
    }
}

/// <summary>
/// Thrown when an account is not found.
/// </summary>
public class AccountNotFoundException : DomainException
{
    public int AccountId { get; }

    /// <summary>
    /// Same pattern as MenuNotFoundException: a fixed Turkish message without the id, and status
    /// 404.
    /// </summary>
    public AccountNotFoundException(int accountId)
        : base("Hesap bulunamadı; hesap listesini yenileyip yeniden deneyin.", "ACCOUNT_NOT_FOUND", 404)
    {
        AccountId = accountId;
        WithContext("AccountId", accountId);
    }
}

/// <summary>
/// Thrown when a table is not found.
/// </summary>
public class TableNotFoundException : DomainException
{
    public int TableId { get; }

    public TableNotFoundException(int tableId)
        : base($"Table with ID {tableId} not found", "TABLE_NOT_FOUND", 404)
    {
        TableId = tableId;
        WithContext("TableId", tableId);
    }
}

/// <summary>
/// Thrown when a table is already occupied.
/// </summary>
public class TableOccupiedException : DomainException
{
    public int TableId { get; }
    public string TableName { get; }

    /// <summary>
    /// Uses 409 for a conflict rather than 404; the name is interpolated into both the message and
    /// the context, so a null name prints as empty quotes in the message.
    /// </summary>
    public TableOccupiedException(int tableId, string tableName)
        : base($"Table '{tableName}' (ID: {tableId}) is already occupied", "TABLE_OCCUPIED", 409)
    {
        TableId = tableId;
        TableName = tableName;
        WithContext("TableId", tableId);
        WithContext("TableName", tableName);
    }
}

/// <summary>
/// Thrown when a campaign is not found.
/// </summary>
public class CampaignNotFoundException : DomainException
{
    public int CampaignId { get; }

    public CampaignNotFoundException(int campaignId)
        : base($"Campaign with ID {campaignId} not found", "CAMPAIGN_NOT_FOUND", 404)
    {
        CampaignId = campaignId;
        WithContext("CampaignId", campaignId);
    }
}

/// <summary>
/// Thrown when a campaign is inactive.
/// </summary>
public class CampaignInactiveException : DomainException
{
    public int CampaignId { get; }
    public string CampaignName { get; }

    /// <summary>
    /// Reported as 400, so an inactive campaign is a bad request rather than a missing resource.
    /// </summary>
    public CampaignInactiveException(int campaignId, string campaignName)
        : base($"Campaign '{campaignName}' (ID: {campaignId}) is not active", "CAMPAIGN_INACTIVE", 400)
    {
        CampaignId = campaignId;
        CampaignName = campaignName;
        WithContext("CampaignId", campaignId);
        WithContext("CampaignName", campaignName);
    }
}

/// <summary>
/// Thrown when a user is not found.
/// </summary>
public class UserNotFoundException : DomainException
{
    public Guid UserId { get; }

    public UserNotFoundException(Guid userId)
        : base($"User with ID {userId} not found", "USER_NOT_FOUND", 404)
    {
        UserId = userId;
        WithContext("UserId", userId);
    }
}

/// <summary>
/// Thrown when a domain invariant is violated.
/// </summary>
public class InvalidDomainOperationException : DomainException
{
    public string Operation { get; }

    /// <summary>
    /// The reason becomes the exception message itself and is also stored under "Reason", while the
    /// operation goes only to the property and the context; every instance shares the code
    /// INVALID_OPERATION.
    /// </summary>
    public InvalidDomainOperationException(string operation, string reason)
        : base(reason, "INVALID_OPERATION", 400)
    {
        Operation = operation;
        WithContext("Operation", operation);
        WithContext("Reason", reason);
    }
}

/// <summary>
/// Thrown when validation fails.
/// </summary>
public class ValidationException : DomainException
{
    public Dictionary<string, string[]> ValidationErrors { get; }

    /// <summary>
    /// The caller's dictionary is stored by reference as both ValidationErrors and the
    /// "ValidationErrors" context entry, so later changes to it show in both places.
    /// </summary>
    public ValidationException(Dictionary<string, string[]> validationErrors)
        : base("One or more validation errors occurred", "VALIDATION_FAILED", 400)
    {
        ValidationErrors = validationErrors;
        WithContext("ValidationErrors", validationErrors);
    }

    /// <summary>
    /// Wraps one field error; ("Email", "Required") yields { "Email": ["Required"] } through the
    /// dictionary constructor.
    /// </summary>
    public ValidationException(string field, string error)
        : this(new Dictionary<string, string[]> { { field, new[] { error } } })
    {
    }
}

/// <summary>
/// Thrown when an entity is not found.
/// Generic exception for any entity lookup failure.
/// </summary>
public class EntityNotFoundException : DomainException
{
    public string EntityName { get; }
    public object EntityId { get; }

    /// <summary>
    /// entityName must not be null, since ToUpperInvariant runs on it while the base arguments are
    /// built. Example: "orderItem" matches the case-insensitive table, giving the message "Sipariş
    /// kalemi bulunamadı; ..." and the code ORDERITEM_NOT_FOUND, with no underscore between the
    /// words; an unlisted "Widget" gives "Kayıt bulunamadı; ..." and WIDGET_NOT_FOUND.
    /// </summary>
    public EntityNotFoundException(string entityName, object id)
        : base($"{TurkishEntityNames.Describe(entityName)} bulunamadı; sayfayı yenileyip yeniden deneyin.", $"{entityName.ToUpperInvariant()}_NOT_FOUND", 404)
    {
        EntityName = entityName;
        EntityId = id;
        WithContext("EntityName", entityName);
        WithContext("EntityId", id);
    }
}

internal static class TurkishEntityNames
{
    /// <summary>
    /// OrdinalIgnoreCase lets "order" and "ORDER" hit the same entry; the indexer initializers
    /// overwrite rather than throw, so a key repeated in any casing keeps its last value.
    /// </summary>
    private static readonly Dictionary<string, string> Entities = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Order"] = "Sipariş",
        ["OrderItem"] = "Sipariş kalemi",
        ["Product"] = "Ürün",
        ["ProductVariant"] = "Ürün varyantı",
        ["Category"] = "Kategori",
        ["Customer"] = "Müşteri",
        ["Table"] = "Masa",
        ["Payment"] = "Ödeme",
        ["PaymentType"] = "Ödeme türü",
        ["Menu"] = "Menü",
        ["Account"] = "Hesap",
        ["Campaign"] = "Kampanya",
        ["User"] = "Kullanıcı",
        ["Business"] = "İşletme",
        ["Branch"] = "Şube",
        ["Ingredient"] = "Malzeme",
        ["Recipe"] = "Reçete",
        ["Supplier"] = "Tedarikçi",
        ["Printer"] = "Yazıcı",
        ["Courier"] = "Kurye",
        ["Reservation"] = "Rezervasyon",
        ["Appointment"] = "Randevu",
        ["Currency"] = "Para birimi",
        ["Transaction"] = "Kasa hareketi"
    };

    private static readonly Dictionary<string, string> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Phone"] = "telefon",
        ["Email"] = "e-posta",
        ["Name"] = "ad",
        ["Code"] = "kod",
        ["Barcode"] = "barkod",
        ["Sku"] = "stok kodu",
        ["Slug"] = "adres"
    };

    /// <summary>
    /// A null or unlisted name returns the generic "Kayıt" instead of throwing.
    /// </summary>
    public static string Describe(string? entityName)
    {
        return entityName is not null && Entities.TryGetValue(entityName, out var turkish)
            ? turkish
            : "Kayıt";
    }

    /// <summary>
    /// Works like Describe over the field table, returning lowercase words and "bilgi" for a null
    /// or unlisted field.
    /// </summary>
    public static string DescribeField(string? fieldName)
    {
        return fieldName is not null && Fields.TryGetValue(fieldName, out var turkish)
            ? turkish
            : "bilgi";
    }
}
