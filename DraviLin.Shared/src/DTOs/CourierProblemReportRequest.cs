namespace DraviLin.Shared.DTOs;

// Fixed reasons a courier can flag a problem. The code is the stable key
// stored with the report.
public static class CourierProblemReasonCodes
{
    /// <summary>
    /// Codes are lowercase snake_case because they are stored keys. "other" and "vehicle" are
    /// shared with other reason lists.
    /// </summary>
    public const string NoAnswer = "no_answer";
    public const string WrongAddress = "wrong_address";
    public const string Refused = "refused";
    public const string Payment = "payment";
    public const string Damaged = "damaged";
    public const string Vehicle = "vehicle";
    public const string Other = "other";

    // Reasons raised while the courier is on the road.
    public const string Accident = "accident";
    /// <summary>
    /// Accident and RoadOther belong to the road group. All the other codes are door reasons.
    /// </summary>
    public const string RoadOther = "road_other";

    /// <summary>
    /// This is the limit on a problem report note, measured in characters of the string.
    /// </summary>
    public const int MaximumNoteLength = 500;
}

// The group a reason belongs to: on the road or at the door.
public static class CourierProblemReasonGroups
{
    public const string Road = "road";
    public const string Door = "door";
}
