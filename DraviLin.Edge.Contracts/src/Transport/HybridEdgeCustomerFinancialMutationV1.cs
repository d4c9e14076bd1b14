using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The customer-account effect a command claims: the exact customer pre-state it was decided on,
/// the signed amount and kind, and the resulting balance and revision. A credit adds the amount to
/// the balance, a debit subtracts it, and "none" leaves the balance as it was; every mutation moves
/// the customer revision by one.
/// </summary>
public sealed record HybridEdgeCustomerFinancialMutationV1(
    int? CustomerId,
    string CustomerStableSyncId,
    long ExpectedCustomerRevision,
    decimal ExpectedBalance,
    bool ExpectedIsOpenAccount,
    long ResultingCustomerRevision,
    decimal ResultingBalance,
    decimal Amount,
    string AdjustmentKind,
    string TransactionType,
    string SourceOperationId)
{
    private const decimal MaximumMoney = 999_999_999.99m;

    /// <summary>
    /// Ordinal order, the order WriteCanonicalValue writes them in.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "adjustmentKind",
        "amount",
        "customerId",
        "customerStableSyncId",
        "expectedBalance",
        "expectedCustomerRevision",
        "expectedIsOpenAccount",
        "resultingBalance",
        "resultingCustomerRevision",
        "sourceOperationId",
        "transactionType"
    ];

    /// <summary>
    /// Each transaction type has exactly one adjustment kind.
    /// </summary>
    private static readonly Dictionary<string, string> KindByTransactionType = new(StringComparer.Ordinal)
    {
        ["Payment"] = "debit",
        ["OrderPayment"] = "none",
        ["PaymentReversal"] = "credit",
        ["OrderTransfer"] = "credit",
        ["OrderTransferReversal"] = "debit"
    };

    public static bool TryParse(JsonElement value, out HybridEdgeCustomerFinancialMutationV1? mutation)
    {
        mutation = null;
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length != ExactPropertyNames.Length ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
            !names.All(name => ExactPropertyNames.Contains(name, StringComparer.Ordinal)))
        {
            return false;
        }

        try
        {
            var customerId = value.GetProperty("customerId");
            int? parsedCustomerId = customerId.ValueKind == JsonValueKind.Null
                ? null
                : customerId.ValueKind == JsonValueKind.Number ? customerId.GetInt32() : throw new FormatException();
            var parsed = new HybridEdgeCustomerFinancialMutationV1(
                parsedCustomerId,
                RequiredString(value, "customerStableSyncId"),
                RequiredNumber(value, "expectedCustomerRevision").GetInt64(),
                RequiredNumber(value, "expectedBalance").GetDecimal(),
                RequiredBoolean(value, "expectedIsOpenAccount"),
                RequiredNumber(value, "resultingCustomerRevision").GetInt64(),
                RequiredNumber(value, "resultingBalance").GetDecimal(),
                RequiredNumber(value, "amount").GetDecimal(),
                RequiredString(value, "adjustmentKind"),
                RequiredString(value, "transactionType"),
                RequiredString(value, "sourceOperationId"));
            parsed.Validate();
            mutation = parsed;
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or FormatException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Throws ArgumentException when an identity is not canonical, a value is out of its bound, the
    /// kind does not belong to the transaction type, or the resulting state does not follow from
    /// the pre-state and the amount.
    /// </summary>
    public void Validate()
    {
        HybridEdgePosOrderCommandGuardV1.NormalizeOperationId(SourceOperationId, nameof(SourceOperationId));
        if (CustomerStableSyncId is null ||
            !string.Equals(
                HybridEdgePosOrderCommandGuardV1.NormalizeStableId(CustomerStableSyncId, nameof(CustomerStableSyncId)),
                CustomerStableSyncId,
                StringComparison.Ordinal))
        {
            throw Invalid();
        }

        if (CustomerId is <= 0 ||
            ExpectedCustomerRevision < 0 ||
            ExpectedCustomerRevision == long.MaxValue ||
            ResultingCustomerRevision != ExpectedCustomerRevision + 1 ||
            !IsMoney(Amount) || Amount <= 0m ||
            !IsMoney(ExpectedBalance) ||
            !IsMoney(ResultingBalance) ||
            TransactionType is null ||
            !KindByTransactionType.TryGetValue(TransactionType, out var kind) ||
            !string.Equals(kind, AdjustmentKind, StringComparison.Ordinal))
        {
            throw Invalid();
        }

        var expectedResult = kind switch
        {
            "credit" => ExpectedBalance + Amount,
            "debit" => ExpectedBalance - Amount,
            _ => ExpectedBalance
        };
        if (ResultingBalance != expectedResult)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// An acknowledgement binds this mutation only when it reports the very same values.
    /// </summary>
    public bool HasExactResultBinding(HybridEdgeCustomerFinancialMutationV1? result)
        => result is not null && Equals(result);

    /// <summary>
    /// Writes the mutation as one JSON object value, keys in ordinal order.
    /// </summary>
    public void WriteCanonicalValue(Utf8JsonWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        Validate();
        writer.WriteStartObject();
        writer.WriteString("adjustmentKind", AdjustmentKind);
        writer.WriteNumber("amount", Amount);
        if (CustomerId is { } customerId)
        {
            writer.WriteNumber("customerId", customerId);
        }
        else
        {
            writer.WriteNull("customerId");
        }
        writer.WriteString("customerStableSyncId", CustomerStableSyncId);
        writer.WriteNumber("expectedBalance", ExpectedBalance);
        writer.WriteNumber("expectedCustomerRevision", ExpectedCustomerRevision);
        writer.WriteBoolean("expectedIsOpenAccount", ExpectedIsOpenAccount);
        writer.WriteNumber("resultingBalance", ResultingBalance);
        writer.WriteNumber("resultingCustomerRevision", ResultingCustomerRevision);
        writer.WriteString("sourceOperationId", SourceOperationId);
        writer.WriteString("transactionType", TransactionType);
        writer.WriteEndObject();
    }

    private static bool IsMoney(decimal value)
        => value is >= -MaximumMoney and <= MaximumMoney &&
           decimal.Round(value, 2, MidpointRounding.ToZero) == value;

    private static string RequiredString(JsonElement value, string name)
    {
        var element = value.GetProperty(name);
        return element.ValueKind == JsonValueKind.String ? element.GetString()! : throw new FormatException();
    }

    private static JsonElement RequiredNumber(JsonElement value, string name)
    {
        var element = value.GetProperty(name);
        return element.ValueKind == JsonValueKind.Number ? element : throw new FormatException();
    }

    private static bool RequiredBoolean(JsonElement value, string name)
        => value.GetProperty(name).GetBoolean();

    private static ArgumentException Invalid()
        => new("The customer financial mutation is invalid.");
}
