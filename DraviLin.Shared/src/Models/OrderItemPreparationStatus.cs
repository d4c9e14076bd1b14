namespace DraviLin.Shared.Models
{
    /// <summary>
    /// Per-item preparation state. Each line on an order carries its own state.
    /// </summary>
    public enum OrderItemPreparationStatus
    {
        /// <summary>
        /// Pending is 0, so a new line defaults to Pending.
        /// </summary>
        Pending = 0,
        ReadyForDelivery = 1,
        Delivered = 2,
    }
}
