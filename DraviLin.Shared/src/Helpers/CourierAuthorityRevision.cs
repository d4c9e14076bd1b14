namespace DraviLin.Shared.Helpers;

/// <summary>
/// Single shared revision resolver for signed courier cash authority.
/// </summary>
public static class CourierAuthorityRevision
{
    /// <summary>Resolves the signed courier-cash revision using the same row-revision precedence.</summary>
    public static long Resolve(DateTime createdAt, DateTime? updatedAt)
    {
        // UpdatedAt takes precedence, so an edited row gets a newer revision than its creation
        // time.
        var rowRevisionAt = updatedAt ?? createdAt;
        // Unspecified kinds are read as UTC rather than converted, so a local time stored without
        // a kind shifts the revision by the UTC offset.
        var revisionUtc = rowRevisionAt.Kind switch
        {
            DateTimeKind.Utc => rowRevisionAt,
            DateTimeKind.Local => rowRevisionAt.ToUniversalTime(),
            _ => DateTime.SpecifyKind(rowRevisionAt, DateTimeKind.Utc),
        };
        // Microseconds since the Unix epoch; 1970-01-01 00:00:01 UTC gives 1,000,000.
        var revision = (revisionUtc.Ticks - DateTime.UnixEpoch.Ticks) / 10L;
        if (revision <= 0)
        {
            // The exception names createdAt even when updatedAt produced the revision.
            throw new ArgumentOutOfRangeException(
                nameof(createdAt),
                "Courier authority revision must be after the Unix epoch.");
        }

        return revision;
    }
}
