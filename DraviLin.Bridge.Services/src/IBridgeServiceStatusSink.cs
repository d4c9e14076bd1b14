/*
 * Receives native Windows service status reports.
 */
namespace DraviLin.Bridge.Services;

interface IBridgeServiceStatusSink
    {
        void Report(BridgeWindowsServiceNative.ServiceStatus status);
    }
