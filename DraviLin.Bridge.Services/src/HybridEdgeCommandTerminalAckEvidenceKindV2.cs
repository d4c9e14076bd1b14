/*
 * Names the evidence behind a terminal command acknowledgement, either direct dispatch or status
 * inquiry. Numbering starts at 1, so the default value 0 matches no member.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeCommandTerminalAckEvidenceKindV2
{
    DirectDispatch = 1,
    StatusInquiry = 2
}
