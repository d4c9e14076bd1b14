using System.Windows;
using DraviLin.Bridge.Services;

namespace DraviLin.Bridge.Views
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            VersionText.Text = BridgeRuntimeVersion.DisplayValue;
        }

        /// <summary>
        /// Percent is written as given; the bar is bounded to 0..100 in the window markup, so
        /// values outside that range are not shown beyond its ends.
        /// </summary>
        internal async Task UpdateProgressAsync(int percent, string status, string? step = null)
        {
            ProgressBar.Value = percent;
            StatusText.Text = status;
            // A null step clears the previous step text instead of leaving it on screen.
            StepText.Text = step ?? string.Empty;

            // Yield to the dispatcher at render priority so the update is drawn right away.
            await Dispatcher.InvokeAsync(() =>
            {
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
    }
}
