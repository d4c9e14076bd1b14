namespace DraviLin.Shared.DTOs
{
    /// <summary>
    /// POS/Dashboard display mirror of the single safe-scope campaign exposed by
    /// AppServer. This lane only changes visible copy; it does not change the
    /// authoritative order price, discount stamp, capacity, or copy budget.
    /// </summary>
    public class SubscriptionCampaignDto
    {
        /// <summary>
        /// All members are nullable, so a display with no campaign or a partial one must handle
        /// missing values.
        /// </summary>
        public string? Code { get; set; }
        /// <summary>
        /// Whole-number percent taken from the server. Prices are not recomputed from it.
        /// </summary>
        public int? Percent { get; set; }
        public int? PlacesRemaining { get; set; }
        public DateTime? WindowEndUtc { get; set; }
        public int? MonthsLeft { get; set; }
        public int? Months { get; set; }
        /// <summary>
        /// Defaults to "closed", so an object that was never filled shows no open places.
        /// </summary>
        public string PlaceState { get; set; } = "closed"; // closed|full|free

        /// <summary>
        /// Per-cycle server-returned displayed prices. This mirror never recomputes
        /// any of these prices.
        /// </summary>
        public List<SubscriptionCampaignPriceDto> Prices { get; set; } = new();
    }
}
