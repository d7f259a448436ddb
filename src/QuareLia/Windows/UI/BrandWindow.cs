using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.UI;

/// <summary>
/// The floating panel's frame: a shadow around a rounded card with a hairline outline and an optional stroke.
/// </summary>
[System.Windows.Markup.ContentPropertyAttribute("Body")]
public sealed class BrandWindow : Grid
{
    /// <summary>How rounded the frame is, in DIPs.</summary>
    internal const double CornerRadius = 16;

    private readonly WindowShadow shadow;
    private readonly Grid outlined;
    private readonly Border outline;
    private readonly Border card;
    private readonly Border stroke;

    /// <summary>Reads of an unmoved pointer before it settles to the slow poll.</summary>
    private const int RestingAfterReads = 16;
    private readonly DispatcherTimer pointerPoll;
    private System.Drawing.Point lastPointer;
    private int stillReads;
    private Window? window;
    private HwndSource? source;
    private bool passingClicks;

    /// <summary>The 1px black outline around the visible edge.</summary>
    private static readonly Brush OutlineBrush = Frozen(Color.FromArgb(247, 0, 0, 0));

    /// <summary>The pointer watch while it is moving.</summary>
    internal static readonly TimeSpan MovingPoll = TimeSpan.FromMilliseconds(16);

    /// <summary>The pointer watch once it has rested.</summary>
    internal static readonly TimeSpan RestingPoll = TimeSpan.FromMilliseconds(50);

    public BrandWindow()
    {
        // Children are added in drawing order: the shadow first, beneath everything; then the
        // outline behind the card; then the stroke on top. Neither the outline nor the stroke
        // takes hits, so presses reach the card.
        shadow = new WindowShadow();
        outlined = new Grid { Margin = WindowShadow.CardMargin };
        outline = new Border { BorderBrush = OutlineBrush, IsHitTestVisible = false };
        card = new Border { CornerRadius = new CornerRadius(CornerRadius) };
        stroke = new Border
        {
            CornerRadius = new CornerRadius(CornerRadius),
            BorderThickness = new Thickness(0.5),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        // Follow the theme's brushes by resource reference.
        card.SetResourceReference(Border.BackgroundProperty, "BrandWindowBrush");
        stroke.SetResourceReference(Border.BorderBrushProperty, "BrandWindowStrokeBrush");
        outlined.Children.Add(outline);
        outlined.Children.Add(card);
        outlined.Children.Add(stroke);
        Children.Add(shadow);
        Children.Add(outlined);
        Hairline(VisualTreeHelper.GetDpi(this));
        card.MouseLeftButtonDown += Pressed;
        // The hit region only matters over the shadow's fringe, so the pointer is polled only while it is there:
        // at a frame's rate while it moves, and at the resting rate once it has stopped.
        pointerPoll = new DispatcherTimer(MovingPoll, DispatcherPriority.Input, PointerPolled, Dispatcher) { IsEnabled = false };
        IsVisibleChanged += (_, _) => FollowPointer();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    /// <summary>The content on the ink, without its margin and stroke.</summary>
    public UIElement? Body
    {
        get => card.Child;
        set
        {
            // The leaving content is unsubscribed so it no longer has its clip reset after it is
            // removed.
            if (card.Child is FrameworkElement leaving)
            {
                leaving.SizeChanged -= CutToCorner;
            }
            card.Child = value;
            if (value is FrameworkElement staying)
            {
                staying.SizeChanged += CutToCorner;
            }
        }
    }

    /// <summary>A wash leaves the 0.5px stroke off and the ink runs to the window's edge.</summary>
    public bool Stroked
    {
        get => stroke.Visibility == Visibility.Visible;
        set => stroke.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    internal WindowShadow Shadow => shadow;

    /// <summary>
    /// The card's own desired size, without the shadow's margin — what the window is sized to around it.
    /// </summary>
    internal Size MeasureCard()
    {
        // Measuring against infinity gives the card's natural size; the shadow's margin is then
        // subtracted.
        outlined.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var padding = WindowShadow.CardMargin;
        return new Size(
            outlined.DesiredSize.Width - padding.Left - padding.Right,
            outlined.DesiredSize.Height - padding.Top - padding.Bottom);
    }

    /// <summary>Whether the pointer is on the shadow's fringe, where the hit region must turn off.</summary>
    internal static bool OverShadow(Rect window, Rect card, Point pointer) =>
        window.Contains(pointer) && !card.Contains(pointer);

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Keep the hairline at one device pixel on the new scale.
        Hairline(newDpi);
    }

    private void Hairline(DpiScale dpi)
    {
        // One device pixel in DIPs. At 150% scale it is 1 / 1.5 ≈ 0.667 DIP. The outline's radius
        // grows by that amount so its curve stays concentric with the card, which is inset by the
        // same amount.
        var device = 1 / dpi.PixelsPerDip;
        outline.BorderThickness = new Thickness(device);
        outline.CornerRadius = new CornerRadius(CornerRadius + device);
        card.Margin = stroke.Margin = new Thickness(device);
    }

    /// <summary>
    /// The content is clipped to the card's own corner at its drawn size.
    /// </summary>
    private static void CutToCorner(object sender, SizeChangedEventArgs e)
        => ((FrameworkElement)sender).Clip = new RectangleGeometry(new Rect(e.NewSize), CornerRadius, CornerRadius);

    /// <summary>
    /// Detach runs first so a second Loaded never adds the activation handlers or the message hook
    /// twice.
    /// </summary>
    private void Attach()
    {
        Detach();
        window = Window.GetWindow(this);
        if (window is not null)
        {
            window.Activated += WindowActivated;
            window.Deactivated += WindowDeactivated;
            shadow.IsActive = window.IsActive;
        }
        source = PresentationSource.FromVisual(this) as HwndSource;
        source?.AddHook(WindowMessage);
        FollowPointer();
    }

    private void Detach()
    {
        if (window is not null)
        {
            window.Activated -= WindowActivated;
            window.Deactivated -= WindowDeactivated;
            window = null;
        }
        source?.RemoveHook(WindowMessage);
        source = null;
        StopFollowingOnTimer();
    }

    private void WindowActivated(object? sender, EventArgs e) => shadow.IsActive = true;
    private void WindowDeactivated(object? sender, EventArgs e) => shadow.IsActive = false;

    /// <summary>
    /// Mouse moves are followed from messages only while clicks are caught; once the window is
    /// transparent to clicks it stops receiving them, and the timer carries on instead.
    /// </summary>
    private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (message)
        {
            case 0x0200 when !passingClicks: // WM_MOUSEMOVE
                FollowPointer();
                break;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// After RestingAfterReads unchanged reads at MovingPoll (16 × 16 ms, about a quarter second)
    /// the poll drops to RestingPoll. The "is" test matches only the read that reaches the count,
    /// so the interval is set once, and any movement resets it to the moving rate.
    /// </summary>
    private void PointerPolled(object? sender, EventArgs e)
    {
        var now = System.Windows.Forms.Cursor.Position;
        if (now != lastPointer)
        {
            lastPointer = now;
            stillReads = 0;
            pointerPoll.Interval = MovingPoll;
        }
        else if (++stillReads is RestingAfterReads)
        {
            pointerPoll.Interval = RestingPoll;
        }
        FollowPointer();
    }

    /// <summary>
    /// Turns WS_EX_TRANSPARENT on while the pointer is over the shadow's fringe, so clicks there
    /// fall through to the window beneath, and off again over the card or outside the window.
    /// Without a live window handle there is nothing to toggle, so polling stops.
    /// </summary>
    private void FollowPointer()
    {
        if (PresentationSource.FromVisual(this) is not HwndSource source || source.Handle == 0)
        {
            StopFollowingOnTimer();
            return;
        }
        var over = false;
        if (IsVisible)
        {
            // Both rects are in screen pixels, as is the cursor position they are tested against.
            var window = new Rect(PointToScreen(new Point(0, 0)), PointToScreen(new Point(ActualWidth, ActualHeight)));
            var padding = WindowShadow.CardMargin;
            var card = new Rect(
                PointToScreen(new Point(padding.Left, padding.Top)),
                PointToScreen(new Point(ActualWidth - padding.Right, ActualHeight - padding.Bottom)));
            var pointer = System.Windows.Forms.Cursor.Position;
            over = OverShadow(window, card, new Point(pointer.X, pointer.Y));
        }

        if (over)
        {
            FollowPointerOnTimer();
        }
        else
        {
            StopFollowingOnTimer();
        }

        // The extended style is written only when the state flips, not on every poll.
        if (over == passingClicks)
        {
            return;
        }
        passingClicks = over;
        var handle = source.Handle;
        var hwnd = new HWND(handle);
        var style = PInvoke.GetWindowLong(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
        PInvoke.SetWindowLong(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE, over ? style | (int)WINDOW_EX_STYLE.WS_EX_TRANSPARENT : style & ~(int)WINDOW_EX_STYLE.WS_EX_TRANSPARENT);
    }

    /// <summary>
    /// A poll that is already running is left as it is, so its moving or resting state is not reset
    /// by repeated calls.
    /// </summary>
    private void FollowPointerOnTimer()
    {
        if (pointerPoll.IsEnabled)
        {
            return;
        }
        lastPointer = System.Windows.Forms.Cursor.Position;
        stillReads = 0;
        pointerPoll.Interval = MovingPoll;
        pointerPoll.Start();
    }

    private void StopFollowingOnTimer() => pointerPoll.Stop();

    private void Pressed(object sender, MouseButtonEventArgs e)
    {
        // Only a real press inside a hosted window starts a move.
        if (e.ButtonState is not MouseButtonState.Pressed || Window.GetWindow(this) is not { } host)
        {
            return;
        }
        // Window.DragMove is used only when the window can take focus; a window that takes no
        // focus is moved by hand instead.
        if (TakesNoFocus(host))
        {
            MoveWithPointer(host, e);
        }
        else
        {
            host.DragMove();
        }
    }

    private static bool TakesNoFocus(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        return handle != IntPtr.Zero && (PInvoke.GetWindowLong(new HWND(handle), WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE) & (int)WINDOW_EX_STYLE.WS_EX_NOACTIVATE) is not 0;
    }

    /// <summary>
    /// Window.DragMove for a panel that takes no focus: the window is moved by hand with the pointer, so it
    /// stays inactive while it is dragged.
    /// </summary>
    private void MoveWithPointer(Window host, MouseButtonEventArgs press)
    {
        var handle = new HWND(new WindowInteropHelper(host).Handle);
        // Without the window's starting rect there is no origin to offset, so no drag begins.
        if (!PInvoke.GetWindowRect(handle, out var origin))
        {
            return;
        }
        // Start and later points come from PointToScreen, which gives device pixels, the same
        // units as GetWindowRect and SetWindowPos. A press at (100, 100) followed by a move to
        // (130, 90) puts the window 30 right and 10 up from where it started.
        var start = card.PointToScreen(press.GetPosition(card));
        void Moved(object? sender, MouseEventArgs e)
        {
            var point = card.PointToScreen(e.GetPosition(card));
            const SET_WINDOW_POS_FLAGS NoSize = SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE
                | SET_WINDOW_POS_FLAGS.SWP_NOSIZE | SET_WINDOW_POS_FLAGS.SWP_NOZORDER;
            PInvoke.SetWindowPos(
                handle,
                default,
                origin.left + (int)Math.Round(point.X - start.X),
                origin.top + (int)Math.Round(point.Y - start.Y),
                0,
                0,
                NoSize);
        }
        // Release, lost capture and failed capture all end the drag here. The handlers are removed
        // before capture is released, so the LostMouseCapture raised by that release finds nothing
        // left to call.
        void Released(object? sender, EventArgs e)
        {
            card.MouseMove -= Moved;
            card.MouseLeftButtonUp -= Released;
            card.LostMouseCapture -= Released;
            if (card.IsMouseCaptured)
            {
                card.ReleaseMouseCapture();
            }
        }
        card.MouseMove += Moved;
        card.MouseLeftButtonUp += Released;
        card.LostMouseCapture += Released;
        // Without capture, no further moves or the release would reach the card, so the drag is
        // ended at once.
        if (!card.CaptureMouse())
        {
            Released(card, EventArgs.Empty);
        }
        // Marking the press handled keeps it from travelling further once the drag owns it.
        press.Handled = true;
    }

    /// <summary>Freezes a brush the theme's resources were not built with.</summary>
    internal static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
