namespace DraviLin.Bridge.Services;

/// <summary>
/// Bounds the command journal holds its identities to: receipt and operation ids are 1 to 128
/// characters, the same bound the journal store and the status service check.
/// </summary>
internal static class HybridEdgeCommandJournalV2Validation
{
    internal const int MaximumIdLength = 128;
}
