using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Complete visible-window declaration for historical register detail.
/// Empty coverage is meaningful, so an old edge runtime cannot treat a
/// harmless unknown optional property as silence. A closed V1 protocol uses
/// this exact object as its only envelope resource property.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashShiftDetailCoverageV1
{
    public const string ResourceName = "cashShiftDetailCoverage";
    public const int CurrentContractVersion = 1;
    public const int MaximumShiftCount = 50;

    [JsonConstructor]
    public PosCashShiftDetailCoverageV1(
        int contractVersion,
        IReadOnlyList<PosCashShiftDetailReferenceV1> shifts
    )
    {
        // A null list, a wrong version or more than 50 shifts is rejected; an empty list is valid
        // and means that no shift has full detail.
        if (contractVersion != CurrentContractVersion ||
            shifts is null ||
            shifts.Count > MaximumShiftCount)
        {
            throw new ArgumentException(
                "The cash-shift detail coverage is invalid.");
        }

        // The list is copied before it is checked, so a caller cannot change it after validation.
        var ordered = shifts.ToArray();
        // Shift ids must be strictly ascending: for example, [3, 7, 9] passes, while [7, 3] and
        // [3, 3] are rejected.
        if (ordered.Any(shift => shift is null) ||
            !ordered.Select(shift => shift.ShiftId)
                .SequenceEqual(ordered.Select(shift => shift.ShiftId).Order()) ||
            ordered.Select(shift => shift.ShiftId).Distinct().Count() != ordered.Length
        )
        {
            throw new ArgumentException(
                "Cash-shift detail coverage must be unique and sorted.",
                nameof(shifts));
        }

        ContractVersion = contractVersion;
        // The list is exposed as a read-only wrapper around the private copy.
        Shifts = Array.AsReadOnly(ordered);
    }

    public int ContractVersion { get; }

    public IReadOnlyList<PosCashShiftDetailReferenceV1> Shifts { get; }
}

/// <summary>
/// Complete detail for one historical register.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashShiftDetailReferenceV1
{
    [JsonConstructor]
    public PosCashShiftDetailReferenceV1(int shiftId, string? syncId)
    {
        // The sync id is optional; when it is present, it must be a non-empty GUID written exactly
        // in lowercase "D" form, so the same shift can never be referenced in two text forms.
        if (shiftId <= 0 ||
            (syncId is not null &&
             (!Guid.TryParseExact(syncId, "D", out var guid) ||
              guid == Guid.Empty ||
              !string.Equals(
                  syncId,
                  guid.ToString("D"),
                  StringComparison.Ordinal))))
        {
            throw new ArgumentException(
                "The cash-shift detail reference is invalid.");
        }

        ShiftId = shiftId;
        SyncId = syncId;
    }

    public int ShiftId { get; }

    public string? SyncId { get; }
}
