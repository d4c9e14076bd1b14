/*
 * Fixed snake_case reason keys for a courier transfer, plus a note length limit of 500.
 */
namespace DraviLin.Shared.DTOs;

public static class CourierTransferReasonCodes
{
    public const string Vehicle = "vehicle";
    public const string WrongAssignment = "wrong_assignment";
    public const string CourierHanded = "courier_handed";
    public const string Other = "other";

    public const int MaximumNoteLength = 500;
}
