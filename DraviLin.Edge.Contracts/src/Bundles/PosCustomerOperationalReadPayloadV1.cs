/*
 * Validates and holds one business's snapshot of customer, gift-card, loyalty and store-credit
 * reads, captured at a UTC instant. The constructor does all the checking: it checks limits and
 * null rows, then uniqueness and sort order of the rows, then agreement between the coverage
 * flags, the per-row ledger flags and the optional store-credit payload. It then rebuilds the full
 * set of request keys those rows imply and requires the response index to hold exactly those keys,
 * each with status 200 and no headers. Static helpers build the same request keys, and IsBoundTo
 * later matches the stored customers against contact records.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Any JSON property without a matching member makes deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCustomerOperationalReadPayloadV1
{
    public const int CurrentContractVersion = 1;
    public const int MaximumCustomerCount = 100;
    public const int MaximumLedgerCustomerCount = 25;
    /// <summary>
    /// These ledger limits are defined from MaximumCustomerCount, so raising the customer limit
    /// raises them too.
    /// </summary>
    public const int MaximumAccountLedgerCustomerCount = MaximumCustomerCount;
    public const int MaximumValueLedgerCount = MaximumCustomerCount;
    public const int MaximumGiftCardCount = MaximumCustomerCount;
    /// <summary>
    /// The fixed keys below are compared ordinally with the response index, so any change in text
    /// changes which responses are accepted.
    /// </summary>
    public const string CustomerListRequestKey = "GET /api/v1/customers?page=1&pageSize=100&sortBy=Name";
    public const string GiftCardListRequestKey = "GET /api/v1/gift-cards?page=1&pageSize=100";
    public const string LoyaltyProgramRequestKey = "GET /api/v1/loyalty/program";
    private readonly int contractVersion;
    private readonly int businessId;
    private readonly DateTimeOffset capturedAtUtc;
    private readonly IReadOnlyList<PosCustomerOperationalReadEvidenceV1> customers;
    private readonly bool giftCardReadIncluded;
    private readonly IReadOnlyList<PosGiftCardOperationalReadEvidenceV1> giftCards;
    private readonly bool loyaltyReadIncluded;
    private readonly bool storeCreditReadIncluded;
    private readonly PosStoreCreditOperationalReadPayloadV1? storeCredit;
    private readonly PosScreenReadResponseIndexV1 responses;

    /// <summary>
    /// JSON deserialization goes through this constructor, so every rule below applies to stored or
    /// received payloads as well as to code that builds one.
    /// </summary>
    [JsonConstructor]
    public PosCustomerOperationalReadPayloadV1(
        int contractVersion,
        int businessId,
        DateTimeOffset capturedAtUtc,
        IReadOnlyList<PosCustomerOperationalReadEvidenceV1> customers,
        bool giftCardReadIncluded,
        IReadOnlyList<PosGiftCardOperationalReadEvidenceV1> giftCards,
        bool loyaltyReadIncluded,
        bool storeCreditReadIncluded,
        PosStoreCreditOperationalReadPayloadV1? storeCredit,
        PosScreenReadResponseIndexV1 responses)
    {
        // The capture time must have a zero offset: 10:00+02:00 is rejected even though it names
        // the same instant as 08:00Z.
        if (contractVersion != CurrentContractVersion
            || businessId <= 0
            || capturedAtUtc == default
            || capturedAtUtc.Offset != TimeSpan.Zero
            || customers is null
            || customers.Count > MaximumCustomerCount
            || giftCards is null
            || giftCards.Count > MaximumGiftCardCount
            || responses is null)
        {
            throw new ArgumentException("The customer operational read payload is invalid.");
        }

        // The checks and the stored lists all use these copies, so later changes to the caller's
        // lists cannot reach this instance.
        var customerRows = customers.ToArray();
        var giftCardRows = giftCards.ToArray();
        // The null checks come first so that short-circuiting || keeps later lambdas from
        // dereferencing a null row. Customers must be sorted ordinally by stable sync id, and gift
        // cards by code and then id. A ledger flag needs its matching read flag, and a
        // store-credit payload must be present exactly when that read is included.
        if (customerRows.Any(customer => customer is null)
            || customerRows.Select(customer => customer.CustomerId).Distinct().Count() != customerRows.Length
            || customerRows.Select(customer => customer.CustomerStableSyncId).Distinct(StringComparer.Ordinal).Count()
                != customerRows.Length
            || !customerRows.SequenceEqual(customerRows.OrderBy(
                customer => customer.CustomerStableSyncId,
                StringComparer.Ordinal))
            || customerRows.Count(customer => customer.AccountLedgerIncluded)
                > MaximumAccountLedgerCustomerCount
            || customerRows.Count(customer => customer.LoyaltyLedgerIncluded)
                > MaximumValueLedgerCount
            || customerRows.Count(customer => customer.StoreCreditLedgerIncluded)
                > MaximumValueLedgerCount
            || giftCardRows.Any(card => card is null)
            || giftCardRows.Select(card => card.GiftCardId).Distinct().Count() != giftCardRows.Length
            || !giftCardRows.SequenceEqual(giftCardRows
                .OrderBy(card => card.Code, StringComparer.Ordinal)
                .ThenBy(card => card.GiftCardId))
            || giftCardRows.Count(card => card.LedgerIncluded) > MaximumValueLedgerCount
            || !giftCardReadIncluded && giftCardRows.Length > 0
            || !loyaltyReadIncluded && customerRows.Any(customer => customer.LoyaltyLedgerIncluded)
            || (!storeCreditReadIncluded
                && (storeCredit is not null || customerRows.Any(customer =>
                    customer.StoreCreditLedgerIncluded)))
            || storeCreditReadIncluded != (storeCredit is not null))
        {
            throw new ArgumentException("The customer operational read coverage is invalid.");
        }

        if (storeCredit is not null)
        {
            // Ledger customer ids are compared as sorted sequences: if customers 3 and 7 are
            // flagged, ledgers for 7 and 3 pass, while ledgers for 3 alone or for 3, 3 and 7 fail.
            if (storeCredit.BusinessId != businessId
                || !storeCredit.Ledgers.Select(ledger => ledger.CustomerId).Order().SequenceEqual(
                    customerRows.Where(customer => customer.StoreCreditLedgerIncluded)
                        .Select(customer => customer.CustomerId)
                        .Order()))
            {
                throw new ArgumentException("The store-credit read coverage is invalid.");
            }
        }

        var expectedKeys = ExpectedResponseKeys(
            customerRows,
            giftCardReadIncluded,
            giftCardRows,
            loyaltyReadIncluded);
        // The keys must match one for one in ordinal order, so a missing, extra or repeated
        // response fails.
        if (!responses.Responses.Select(response => response.RequestKey).SequenceEqual(
                expectedKeys,
                StringComparer.Ordinal)
            || responses.Responses.Any(response =>
                response.Status != 200
                || response.Headers.EnumerateObject().Any()))
        {
            throw new ArgumentException("The customer operational response coverage is invalid.");
        }

        this.contractVersion = contractVersion;
        this.businessId = businessId;
        this.capturedAtUtc = capturedAtUtc;
        // Wrapping the arrays keeps callers from changing the rows through the exposed lists.
        this.customers = new ReadOnlyCollection<PosCustomerOperationalReadEvidenceV1>(customerRows);
        this.giftCardReadIncluded = giftCardReadIncluded;
        this.giftCards = new ReadOnlyCollection<PosGiftCardOperationalReadEvidenceV1>(giftCardRows);
        this.loyaltyReadIncluded = loyaltyReadIncluded;
        this.storeCreditReadIncluded = storeCreditReadIncluded;
        this.storeCredit = storeCredit;
        this.responses = responses;
    }

    public int ContractVersion => contractVersion;
    public int BusinessId => businessId;

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CapturedAtUtc => capturedAtUtc;

    public IReadOnlyList<PosCustomerOperationalReadEvidenceV1> Customers => customers;
    public bool GiftCardReadIncluded => giftCardReadIncluded;
    public IReadOnlyList<PosGiftCardOperationalReadEvidenceV1> GiftCards => giftCards;
    public bool LoyaltyReadIncluded => loyaltyReadIncluded;
    public bool StoreCreditReadIncluded => storeCreditReadIncluded;
    public PosStoreCreditOperationalReadPayloadV1? StoreCredit => storeCredit;
    public PosScreenReadResponseIndexV1 Responses => responses;

    /// <summary>
    /// Returns true when the business matches and every customer has a contact with the same id,
    /// the same sync id and an equal revision. An empty customer list passes for any non-null
    /// contacts. SingleOrDefault throws if two contacts match the same customer.
    /// </summary>
    public bool IsBoundTo(
        int businessId,
        IReadOnlyList<PosCustomerContactV1> contacts)
    {
        return businessId == BusinessId
            && contacts is not null
            && Customers.All(customer =>
            {
                var contact = contacts.SingleOrDefault(contact =>
                    contact.Id == customer.CustomerId
                    && string.Equals(
                        contact.CustomerStableSyncId,
                        customer.CustomerStableSyncId,
                        StringComparison.Ordinal));
                return contact?.HybridEdgeRevision == customer.CustomerRevision;
            });
    }

    /// <summary>
    /// Each id-based key builder throws ArgumentOutOfRangeException for ids of zero or less.
    /// </summary>
    public static string CustomerDetailRequestKey(int customerId) =>
        $"GET /api/v1/customers/{RequirePositiveId(customerId, nameof(customerId))}";

    public static string CustomerTransactionsRequestKey(int customerId) =>
        $"GET /api/v1/customers/{RequirePositiveId(customerId, nameof(customerId))}/transactions?page=1&pageSize=20";

    public static string GiftCardDetailRequestKey(int giftCardId) =>
        $"GET /api/v1/gift-cards/{RequirePositiveId(giftCardId, nameof(giftCardId))}?page=1&pageSize=20";

    /// <summary>
    /// The code is normalized and then escaped: "  AB 12 " becomes "AB 12" and then "GET
    /// /api/v1/gift-cards/by-code/AB%2012".
    /// </summary>
    public static string GiftCardLookupRequestKey(string code) =>
        $"GET /api/v1/gift-cards/by-code/{Uri.EscapeDataString(NormalizeCode(code))}";

    public static string LoyaltyBalanceRequestKey(int customerId) =>
        $"GET /api/v1/loyalty/customers/{RequirePositiveId(customerId, nameof(customerId))}/balance";

    public static string LoyaltyTransactionsRequestKey(int customerId) =>
        $"GET /api/v1/loyalty/customers/{RequirePositiveId(customerId, nameof(customerId))}/transactions?page=1&pageSize=20";

    /// <summary>
    /// Rebuilds the keys the responses must cover. For example, customer 5 with account and loyalty
    /// ledgers and loyalty included gives the list key, detail 5, transactions 5, balance 5,
    /// loyalty transactions 5 and the program key. Gift cards whose codes normalize to the same
    /// text each add the same lookup key, so that key must appear once per card.
    /// </summary>
    private static string[] ExpectedResponseKeys(
        IReadOnlyList<PosCustomerOperationalReadEvidenceV1> customers,
        bool includesGiftCards,
        IReadOnlyList<PosGiftCardOperationalReadEvidenceV1> giftCards,
        bool includesLoyalty)
    {
        var keys = new List<string> { CustomerListRequestKey };
        foreach (var customer in customers)
        {
            keys.Add(CustomerDetailRequestKey(customer.CustomerId));
            if (customer.AccountLedgerIncluded)
            {
                keys.Add(CustomerTransactionsRequestKey(customer.CustomerId));
            }

            if (customer.LoyaltyLedgerIncluded)
            {
                keys.Add(LoyaltyBalanceRequestKey(customer.CustomerId));
                keys.Add(LoyaltyTransactionsRequestKey(customer.CustomerId));
            }
        }

        // Gift-card keys are added only when the gift-card read is included, and each card adds a
        // detail key only when its ledger is included.
        if (includesGiftCards)
        {
            keys.Add(GiftCardListRequestKey);
            foreach (var giftCard in giftCards)
            {
                keys.Add(GiftCardLookupRequestKey(giftCard.Code));
                if (giftCard.LedgerIncluded)
                {
                    keys.Add(GiftCardDetailRequestKey(giftCard.GiftCardId));
                }
            }
        }

        if (includesLoyalty)
        {
            keys.Add(LoyaltyProgramRequestKey);
        }

        // Sorting makes the order in which keys were added irrelevant, matching the ordinal order
        // the constructor requires of the responses.
        return keys.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Shared with other types in the assembly. It throws for null, empty or whitespace input,
    /// trims, applies Unicode form C, and then rejects results longer than 50 characters or
    /// containing control characters.
    /// </summary>
    internal static string NormalizeCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("The gift-card code is missing.", nameof(value));
        }

        var normalized = value.Trim().Normalize(NormalizationForm.FormC);
        if (normalized.Length > 50 || normalized.Any(char.IsControl))
        {
            throw new ArgumentException("The gift-card code is invalid.", nameof(value));
        }

        return normalized;
    }

    /// <summary>
    /// Accepts at most two decimal places by scale, not by value: 1.50m passes, but 1.500m fails
    /// because its stored scale is 3.
    /// </summary>
    internal static void ValidateMoney(decimal value, string name)
    {
        // The scale of a decimal is held in bits 16 to 23 of its fourth element.
        var bits = decimal.GetBits(value);
        if ((bits[3] >> 16 & 0xFF) > 2
            || value is < -9_999_999_999_999_999.99m or > 9_999_999_999_999_999.99m)
        {
            throw new ArgumentException("The monetary value is invalid.", name);
        }
    }

    /// <summary>
    /// Returns the value so callers can validate and assign in one expression. It rejects the
    /// default value and any non-zero offset.
    /// </summary>
    internal static DateTimeOffset RequireUtc(DateTimeOffset value, string name)
    {
        if (value == default || value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The UTC timestamp is invalid.", name);
        }

        return value;
    }

    /// <summary>
    /// Returns the id unchanged so it can be used inline within the key strings.
    /// </summary>
    private static int RequirePositiveId(int value, string name)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(name);
        }

        return value;
    }
}
