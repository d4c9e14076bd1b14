/*
 * Checks that an order's customer reference resolves to exactly one active contact in a customer
 * snapshot with a well-formed hash; a missing customer counts as bound only when the snapshot is
 * missing too.
 */
namespace DraviLin.PosKernel.Customers;

public static class PosOrderCustomerBindingKernel
{
    public static bool IsBound(
        string? customerStableSyncId,
        PosCustomerCreateSnapshot? customers)
    {
        if (customerStableSyncId is null)
            return customers is null;
        // The id must be a non-empty lowercase D-format GUID, since it has to equal
        // Guid.ToString("D") exactly.
        if (!IsCanonicalGuid(customerStableSyncId)
            || customers is null
            || !IsSha256(customers.SnapshotHash)
            || customers.Contacts.IsDefault)
            return false;

        var matches = customers.Contacts
            .Where(contact => string.Equals(
                contact.CustomerStableSyncId,
                customerStableSyncId,
                StringComparison.Ordinal))
            .ToArray();
        // Duplicate matches return false.
        return matches.Length == 1 && matches[0].IsActive;
    }

    private static bool IsCanonicalGuid(string value) =>
        Guid.TryParseExact(value, "D", out var guid)
        && guid != Guid.Empty
        && string.Equals(
            value,
            guid.ToString("D"),
            StringComparison.Ordinal);

    private static bool IsSha256(string value) =>
        value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9'
            or >= 'a' and <= 'f');
}
