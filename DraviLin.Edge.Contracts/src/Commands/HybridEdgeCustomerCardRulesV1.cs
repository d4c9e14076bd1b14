/*
 * Checks the birthday, tax number and invoice parts of a customer card and reports the first
 * broken rule as a Problem, with a field name and a Turkish message, or null when every check
 * passes. Raw tax numbers go through NormalizeTaxNumber and then IsValidTaxNumber, which sends 10
 * digits to the VKN checksum and 11 digits to the T.C. kimlik checksum. Mask produces strings that
 * IsMasked accepts for 10- and 11-digit numbers. ValidateInvoice works on plain digits and runs
 * the checksum. Validate works on a card that carries only a masked and sealed tax number plus an
 * action, so it checks their shape and consistency instead.
 */
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Müşteri kartı için geçerlilik kuralları. Durumsuzdur; sorunu istisna
/// yerine <see cref="Problem"/> olarak döndürür.
/// </summary>
public static class HybridEdgeCustomerCardRulesV1
{
    /// <summary>
    /// Both validators compare invoice types to these constants by ordinal string equality, so
    /// "Company" or "INDIVIDUAL" is rejected.
    /// </summary>
    public const string Individual = "individual";
    public const string Company = "company";

    /// <summary>
    /// Only Lengths enforces these limits, and its message spells out 100, 250 and 500, so a change
    /// here needs the message changed too.
    /// </summary>
    public const int MaximumTaxOfficeLength = 100;
    public const int MaximumInvoiceTitleLength = 250;
    public const int MaximumInvoiceAddressLength = 500;

    /// <summary>
    /// MaximumBirthYear is also the default for ValidateBirthday's maximumYear, so a caller can
    /// lower the upper bound without changing this constant.
    /// </summary>
    public const int MinimumBirthYear = 1900;
    public const int MaximumBirthYear = 2100;

    public sealed record Problem(string? Field, string Message);

    /// <summary>Maskelenmiş vergi numarasının şekli.</summary>
    private static readonly Regex MaskShape = new(
        @"^[0-9]{3}\*{5,6}[0-9]{2}$",
        RegexOptions.CultureInvariant);

    public static string? NormalizeTaxNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Example: "123 456-78.90" becomes "1234567890". Letters and other symbols are kept, so
        // IsValidTaxNumber rejects them later.
        var normalized = new System.Text.StringBuilder(value.Length);
        foreach (var character in value)
        {
            // Yapıştırılan bir numaradaki boşluk, tire ve nokta ayırıcıları.
            if (char.IsWhiteSpace(character) || character is '-' or '.')
            {
                continue;
            }

            normalized.Append(character);
        }

        // An input made only of separators, such as "- . -", returns null just like blank input.
        return normalized.Length == 0 ? null : normalized.ToString();
    }

    public static bool IsValidTaxNumber(string? value)
    {
        // Null and any non-ASCII-digit character fail here, so the checksum helpers always receive
        // digits 0 to 9.
        if (value is null || !value.All(char.IsAsciiDigit))
        {
            return false;
        }

        var digits = value.Select(character => character - '0').ToArray();
        return digits.Length switch
        {
            10 => IsValidVkn(digits),
            11 => IsValidTckn(digits),
            _ => false,
        };
    }

    /// <summary>
    /// Üç rakam başta, iki rakam sonda, arada yıldız.
    /// </summary>
    public static string? Mask(string? taxNumber)
    {
        if (string.IsNullOrEmpty(taxNumber))
        {
            return null;
        }

        // Example: "12345678901" becomes "123******01" and "1234567890" becomes "123*****90", both
        // matching MaskShape. Lengths 6 to 9 give fewer than five stars, and up to five characters
        // become all stars, so IsMasked rejects both.
        return taxNumber.Length <= 5
            ? new string('*', taxNumber.Length)
            : taxNumber[..3] + new string('*', taxNumber.Length - 5) + taxNumber[^2..];
    }

    public static bool IsMasked(string? value)
        => value is not null && MaskShape.IsMatch(value);

    /// <summary>
    /// Gün ve ayın birlikte geldiğini, yılın sınırlar içinde kaldığını ve
    /// tarihin takvimde geçerli olduğunu sınar.
    /// </summary>
    public static Problem? ValidateBirthday(int? day, int? month, int? year,
        int maximumYear = MaximumBirthYear)
    {
        // A day without a month, a month without a day, or a year with no day and month is
        // rejected.
        if ((day is null) != (month is null) || (day is null && year is not null))
        {
            return new Problem("birthday", "Doğum günü için gün ve ayı birlikte yazın, örneğin 12.03.");
        }

        // From here, both day and month have values, and no birthday at all is accepted.
        if (day is not { } d || month is not { } m)
        {
            return null;
        }

        // The || order matters because DaysInMonth throws on a month outside 1 to 12 or an
        // out-of-range year, and earlier checks short-circuit first. With no year, 2000 is used,
        // which is a leap year, so 29.02 passes, while 29, 2, 2023 gets 28 days and fails.
        return (year is { } y && (y < MinimumBirthYear || y > maximumYear))
            || m is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(year ?? 2000, m)
            ? new Problem("birthday", "Doğum günü geçerli bir tarih değil; gün, ay ve yılı kontrol edin.")
            : null;
    }

    /// <summary>
    /// Şirkette unvan, vergi numarası, vergi dairesi ve fatura adresi zorunludur;
    /// şahısta vergi numarası verilirse 11 haneli geçerli bir T.C. kimlik numarası olmalıdır.
    /// </summary>
    public static Problem? ValidateInvoice(string? invoiceType, string? taxNumberDigits,
        string? taxOffice, string? invoiceTitle, string? invoiceAddress)
    {
        // With no invoice type, nothing is checked here; Validate handles that case more strictly.
        if (invoiceType is null)
        {
            return null;
        }

        if (invoiceType is not (Individual or Company))
        {
            return new Problem("invoiceType", "Fatura türü şahıs ya da şirket olmalı.");
        }

        if (invoiceType == Individual)
        {
            // For individuals the tax number is optional, but when it is present it must be 11
            // digits that pass the T.C. kimlik checksum. A valid 10-digit VKN is rejected here.
            return taxNumberDigits is not null && (taxNumberDigits.Length != 11 || !IsValidTaxNumber(taxNumberDigits))
                ? new Problem("taxNumber", "T.C. kimlik numarası 11 hane olmalı ve doğrulanamadı; numarayı kontrol edin ya da boş bırakın.")
                : Lengths(taxOffice, invoiceTitle, invoiceAddress);
        }

        // Company fields are checked in a fixed order (title, tax number, office, address), and
        // only the first missing or invalid one is reported.
        if (invoiceTitle is null)
        {
            return new Problem("invoiceTitle", "Şirket için fatura unvanını yazın.");
        }

        // A company accepts either a 10-digit VKN or an 11-digit T.C. kimlik number, as long as
        // its checksum passes.
        if (taxNumberDigits is null || !IsValidTaxNumber(taxNumberDigits))
        {
            return new Problem("taxNumber", "Vergi numarası 10 haneli VKN ya da şahıs şirketi için 11 haneli T.C. kimlik numarası olmalı; numara doğrulanamadı, kontrol edin.");
        }

        if (taxOffice is null)
        {
            return new Problem("taxOffice", "Şirket için vergi dairesini yazın.");
        }

        return invoiceAddress is null
            ? new Problem("invoiceAddress", "Şirket için fatura adresini yazın.")
            : Lengths(taxOffice, invoiceTitle, invoiceAddress);
    }

    /// <summary>
    /// Kartın tamamını sınar: doğum günü, vergi numarası eylemi ve fatura bilgisi.
    /// </summary>
    public static Problem? Validate(HybridEdgePosCustomerCardV1 card)
    {
        ArgumentNullException.ThrowIfNull(card);

        // The birthday is checked before any tax field, so a card with both problems reports only
        // the birthday.
        var birthday = ValidateBirthday(card.BirthDay, card.BirthMonth, card.BirthYear, MaximumBirthYear);
        if (birthday is not null)
        {
            return birthday;
        }

        // Yalnızca "set" eylemi maske ve mühürle birlikte gelir.
        var action = card.TaxNumberAction;
        // Action "set" must have both masked and sealed values, and "keep" or "clear" must have
        // neither. Any value that is present must also have the right shape. No checksum can run,
        // because the card never holds the digits.
        if (action is not ("keep" or "clear" or "set")
            || action == "set" != (card.TaxNumberMasked is not null && card.TaxNumberSealed is not null)
            || (action != "set" && (card.TaxNumberMasked is not null || card.TaxNumberSealed is not null))
            || (card.TaxNumberMasked is not null && !IsMasked(card.TaxNumberMasked))
            || (card.TaxNumberSealed is not null && !HybridEdgeCustomerTaxSealV1.IsSealedShape(card.TaxNumberSealed)))
        {
            return new Problem("taxNumber", "Vergi numarası okunamadı; numarayı yeniden yazın.");
        }

        // A card without an invoice type is accepted only with action "clear" and no tax office,
        // title or address.
        if (card.InvoiceType is null)
        {
            return action != "clear" || card.TaxOffice is not null || card.InvoiceTitle is not null || card.InvoiceAddress is not null
                ? new Problem("invoiceType", "Fatura bilgisi yokken vergi bilgisi gönderilemez.")
                : null;
        }

        if (card.InvoiceType is not (Individual or Company))
        {
            return new Problem("invoiceType", "Fatura türü şahıs ya da şirket olmalı.");
        }

        if (card.InvoiceType == Individual)
        {
            // Unlike ValidateInvoice, the individual path rejects a tax office or title outright.
            // The 11-character check works on the mask: "123******01" is 11 long, while a masked
            // 10-digit VKN is 10 long and fails.
            return card.TaxOffice is not null || card.InvoiceTitle is not null
                ? new Problem("invoiceType", "Şahıs faturasında vergi dairesi ve unvan olmaz.")
                : card.TaxNumberMasked is not null and not { Length: 11 }
                    ? new Problem("taxNumber", "T.C. kimlik numarası 11 hane olmalı ve doğrulanamadı; numarayı kontrol edin ya da boş bırakın.")
                    : Lengths(card.TaxOffice, card.InvoiceTitle, card.InvoiceAddress);
        }

        // The check order mirrors ValidateInvoice. Here action "clear" takes the place of a
        // missing tax number, while "keep" and a valid "set" both pass.
        if (card.InvoiceTitle is null)
        {
            return new Problem("invoiceTitle", "Şirket için fatura unvanını yazın.");
        }

        if (action == "clear")
        {
            return new Problem("taxNumber", "Vergi numarası 10 haneli VKN ya da şahıs şirketi için 11 haneli T.C. kimlik numarası olmalı; numara doğrulanamadı, kontrol edin.");
        }

        if (card.TaxOffice is null)
        {
            return new Problem("taxOffice", "Şirket için vergi dairesini yazın.");
        }

        return card.InvoiceAddress is null
            ? new Problem("invoiceAddress", "Şirket için fatura adresini yazın.")
            : Lengths(card.TaxOffice, card.InvoiceTitle, card.InvoiceAddress);
    }

    /// <summary>
    /// Returns a Problem with a null field, because it does not say which of the three values is
    /// too long. Null values count as within the limit.
    /// </summary>
    private static Problem? Lengths(string? taxOffice, string? invoiceTitle, string? invoiceAddress)
        => taxOffice?.Length > MaximumTaxOfficeLength
            || invoiceTitle?.Length > MaximumInvoiceTitleLength
            || invoiceAddress?.Length > MaximumInvoiceAddressLength
            ? new Problem((string?)null, "Vergi dairesi en çok 100, unvan 250, fatura adresi 500 karakter olabilir; kısaltıp yeniden kaydedin.")
            : null;

    /// <summary>
    /// VKN checksum over the first nine digits. Each step is (digit + 9 - position) mod 10. A step
    /// of 9 adds 9. Any other step adds (step × 2^(9 - position)) mod 9, so a step of 0 adds
    /// nothing.
    /// </summary>
    private static bool IsValidVkn(int[] digits)
    {
        var checksum = 0;
        for (var position = 0; position < 9; position++)
        {
            var step = (digits[position] + 9 - position) % 10;
            var power = step * (1 << (9 - position)) % 9;
            checksum += step == 9 ? 9 : power;
        }

        // The check digit is what brings the checksum up to the next multiple of ten: a checksum
        // of 37 needs 3, and a checksum of 30 needs 0.
        return (10 - checksum % 10) % 10 == digits[9];
    }

    private static bool IsValidTckn(int[] digits)
    {
        // A T.C. kimlik number cannot start with zero.
        if (digits[0] == 0)
        {
            return false;
        }

        var odd = digits[0] + digits[2] + digits[4] + digits[6] + digits[8];
        var even = digits[1] + digits[3] + digits[5] + digits[7];
        // Adding 10 before the second mod keeps the result in 0 to 9 when odd × 7 is smaller than
        // even: with odd 1 and even 9, -2 becomes 8. Example: for the digits "100000000" odd is 1
        // and even is 0, so the tenth digit is 7. The sum of the first ten digits is then 8, so
        // 10000000078 passes.
        var tenth = (((odd * 7 - even) % 10) + 10) % 10;
        var eleventh = digits.Take(10).Sum() % 10;
        return tenth == digits[9] && eleventh == digits[10];
    }
}
