namespace DraviLin.Shared.DTOs.QrMenu;

/// <summary>
/// Wire protocol identifiers carried by QR order submission responses.
/// </summary>
public static class QrOrderSubmissionProtocols
{
    /// <summary>Durable idempotent submission protocol (schema v1).</summary>
    public const string DurableIdempotencyV1 = "durable-idempotency-v1";
}
