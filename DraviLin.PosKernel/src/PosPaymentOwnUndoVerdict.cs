namespace DraviLin.PosKernel;

/// <summary>
/// The answer of PosPaymentOwnUndoRule: allowed, or refused with one of the rule's codes and its
/// user-facing message.
/// </summary>
public sealed record PosPaymentOwnUndoVerdict
{
    private PosPaymentOwnUndoVerdict(bool isAllowed, string? code, string? message)
    {
        IsAllowed = isAllowed;
        Code = code;
        Message = message;
    }

    public static PosPaymentOwnUndoVerdict Allowed { get; } = new(true, null, null);

    public bool IsAllowed { get; }

    public string? Code { get; }

    public string? Message { get; }

    public static PosPaymentOwnUndoVerdict Refuse(string code, string message)
        => new(false, code, message);
}
