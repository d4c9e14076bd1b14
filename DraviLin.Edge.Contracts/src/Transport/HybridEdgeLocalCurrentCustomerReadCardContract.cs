namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Current customer profile detail with marketing consent, invoice data and addresses.
/// </summary>
public sealed record HybridEdgeLocalCurrentCustomerCardV1(
    string CustomerStableSyncId,
    int CustomerId,
    long Revision,
    int? BirthDay,
    int? BirthMonth,
    int? BirthYear,
    bool MarketingConsent,
    DateTimeOffset? MarketingConsentAtUtc,
    string? InvoiceType,
    string? TaxNumberMasked,
    string? TaxOffice,
    string? InvoiceTitle,
    string? InvoiceAddress,
    IReadOnlyList<HybridEdgeLocalCurrentCustomerAddressV1> Addresses);

/// <summary>Current address of a customer.</summary>
public sealed record HybridEdgeLocalCurrentCustomerAddressV1(
    string Id,
    string Label,
    string AddressLine1,
    string? Directions,
    string? District,
    string? City,
    DateTimeOffset? LastUsedAtUtc);
