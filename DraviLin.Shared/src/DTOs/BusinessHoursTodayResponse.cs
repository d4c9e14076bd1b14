/*
 * Immutable records carry today's business hours: a display view with usual and changed times, a
 * request with Kind and Close strings, and an error reply.
 */
namespace DraviLin.Shared.DTOs;

public sealed record BusinessHoursTodayDto(
    bool HoursSet,
    string BusinessDay,
    string DayName,
    string Sentence,
    string UsualText,
    string ChangeKind,
    string Opens,
    string UsualCloses,
    string Closes,
    bool UsualClosed,
    bool UsualAllDay,
    bool CanEdit,
    string Message);

public sealed record BusinessHoursTodayRequest(string Kind, string Close);

public sealed record BusinessHoursTodayProblem(string Code, string Message);
