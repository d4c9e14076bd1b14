/*
 * InvalidOperationException carrying a fixed message: the local current cash revision advanced
 * before commit.
 */
namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeLocalCurrentCashRevisionChangedException :
    InvalidOperationException
{
    public HybridEdgeLocalCurrentCashRevisionChangedException() :
        base("The local current cash revision advanced before commit.")
    {
    }
}
