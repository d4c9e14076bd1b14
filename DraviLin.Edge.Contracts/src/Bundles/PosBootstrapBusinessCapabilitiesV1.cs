namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Represents the closed endpoint-owned business capabilities embedded in a
/// POS bootstrap bundle.
/// </summary>
public sealed record PosBootstrapBusinessCapabilitiesV1(
    bool TableManagementAvailable,
    bool PosFloorAvailable,
    bool DineInOrderAvailable,
    bool TakeawayOrderAvailable,
    bool DeliveryOrderAvailable,
    bool RestaurantReservationAvailable);
