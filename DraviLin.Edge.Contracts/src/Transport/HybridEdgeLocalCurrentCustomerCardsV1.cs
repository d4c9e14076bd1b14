/*
 * Defines the customer-card response for one business and converts it to and from UTF-8 JSON with
 * the shared contract JSON options. Parse caps the input size, deserializes, and then checks the
 * whole object graph: contract version, business id, UTC capture time, seal key shape, customer
 * count, each customer card with its addresses, and uniqueness of ids. Any failure, including
 * malformed JSON, surfaces as InvalidDataException, so callers handle one exception type. The seal
 * key record pairs a key id with public key text.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// When the JSON omits WholeAddressBooks, deserialization uses the constructor default of false.
/// </summary>
public sealed record HybridEdgeLocalCurrentCustomerCardsResponseV1(
    int ContractVersion, int BusinessId, DateTimeOffset CapturedAtUtc, bool IsComplete,
    HybridEdgeLocalCurrentCustomerCardSealKeyV1 SealKey,
    IReadOnlyList<HybridEdgeLocalCurrentCustomerCardV1> Customers,
    bool WholeAddressBooks = false)
{
    public const int MaximumCustomers = 5000;
    public const int MaximumAddressesPerCustomer = 10;
    public const int LegacyMaximumAddressesPerCustomer = 5;
    public const int MaximumLabelLength = 30;
    public const int MaximumAddressLineLength = 200;
    public const int MaximumDirectionsLength = 255;
    public const int MaximumDistrictLength = 100;
    public const int MaximumCityLength = 100;
    public const int MaximumResponseBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Uses the same JSON options as Parse, so output from this method is read back with the same
    /// naming and converter settings.
    /// </summary>
    public byte[] ToJsonUtf8()
        => JsonSerializer.SerializeToUtf8Bytes(this, HybridEdgeLocalCurrentGuestServiceContractV1.JsonOptions);

    public static HybridEdgeLocalCurrentCustomerCardsResponseV1 Parse(ReadOnlySpan<byte> jsonUtf8)
    {
        // The size is checked on the raw bytes before deserializing, so an oversized payload is
        // never parsed; a payload of exactly 8 * 1024 * 1024 = 8,388,608 bytes still passes.
        if (jsonUtf8.Length > MaximumResponseBytes)
            throw new InvalidDataException("The customer cards are too large.");
        HybridEdgeLocalCurrentCustomerCardsResponseV1? decoded;
        try
        {
            decoded = JsonSerializer.Deserialize<HybridEdgeLocalCurrentCustomerCardsResponseV1>(
                jsonUtf8, HybridEdgeLocalCurrentGuestServiceContractV1.JsonOptions);
        }
        catch (JsonException exception)
        {
            // The JsonException is kept as the inner exception for diagnostics, while callers see
            // only InvalidDataException.
            throw new InvalidDataException("The customer cards are not valid JSON.", exception);
        }
        // The checks run left to right and stop at the first failure, so each null test guards the
        // dereferences after it; a null SealKey, for example, stops evaluation before KeyId is
        // read.
        if (decoded is null
            || decoded.ContractVersion != 1
            || decoded.BusinessId <= 0
            || !HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(decoded.CapturedAtUtc)
            || decoded.SealKey is null
            || decoded.SealKey.KeyId?.Length != 16
            || !decoded.SealKey.KeyId.All(static character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'))
            || !HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(decoded.SealKey.SubjectPublicKeyInfo, 2048, required: true)
            || decoded.Customers is null
            || decoded.Customers.Count > MaximumCustomers
            || decoded.Customers.Any(static customer => !IsValid(customer))
            || decoded.Customers.Select(static customer => customer.CustomerStableSyncId).Distinct(StringComparer.Ordinal).Count() != decoded.Customers.Count)
            throw new InvalidDataException("The customer cards are not exact.");
        return decoded;
    }

    /// <summary>
    /// A customer passes only when every rule holds; ValidateBirthday signals success by returning
    /// null, and tax office, invoice title and invoice address are length-checked against 100, 250
    /// and 500 with required set to false.
    /// </summary>
    private static bool IsValid(HybridEdgeLocalCurrentCustomerCardV1 customer)
        => customer is not null
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsUuid(customer.CustomerStableSyncId)
           && customer.CustomerId > 0
           && customer.Revision > 0
           && HybridEdgeCustomerCardRulesV1.ValidateBirthday(customer.BirthDay, customer.BirthMonth, customer.BirthYear) is null
           && (!customer.MarketingConsentAtUtc.HasValue || HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(customer.MarketingConsentAtUtc.Value))
           && customer.InvoiceType is null or "individual" or "company"
           && (customer.TaxNumberMasked is null || HybridEdgeCustomerCardRulesV1.IsMasked(customer.TaxNumberMasked))
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(customer.TaxOffice, 100, required: false)
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(customer.InvoiceTitle, 250, required: false)
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(customer.InvoiceAddress, 500, required: false)
           && customer.Addresses is not null
           && customer.Addresses.Count <= MaximumAddressesPerCustomer
           && customer.Addresses.All(IsValid)
           && customer.Addresses.Select(static address => address.Id).Distinct(StringComparer.Ordinal).Count() == customer.Addresses.Count;
    /// <summary>
    /// Label and the first address line are checked as required, the other text fields as optional,
    /// and a last-used time, when present, must be UTC.
    /// </summary>
    private static bool IsValid(HybridEdgeLocalCurrentCustomerAddressV1 address)
        => address is not null
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsUuid(address.Id)
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(address.Label, MaximumLabelLength, required: true)
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(address.AddressLine1, MaximumAddressLineLength, required: true)
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(address.Directions, MaximumDirectionsLength, required: false)
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(address.District, MaximumDistrictLength, required: false)
           && HybridEdgeLocalCurrentGuestServiceContractV1.IsBoundedText(address.City, MaximumCityLength, required: false)
           && (!address.LastUsedAtUtc.HasValue || HybridEdgeLocalCurrentGuestServiceContractV1.IsUtc(address.LastUsedAtUtc.Value));
}

/// <summary>
/// Parse requires KeyId to be exactly 16 lowercase hex characters and SubjectPublicKeyInfo to be
/// present text bounded by 2048.
/// </summary>
public sealed record HybridEdgeLocalCurrentCustomerCardSealKeyV1(string KeyId, string SubjectPublicKeyInfo);
