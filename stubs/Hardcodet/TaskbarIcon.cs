// Stand-in for Hardcodet.Wpf.TaskbarNotification (not served by the package registry): the
// members the Bridge windows use, on top of the Windows Forms NotifyIcon. It shows the icon and
// its tooltip text, balloon tips and the WPF context menu, and raises the tray events.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification;

public enum BalloonIcon
{
    None,
    Info,
    Warning,
    Error,
}

public class TaskbarIcon : FrameworkElement, IDisposable
{
    public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
        nameof(ToolTipText),
        typeof(string),
        typeof(TaskbarIcon),
        new FrameworkPropertyMetadata(string.Empty, (d, e) => ((TaskbarIcon)d).OnToolTipTextChanged((string?)e.NewValue)));

    public static readonly RoutedEvent TrayMouseDoubleClickEvent = Register(nameof(TrayMouseDoubleClick));
    public static readonly RoutedEvent TrayBalloonTipClickedEvent = Register(nameof(TrayBalloonTipClicked));
    public static readonly RoutedEvent PreviewTrayToolTipOpenEvent = Register(nameof(PreviewTrayToolTipOpen), RoutingStrategy.Tunnel);
    public static readonly RoutedEvent PreviewTrayToolTipCloseEvent = Register(nameof(PreviewTrayToolTipClose), RoutingStrategy.Tunnel);

    private readonly Forms.NotifyIcon _notifyIcon;

    public TaskbarIcon()
    {
        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Visible = true,
        };
        _notifyIcon.MouseDoubleClick += (_, _) => RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
        _notifyIcon.BalloonTipClicked += (_, _) => RaiseEvent(new RoutedEventArgs(TrayBalloonTipClickedEvent, this));
        _notifyIcon.MouseUp += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Right && ContextMenu is { } menu)
            {
                menu.IsOpen = true;
            }
        };
        // This stub opens TrayToolTip on each mouse move over the icon and never closes it or
        // raises PreviewTrayToolTipClose, unlike Hardcodet, which raises that event when the
        // tooltip closes.
        _notifyIcon.MouseMove += (_, _) => ShowTrayToolTip();
    }

    public string ToolTipText
    {
        get => (string)GetValue(ToolTipTextProperty);
        set => SetValue(ToolTipTextProperty, value);
    }

    /// <summary>A WPF tooltip shown when the mouse rests on the icon, instead of the plain text.</summary>
    public ToolTip? TrayToolTip { get; set; }

    public bool IsDisposed { get; private set; }

    public event RoutedEventHandler TrayMouseDoubleClick
    {
        add => AddHandler(TrayMouseDoubleClickEvent, value);
        remove => RemoveHandler(TrayMouseDoubleClickEvent, value);
    }

    public event RoutedEventHandler TrayBalloonTipClicked
    {
        add => AddHandler(TrayBalloonTipClickedEvent, value);
        remove => RemoveHandler(TrayBalloonTipClickedEvent, value);
    }

    public event RoutedEventHandler PreviewTrayToolTipOpen
    {
        add => AddHandler(PreviewTrayToolTipOpenEvent, value);
        remove => RemoveHandler(PreviewTrayToolTipOpenEvent, value);
    }

    public event RoutedEventHandler PreviewTrayToolTipClose
    {
        add => AddHandler(PreviewTrayToolTipCloseEvent, value);
        remove => RemoveHandler(PreviewTrayToolTipCloseEvent, value);
    }

    public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
    {
        if (IsDisposed)
        {
            return;
        }

        _notifyIcon.ShowBalloonTip(
            5000,
            title,
            message,
            symbol switch
            {
                BalloonIcon.Info => Forms.ToolTipIcon.Info,
                BalloonIcon.Warning => Forms.ToolTipIcon.Warning,
                BalloonIcon.Error => Forms.ToolTipIcon.Error,
                _ => Forms.ToolTipIcon.None,
            });
    }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        GC.SuppressFinalize(this);
    }

    private static RoutedEvent Register(string name, RoutingStrategy strategy = RoutingStrategy.Bubble) =>
        EventManager.RegisterRoutedEvent(name, strategy, typeof(RoutedEventHandler), typeof(TaskbarIcon));

    private void OnToolTipTextChanged(string? text)
    {
        // The shell keeps at most 127 characters of an icon's text.
        var value = text ?? string.Empty;
        _notifyIcon.Text = value.Length > 127 ? value[..127] : value;
    }

    /// <summary>Asks the owner to open the WPF tooltip; a handled request leaves it to the owner.</summary>
    private void ShowTrayToolTip()
    {
        if (TrayToolTip is null)
        {
            return;
        }

        var request = new RoutedEventArgs(PreviewTrayToolTipOpenEvent, this);
        RaiseEvent(request);
        if (!request.Handled)
        {
            TrayToolTip.IsOpen = true;
        }
    }
}
