/*
 * Request and response shapes for delivery rules and courier actions: step advances, problem
 * reports and clearing, courier-to-courier transfers, location samples, and proof of delivery by
 * code or by skip. Most courier requests identify an order by either a numeric OrderId or an
 * OrderStableSyncId. Both are nullable, so the type itself requires neither.
 */
namespace DraviLin.Shared.DTOs;

public class DeliveryRulesResponse
{
    public bool ProofCodeEnabled { get; set; }
    public bool TrackingLinkEnabled { get; set; }
}

public class DeliveryRulesUpdateRequest
{
    /// <summary>
    /// The nullable flags let an update carry only the rules it changes, unlike the non-nullable
    /// response.
    /// </summary>
    public bool? ProofCodeEnabled { get; set; }
    public bool? TrackingLinkEnabled { get; set; }
}

public class CourierStepRequest
{
    public int? OrderId { get; set; }
    public Guid? OrderStableSyncId { get; set; }
}

public class CourierStepResponse
{
    public int OrderId { get; set; }
    public string? DeliveryStatus { get; set; }
    /// <summary>
    /// Returns the order's resulting DeliveryStatus together with its OrderVersion number.
    /// </summary>
    public int OrderVersion { get; set; }
}

public class CourierProblemClearRequest
{
    public int? OrderId { get; set; }
    public Guid? OrderStableSyncId { get; set; }
    public int? ProblemEventId { get; set; }
}

public class DeliveryProblemResolveRequest
{
    public int? ProblemEventId { get; set; }
}

public class CourierProblemRequest
{
    public int? OrderId { get; set; }
    public Guid? OrderStableSyncId { get; set; }
    public string ReasonCode { get; set; } = string.Empty;
    public string? Note { get; set; }
}

public class CourierTransferStartRequest
{
    /// <summary>
    /// Both courier ids are optional, and ReasonCode defaults to empty rather than null.
    /// </summary>
    public int? ToCourierId { get; set; }
    public int? FromCourierId { get; set; }
    public string ReasonCode { get; set; } = string.Empty;
    public string? Note { get; set; }
}

public class CourierTransferActionRequest
{
    public int? TransferEventId { get; set; }
}

public class CourierTransferTakenRequest
{
    public int? OrderId { get; set; }
    public Guid? OrderStableSyncId { get; set; }
    public int? TransferEventId { get; set; }
}

public class CourierTransfersResponse
{
    public List<CourierIncomingTransferDto> Incoming { get; set; } = new();
    public List<CourierOutgoingTransferDto> Outgoing { get; set; } = new();
}

public class CourierTransferPlaceDto
{
    /// <summary>
    /// A latitude and longitude pair stored as doubles, stamped with a UTC recording time.
    /// </summary>
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTime RecordedAtUtc { get; set; }
}

public class CourierProofVerifyRequest
{
    public int? OrderId { get; set; }
    public Guid? OrderStableSyncId { get; set; }
    public string Code { get; set; } = string.Empty;
}

public class CourierProofSkipRequest
{
    public int? OrderId { get; set; }
    public Guid? OrderStableSyncId { get; set; }
    public string ReasonCode { get; set; } = string.Empty;
    public string? Note { get; set; }
}

/// <summary>
/// Reports which proof Method was used, with separate flags for whether the proof was done,
/// verified, recorded or replayed.
/// </summary>
public class CourierProofResponse
{
    public int OrderId { get; set; }
    public bool ProofDone { get; set; }
    public string Method { get; set; } = string.Empty;
    public bool Verified { get; set; }
    public bool Recorded { get; set; }
    public bool Replayed { get; set; }
}

public class DeliveryStepsResponse
{
    public List<DeliveryStepsDto> Items { get; set; } = new();
}
