namespace DraviLin.Shared.DTOs;

/// <summary>
/// Which kind of event made a delivery history entry.
/// </summary>
public static class DeliveryStepKinds
{
    /// <summary>
    /// These lowercase keys are stored with each history entry. Renaming one would make existing
    /// entries no longer match.
    /// </summary>
    public const string Assigned = "assigned";
    public const string OnTheWay = "on_the_way";
    public const string Delivered = "delivered";
    public const string Problem = "problem";
    public const string ProblemCleared = "problem_cleared";
    /// <summary>
    /// ProofCode and ProofNone record how a delivery was proven. ProofNone goes with a
    /// DeliveryProofReasonCodes reason.
    /// </summary>
    public const string ProofCode = "proof_code";
    public const string ProofNone = "proof_none";
    public const string TransferRequested = "transfer_requested";
    public const string TransferTaken = "transfer_taken";
    public const string TransferReturned = "transfer_returned";

    // A message sent to the courier about the delivery.
    public const string CustomerMessage = "customer_message";
}
