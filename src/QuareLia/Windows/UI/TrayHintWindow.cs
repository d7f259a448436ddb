using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace QuareLia.Windows.UI;

// The one-time hint shown after learn mode so the tray icon can be found. The pill sits
// just inside the work area next to the taskbar, its tail shifted toward the icon's
// centre as far as the pill allows; it closes once the tray overflow opens.
public partial class TrayHintWindow
{
    private const double TailWidth = 18;

    private TrayIconHalo? halo;
    private DispatcherTimer? overflowWatch;

    internal static string TitleFor(bool taskbarAtTop) =>
        "QuareLia lives " + (taskbarAtTop ? "up" : "down") + " here";

    internal static string MessageFor(bool hidden) => hidden
        ? "Click the arrow, then the eye icon, to manage settings and view dashboard."
        : "Click the icon to manage settings and view dashboard.";

    // Window classes of the tray overflow: Windows 11's XAML island and the older overflow window.
    internal static readonly string[] OverflowWindowClasses = ["TopLevelWindowForOverflowXamlIsland",
        "NotifyIconOverflowWindow"];
    internal static readonly TimeSpan OverflowCheck = TimeSpan.FromMilliseconds(150);

    private static TrayHintWindow? Current { get; set; }

    internal static void ShowOnce()
    {
        // Checked on IsLoaded, so a window created but not yet shown does not block a new one.
        if (Current?.IsLoaded == true) return; // learning can finish again while the hint is up
        var window = new TrayHintWindow();
        AppAppearance.Follow(window);
        Current = window;
        // Clearing Current on close lets a later call show the hint again.
        window.Closed += (_, _) => Current = null;
        window.Show();
    }

    internal static void DismissCurrent() => Current?.Close();

    internal TrayHintWindow(bool anchor = true)
    {
        InitializeComponent();
        // The overflow timer and the halo outlive the window unless they are stopped here.
        Closed += (_, _) => { overflowWatch?.Stop(); halo?.Close(); halo = null; };
        SourceInitialized += (_, _) =>
        {
            TitleText.Text = TitleFor(TaskbarIsAtTop);
            SetMessage(MessageFor(false)); // refined once the icon has been located
            TopTail.Visibility = TaskbarIsAtTop ? Visibility.Visible : Visibility.Collapsed;
            Tail.Visibility = TaskbarIsAtTop ? Visibility.Collapsed : Visibility.Visible;
        };
        // ContentRendered: the pill's size must be real before it is placed.
        if (anchor) ContentRendered += (_, _) => { Anchor(); Opacity = 1; WatchOverflow(); };
        // Previews are built with anchor false and so are never pinned, placed or watched.
        if (anchor) AboveTaskbar.Keep(this);
    }

    private void WatchOverflow()
    {
        // Closes the hint once the tray overflow opens; previews never start it.
        overflowWatch = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = OverflowCheck };
        // The overflow is polled, since no notice of it opening is received here.
        overflowWatch.Tick += (_, _) => { if (OverflowIsOpen()) Close(); };
        overflowWatch.Start();
    }

    internal static bool OverflowIsOpen()
    {
        foreach (string name in OverflowWindowClasses) {
            // Only top-level windows are searched, and a found window counts only if visible.
            HWND hwnd = PInvoke.FindWindowEx(HWND.Null, HWND.Null, name, null);
            if (hwnd != HWND.Null && PInvoke.IsWindowVisible(hwnd)) return true;
        }
        return false;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // An appbar at the top edge is what says the taskbar is up; a thin strip below the
    // top is rounding, not one.
    private static bool TaskbarIsAtTop => SystemParameters.WorkArea.Top > 1;

    // Just below the taskbar when it sits at the top of the screen, just above it
    // otherwise, the tail over the icon's centre where the pill allows.
    private void Anchor()
    {
        TrayIconLocation.Target? target = TrayIconLocation.FindTarget();
        Rect? icon = target.HasValue ? ToWindowUnits(target.GetValueOrDefault().Box) : null;
        // The message is set before UpdateLayout so that the size used for placement includes the
        // final wrapping.
        SetMessage(MessageFor(target.HasValue && target.GetValueOrDefault().Hidden));
        UpdateLayout();
        Rect area = SystemParameters.WorkArea;

        // Clamp to the usable screen; the shadow margin may hang past its edges.
        double margin = ((FrameworkElement)Shape).Margin.Left;
        // Centred on the icon, or 120 units left of the work area's right edge with no icon, then
        // kept 8 units inside the work area.
        Left = Math.Min(
            Math.Max((icon?.Left + icon?.Width / 2 ?? area.Right - 120) - ActualWidth / 2,
                area.Left + 8 - margin), area.Right - 8 - ActualWidth + margin);
        Top = TaskbarIsAtTop
            ? area.Top + 2 - margin
            : area.Bottom - 2 - ActualHeight + margin;

        double centre = Left + ActualWidth / 2;
        // The tail may shift at most half the bubble width less one tail width, so it never runs
        // off the rounded end.
        double room = Math.Max(0, (ActualWidth - 2 * margin) / 2 - TailWidth),
            shift = Math.Max(-room, Math.Min(room, (icon?.Left + icon?.Width / 2 ?? centre) - centre));
        // The tail is 18 wide, so subtracting 9 puts its tip at the pill centre before the shift.
        Tail.Margin = new Thickness(ActualWidth / 2 - ((FrameworkElement)Shape).Margin.Left - 9 + shift, -1, 0, 0);
        TopTail.Margin = new Thickness(Tail.Margin.Left, 0, 0, -1);

        if (icon is { } i) { halo = new TrayIconHalo(i); AppAppearance.Follow(halo); halo.Show(); }
    }

    // Measure the message on one line, then take the narrowest width from half of that
    // which keeps it within two lines.
    private void SetMessage(string text)
    {
        Message.Text = text;
        Message.TextWrapping = TextWrapping.NoWrap;
        Message.Width = double.NaN;
        Message.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double width = Math.Ceiling(Message.DesiredSize.Width);
        Message.TextWrapping = TextWrapping.Wrap;
        // Widths are tried from half the one-line width upward in steps of 4; the first that fits
        // two lines wins.
        for (double size = Math.Ceiling(width / 2); size < width; size += 4) {
            Message.Width = size;
            Message.Measure(new Size(size, double.PositiveInfinity));
            if (Message.DesiredSize.Height - Message.Margin.Top - Message.Margin.Bottom <=
                2 * Message.LineHeight + .5) return;
        }
        // If no narrower width fits in two lines, the message stays on its single line.
        Message.Width = width;
    }

    private Rect ToWindowUnits(Rect physical)
    {
        // The icon box arrives in device pixels; without a presentation source it is used
        // unscaled.
        Matrix matrix = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        return new Rect(matrix.Transform(physical.TopLeft), matrix.Transform(physical.BottomRight));
    }
}
