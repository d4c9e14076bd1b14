/*
 * Reads the waiting update and applies it immediately, each call returning its own versioned
 * result.
 */
namespace DraviLin.Bridge.Services;

interface IBridgeWaitingUpdate
{
    BridgeWaitingUpdateV1 ReadWaitingUpdate();
    BridgeUpdateApplyNowResultV1 ApplyWaitingUpdateNow();
}
