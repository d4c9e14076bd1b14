/*
 * Part of the WPF application class: it builds a backoff retry policy for HTTP calls, shuts down
 * the switch endpoint and core on exit, brings a running window forward, and ties the splash
 * window to a disposable scope.
 */
using DraviLin.Bridge.Services;
using Polly;
using Polly.Extensions.Http;
using System.Windows;

namespace DraviLin.Bridge;

public partial class App : Application, IBridgeRuntimeUi
{
    /// <summary>
    /// Transient failures are retried three times, waiting 2^attempt seconds: 2, 4, then 8.
    /// </summary>
    static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy() =>
        HttpPolicyExtensions.HandleTransientHttpError()
            .WaitAndRetryAsync(3, retryAttempt =>
                TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // The five-second limit keeps a stuck disposal from hanging exit, and errors other
            // than out-of-memory are ignored.
            _switchEndpoint?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        _core?.Stop(e.ApplicationExitCode);
        base.OnExit(e);
    }

    private static void BringExistingInstanceToForeground()
    {
        try
        {
            var h = FindWindow(null, "DraviLin Bridge");
            if (h == IntPtr.Zero)
                h = FindWindow(null, "DraviLin Bridge - Giriş");
            if (h != IntPtr.Zero)
            {
                // A minimized window is restored before being shown and focused.
                if (IsIconic(h))
                    ShowWindow(h, 0x09);
                ShowWindow(h, 0x01);
                SetForegroundWindow(h);
                RedrawWindow(h, IntPtr.Zero, IntPtr.Zero, 0x0181);
            }
        }
        catch
        {
        }
    }

    private sealed class SplashScope : IDisposable
    {
        private readonly DraviLin.Bridge.Views.SplashWindow _splash;

        public SplashScope(DraviLin.Bridge.Views.SplashWindow splash) => _splash = splash;

        /// <summary>
        /// Closing here lets a using block bound the splash's lifetime.
        /// </summary>
        public void Dispose() => _splash.Close();
    }
}
