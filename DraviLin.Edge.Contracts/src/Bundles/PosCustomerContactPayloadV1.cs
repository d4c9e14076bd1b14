/*
 * An immutable record carrying one business's customer contacts for JSON transport, optionally
 * with an operational read. The constructor runs every check before assigning any property, so an
 * instance exists only if its input passed. Unknown JSON members are rejected during
 * deserialization. The contacts are copied into an array and exposed read-only.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCustomerContactPayloadV1
{
    public const int CurrentContractVersion = 1;
    public const int MaximumContacts = 5000;
    public const string ResourceName = "customerContacts";

    [JsonConstructor]
    public PosCustomerContactPayloadV1(
        int contractVersion,
        int businessId,
        IReadOnlyList<PosCustomerContactV1> contacts,
        PosCustomerOperationalReadPayloadV1? operationalRead = null)
    {
        // The version must be exactly 1, the business id must be positive and there may be at most
        // 5000 contacts; an empty list passes.
        if (contractVersion != CurrentContractVersion
            || businessId <= 0
            || contacts is null
            || contacts.Count > MaximumContacts)
        {
            throw new ArgumentException("The customer contact payload is invalid.");
        }

        var normalizedContacts = contacts.ToArray();
        // Each contact must be non-null, belong to this business and have a positive Id. Sync ids
        // and Ids must each be unique, and the list must already be in ordinal sync-id order: "B"
        // before "a" passes, because 'B' (66) sorts below 'a' (97).
        if (
            normalizedContacts.Any(contact =>
                contact is null
                || contact.BusinessId != businessId
                || contact.Id is not > 0)
            || normalizedContacts
                .Select(contact => contact.CustomerStableSyncId)
                .Distinct(StringComparer.Ordinal)
                .Count() != normalizedContacts.Length
            || normalizedContacts.Select(contact => contact.Id).Distinct().Count()
                != normalizedContacts.Length
            || !normalizedContacts
                .SequenceEqual(normalizedContacts
                    .OrderBy(contact => contact.CustomerStableSyncId,
                        StringComparer.Ordinal)))
        {
            throw new ArgumentException(
                "Customer contacts must be tenant-bound, unique and sorted.",
                nameof(contacts));
        }

        // The operational read is checked against the already validated contacts; a failure throws
        // the same message as the contact checks.
        if (operationalRead is not null
            && !operationalRead.IsBoundTo(businessId, normalizedContacts))
        {
            throw new ArgumentException(
                "Customer contacts must be tenant-bound, unique and sorted.",
                nameof(contacts));
        }

        ContractVersion = contractVersion;
        BusinessId = businessId;
        Contacts = new ReadOnlyCollection<PosCustomerContactV1>(
            normalizedContacts);
        OperationalRead = operationalRead;
    }

    public int ContractVersion { get; }

    public int BusinessId { get; }

    public IReadOnlyList<PosCustomerContactV1> Contacts { get; }

    /// <summary>
    /// Left out of the output when null, which matches the optional constructor parameter.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PosCustomerOperationalReadPayloadV1? OperationalRead { get; }
}
