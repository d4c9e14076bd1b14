namespace DraviLin.Shared.Exceptions;

/// <summary>
/// Exception thrown when a currency is not found.
/// </summary>
public class CurrencyNotFoundException : DomainException
{
    public int CurrencyId { get; }

    public CurrencyNotFoundException(int currencyId)
        : base($"Currency with ID {currencyId} not found", "CURRENCY_NOT_FOUND", 404)
    {
        CurrencyId = currencyId;
        WithContext("CurrencyId", currencyId);
    }
}

/// <summary>
/// Exception thrown when attempting to create a currency with a duplicate code.
/// </summary>
public class CurrencyCodeDuplicateException : DomainException
{
    public string CurrencyCode { get; }

    /// <summary>
    /// HTTP 409 marks a clash with an existing code, not bad input.
    /// </summary>
    public CurrencyCodeDuplicateException(string currencyCode)
        : base($"Currency code '{currencyCode}' already exists", "CURRENCY_CODE_DUPLICATE", 409)
    {
        CurrencyCode = currencyCode;
        WithContext("CurrencyCode", currencyCode);
    }
}

/// <summary>
/// Exception thrown when attempting to delete a currency that has exchange rates.
/// </summary>
public class CurrencyHasRatesException : DomainException
{
    public int CurrencyId { get; }

    /// <summary>
    /// Also 409: deletion is blocked by dependent exchange rates, which the message tells the
    /// caller to remove first.
    /// </summary>
    public CurrencyHasRatesException(int currencyId)
        : base($"Cannot delete currency {currencyId} because it has exchange rates. Delete the exchange rates first.",
              "CURRENCY_HAS_RATES", 409)
    {
        CurrencyId = currencyId;
        WithContext("CurrencyId", currencyId);
    }
}

/// <summary>
/// Exception thrown when currency conversion is not possible due to missing exchange rates.
/// </summary>
public class CurrencyConversionException : DomainException
{
    public int FromCurrencyId { get; }
    public int ToCurrencyId { get; }

    /// <summary>
    /// HTTP 400 with the same error code as the single-currency overload, so clients cannot tell
    /// the two apart by code alone.
    /// </summary>
    public CurrencyConversionException(int fromCurrencyId, int toCurrencyId)
        : base($"Currency conversion failed: Exchange rates not found for currencies {fromCurrencyId} -> {toCurrencyId}", "CURRENCY_CONVERSION_FAILED", 400)
    {
        FromCurrencyId = fromCurrencyId;
        ToCurrencyId = toCurrencyId;
        WithContext("FromCurrencyId", fromCurrencyId);
        WithContext("ToCurrencyId", toCurrencyId);
    }

    /// <summary>
    /// No target currency exists in this case, so ToCurrencyId is 0; Context holds "CurrencyId" and
    /// "Reason" instead of the From/To keys.
    /// </summary>
    public CurrencyConversionException(int currencyId, string reason)
        : base($"Currency conversion failed for currency {currencyId}: {reason}", "CURRENCY_CONVERSION_FAILED", 400)
    {
        FromCurrencyId = currencyId;
        ToCurrencyId = 0;
        WithContext("CurrencyId", currencyId);
        WithContext("Reason", reason);
    }
}
