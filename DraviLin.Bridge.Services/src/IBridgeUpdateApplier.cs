/*
 * Applies a Velopack update asset through an UpdateManager, passing whether to start minimized.
 */
using Velopack;

namespace DraviLin.Bridge.Services;

interface IBridgeUpdateApplier
    {
        void Apply(UpdateManager updateManager, VelopackAsset update, bool startMinimized);
    }
