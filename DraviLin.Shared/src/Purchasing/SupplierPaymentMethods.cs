/*
 * Holds the stored supplier payment method strings, their Turkish labels and the full list of
 * methods.
 */
namespace DraviLin.Shared.Purchasing;

public static class SupplierPaymentMethods
{
    public const string BankTransfer = "BankTransfer";
    public const string Cash = "Cash";
    public const string Card = "Card";
    public const string Check = "Check";
    public const string Other = "Other";
    /// <summary>Kayıtlı yöntem değerinin Türkçe etiketi — bilinmeyen değer boş döner.</summary>
    public static string Label(string method) => method switch
    {
        BankTransfer => "Havale / EFT",
        Cash => "Nakit",
        Card => "Kredi kartı",
        Check => "Çek",
        Other => "Diğer",
        _ => string.Empty,
    };
    /// <summary>
    /// Lists all five methods, in the same order as the constants.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [BankTransfer, Cash, Card, Check, Other];
}
