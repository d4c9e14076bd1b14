/*
 * Contract for the bridge user interface through startup and running. It covers startup progress,
 * pairing, the main window, startup failure and already-running notices, posting actions to the
 * UI, restarting into the full runtime, and exiting with a reason.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Bridge.Services;

interface IBridgeRuntimeUi
    {
        /// <summary>
        /// Receives the concrete ServiceProvider, while pairing, main and restart take
        /// IServiceProvider.
        /// </summary>
        void ServicesCreated(ServiceProvider services);
        void ShowAlreadyRunning();
        /// <summary>
        /// Returns an IDisposable, so the caller owns the progress handle and can scope it with a
        /// using block.
        /// </summary>
        IDisposable ShowStartupProgress();
        void ShowPairing(IServiceProvider services, BridgeStartupSessionResult session);
        void ShowMain(IServiceProvider services, bool startMinimized);
        void ShowStartupFailed();
        void Post(Action action);
        void RestartIntoFullRuntime(IServiceProvider services);
        void Exit(BridgeRuntimeExitReason reason);
    }
