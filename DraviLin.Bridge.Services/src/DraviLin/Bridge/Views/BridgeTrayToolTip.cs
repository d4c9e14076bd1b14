using Hardcodet.Wpf.TaskbarNotification;
using DraviLin.Bridge.Services;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace DraviLin.Bridge.Views;

/// <summary>
/// Owns the tray tooltip popup. Open and close requests from the toolkit are
/// coalesced onto the dispatcher, and a popup that faults while opening or
/// closing is replaced with a fresh instance bound to the icon's tooltip text.
/// </summary>
internal sealed class BridgeTrayToolTip
{
    private readonly TaskbarIcon _icon;
    private readonly Action<Exception> _onFault;
    private ToolTip _toolTip;
    /// <summary>
    /// Holds the last requested state. Only the latest request made before Apply runs is honoured.
    /// </summary>
    private bool _wantOpen;
    /// <summary>
    /// True while an Apply is queued, so a burst of open and close requests posts a single
    /// dispatcher call.
    /// </summary>
    private bool _applyPending;

    private BridgeTrayToolTip(TaskbarIcon icon, Action<Exception> onFault)
    {
        _icon = icon;
        _onFault = onFault;
        _toolTip = CreateToolTip(icon);
        icon.TrayToolTip = _toolTip;
        icon.PreviewTrayToolTipOpen += delegate (object _, System.Windows.RoutedEventArgs e)
        { Request(e, open: true); };
        icon.PreviewTrayToolTipClose += delegate (object _, System.Windows.RoutedEventArgs e)
        { Request(e, open: false); };
    }

    internal ToolTip Current => _toolTip;

    internal static BridgeTrayToolTip Attach(
        TaskbarIcon icon,
        Action<Exception> onFault)
    {
        ArgumentNullException.ThrowIfNull(icon);
        ArgumentNullException.ThrowIfNull(onFault);
        return new BridgeTrayToolTip(icon, onFault);
    }

    private void Request(System.Windows.RoutedEventArgs e, bool open)
    {
        // Suppress the toolkit's own handling; the popup is driven from here.
        e.Handled = true;
        _wantOpen = open;
        if (_applyPending)
            return;
        _applyPending = true;
        // A close immediately followed by an open collapses into a no-op.
        _icon.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            (System.Action)Apply);
    }

    private void Apply()
    {
        // Cleared before the popup is touched, so a request raised during the state change queues
        // a fresh Apply instead of being lost.
        _applyPending = false;
        // Once the icon is disposed, the desired state is always closed, whatever was last
        // requested.
        var desired = _wantOpen && !_icon.IsDisposed;
        if (_toolTip.IsOpen == desired)
            return;
        try
        {
            _toolTip.IsOpen = desired;
        }
        catch (Exception ex)
            when (IsPopupFault(ex))
        {
            _onFault(ex);
            // The fault callback runs before Replace, so Current still returns the faulted popup
            // while the callback executes.
            Replace();
        }
    }

    /// <summary>
    /// Replaces the popup with a fresh instance once one blows up. The stale
    /// popup is closed best-effort and detached from the icon's tooltip text.
    /// </summary>
    private void Replace()
    {
        var stale = _toolTip;
        // The new popup is created before the stale one is closed, so the field never keeps the
        // faulted instance past this point.
        _toolTip = CreateToolTip(_icon);
        // The close is best-effort: the faulted popup may fail again.
        try
        {
            stale.IsOpen = false;
        }
        catch (Exception ex) when (IsPopupFault(ex)) { }
        // The stale popup must stop tracking the icon's tooltip text.
        System.Windows.Data.BindingOperations.ClearBinding(
            stale,
            ContentControl.ContentProperty);
        // The icon is handed the new popup only after the stale one has been unbound.
        _icon.TrayToolTip = _toolTip;
    }

    /// <summary>
    /// Popup failures only: argument, invalid-operation and external
    /// (window handle) exceptions. Fatal exceptions are never treated as
    /// popup faults.
    /// </summary>
    private static bool IsPopupFault(Exception exception)
        => (exception is ArgumentException
                or InvalidOperationException
                or ExternalException)
            && !BridgeTrayFaults.IsFatal(exception);

    private static ToolTip CreateToolTip(TaskbarIcon icon)
    {
        var toolTip = new ToolTip();
        // The binding is OneWay, so the popup mirrors the icon's tooltip text but never writes
        // back to it.
        toolTip.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(
            nameof(TaskbarIcon.ToolTipText))
        {
            Source = icon,
            Mode = System.Windows.Data.BindingMode.OneWay,
        });
        return toolTip;
    }
}
