/*
 * Validates and normalizes a customer contact as it is built, whether by code or by JSON
 * deserialization through the same constructor. Scope fields (ids, revision, timestamps) are
 * checked together first. Text fields are then trimmed, NFC-normalized and bounded by the static
 * helpers. Email is additionally parsed with MailAddress and lowercased. The helpers are internal
 * so other contract types can reuse the same rules.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCustomerContactV1
{
    public const int MaximumNameLength = 100;
    public const int MaximumPhoneLength = 20;
    public const int MaximumEmailLength = 100;
    public const int MaximumAddressLength = 200;

    [JsonConstructor]
    public PosCustomerContactV1(
        int? id,
        string customerStableSyncId,
        int businessId,
        string name,
        string? phone,
        string? email,
        string? address,
        bool isActive,
        DateTimeOffset createdAtUtc,
        DateTimeOffset? updatedAtUtc,
        long? hybridEdgeRevision = null,
        string? notes = null)
    {
        // Every scope check shares one message. Id and hybridEdgeRevision must be positive when
        // present, createdAtUtc must be non-default with offset zero, and updatedAtUtc may be null
        // but must otherwise be UTC.
        if ((id.HasValue && id.Value <= 0) ||
            businessId <= 0 ||
            createdAtUtc == default ||
            createdAtUtc.Offset != TimeSpan.Zero ||
            (updatedAtUtc.HasValue && updatedAtUtc.Value.Offset != TimeSpan.Zero) ||
            (hybridEdgeRevision.HasValue && hybridEdgeRevision.Value <= 0))
        {
            throw new ArgumentException("The customer contact scope is invalid.");
        }

        Id = id;
        CustomerStableSyncId = NormalizeStableId(
            customerStableSyncId,
            nameof(customerStableSyncId));
        BusinessId = businessId;
        Name = NormalizeRequiredText(name, MaximumNameLength, nameof(name));
        Phone = NormalizeOptionalText(phone, MaximumPhoneLength, nameof(phone));
        Email = NormalizeEmail(email);
        Address = NormalizeOptionalText(address, MaximumAddressLength, nameof(address));
        IsActive = isActive;
        CreatedAtUtc = createdAtUtc;
        UpdatedAtUtc = updatedAtUtc;
        HybridEdgeRevision = hybridEdgeRevision;
        // Notes use a fixed 1000-character bound, and whitespace-only notes become null.
        Notes = NormalizeOptionalText(notes, 1000, nameof(notes));
    }

    public int? Id { get; }

    public string CustomerStableSyncId { get; }

    public int BusinessId { get; }

    public string Name { get; }

    public string? Phone { get; }

    public string? Email { get; }

    public string? Address { get; }

    public bool IsActive { get; }

    public long? HybridEdgeRevision { get; }

    public string? Notes { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CreatedAtUtc { get; }

    public DateTimeOffset? UpdatedAtUtc { get; }

    /// <summary>
    /// Unlike NormalizeSyncId in the guard, this does not canonicalize: the input must already
    /// equal its lowercase "D" form, so an uppercase-hex id is rejected.
    /// </summary>
    internal static string NormalizeStableId(string value, string name)
    {
        if (!Guid.TryParseExact(value, "D", out var guid) ||
            guid == Guid.Empty ||
            !string.Equals(value, guid.ToString("D"), StringComparison.Ordinal))
        {
            throw new ArgumentException("The customer stable identity is invalid.", name);
        }

        return value;
    }

    /// <summary>
    /// Because NormalizeOptionalText maps whitespace-only text to null, a name of "   " is treated
    /// as missing and throws.
    /// </summary>
    internal static string NormalizeRequiredText(
        string value,
        int maximumLength,
        string name) =>
        NormalizeOptionalText(value, maximumLength, name) ??
        throw new ArgumentException("The required customer contact value is missing.", name);

    internal static string? NormalizeOptionalText(
        string? value,
        int maximumLength,
        string name)
    {
        if (value is null)
        {
            return null;
        }

        // Trimming happens before the empty check and the bound, and NFC composes characters such
        // as e plus a combining accent into one char. Length is counted in UTF-16 chars, not in
        // UTF-8 bytes as the guard's text checks count.
        var normalized = value.Trim().Normalize(NormalizationForm.FormC);
        if (normalized.Length == 0)
        {
            return null;
        }

        if (normalized.Length > maximumLength || normalized.Any(char.IsControl))
        {
            throw new ArgumentException("The customer contact value is invalid.", name);
        }

        return normalized;
    }

    internal static string? NormalizeEmail(string? value)
    {
        var normalized = NormalizeOptionalText(value, MaximumEmailLength, nameof(value));
        if (normalized is null)
        {
            return null;
        }

        try
        {
            var parsed = new MailAddress(normalized);
            if (!string.Equals(parsed.Address, normalized, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The customer email is invalid.", nameof(value));
            }
        }
        catch (FormatException exception)
        {
            throw new ArgumentException("The customer email is invalid.", nameof(value), exception);
        }

        return normalized.ToLowerInvariant();
    }
}
