namespace DraviLin.Shared.HybridEdge;

// Outcome of reading the daily order-numbering reset setting: the value is
// absent, could not be read with certainty (Unknown), is malformed, or is on
// or off.
public enum BridgeOrderNumberingReadKindV1
{
    /// <summary>
    /// Absent is 0, the default. Unknown is kept apart from Off so that a failed read is not taken
    /// as the reset being switched off.
    /// </summary>
    Absent = 0,
    Unknown = 1,
    Malformed = 2,
    On = 3,
    Off = 4
}
