using System.Drawing;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using QuareLia.Windows.Controller;
using Visuals = System.Windows.Media.Visual;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.HiDpi;
using Windows.Win32.UI.WindowsAndMessaging;
using Point = System.Drawing.Point;
using Size = System.Windows.Size;
using WinForms = System.Windows.Forms;

namespace QuareLia.Windows.UI;

public partial class AttentionWindow : Window
{
    AttentionContent? content;
    internal event System.Action<AttentionActionKind>? ActionInvoked;

    public AttentionWindow() => InitializeComponent();

    internal void Render(AttentionContent next)
    {
        content = next;
        Mark.Symbol = next.Symbol;
        TitleText.Text = next.Title;
        MessageText.Text = next.Message;
        PrimaryButton.Content = next.Primary.Label;
        System.Windows.Automation.AutomationProperties.SetName(PrimaryButton, next.Primary.Label);
        SecondaryButton.Visibility = next.Secondary is null ? Visibility.Collapsed : Visibility.Visible;
        SecondaryButton.Content = next.Secondary?.Label;
        if (next.Secondary is not null)
            System.Windows.Automation.AutomationProperties.SetName(SecondaryButton, next.Secondary.Label);
        CaptionText.Visibility = next.Caption is null ? Visibility.Collapsed : Visibility.Visible;
        CaptionText.Text = next.Caption ?? "";
    }

    void OnPrimary(object sender, RoutedEventArgs e)
    {
        if (content is not null) ActionInvoked?.Invoke(content.Primary.Kind);
    }

    void OnSecondary(object sender, RoutedEventArgs e)
    {
        if (content?.Secondary is { } action) ActionInvoked?.Invoke(action.Kind);
    }
}

/// The one AttentionWindowPresenting: it builds the card, places it on its display,
/// and keeps it topmost, taking keyboard focus only when the content asks for it.
sealed class AttentionWindowController : QuareLia.Windows.Controller.IAttentionWindowPresenting
{
    AttentionWindow? window;                    // built lazily
    bool activates;
    uint shownAt;

    public System.Action<AttentionActionKind>? OnAction { get; set; }
    internal WindowsTheme? Theme { get; set; }

    public void Show(AttentionContent content)
    {
        AttentionWindow card = window ?? Make();
        card.Render(content);
        activates = content.ActivatesApp;
        card.ShowActivated = activates;
        card.ShowInTaskbar = activates;
        card.ResizeMode = activates ? ResizeMode.CanMinimize : ResizeMode.NoResize;
        card.Topmost = true;
        // EnsureHandle creates the HWND before the first Show, so the extended style and position
        // below apply before the card ever appears.
        HWND handle = new(new WindowInteropHelper(card).EnsureHandle());
        // The style must be set on each Show because content can switch between activating and
        // non-activating cards on the same window.
        SetNoActivate(handle, !activates);
        Point target = Target(card);
        // A minimized card would ignore SetWindowPos for its restored position, so its normal
        // placement is rewritten first.
        bool restored = PInvoke.IsIconic(handle);
        if (restored) RestoreAt(handle, target, activates);
        // SWP_NOZORDER leaves the stacking to Topmost. SWP_NOACTIVATE keeps a non-activating card
        // from taking focus by being moved.
        PInvoke.SetWindowPos(handle, HWND.Null, target.X, target.Y, 0, 0,
            SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE | SET_WINDOW_POS_FLAGS.SWP_NOZORDER);
        if (!card.IsVisible) card.Show();
        if (activates) card.Activate();
        // The time is taken after Show and Activate, so deactivations those calls trigger fall
        // before it and are ignored by ResignedActive.
        shownAt = (uint)Environment.TickCount;
    }

    /// <summary>
    /// Unsigned subtraction keeps this right across the tick counter wrapping. For example, shownAt
    /// 1000 and happenedAt 900 give 100, which is under the window, so the event counts as before
    /// the show. An event 200 ms after the show wraps to about 4.29e9 and does not count.
    /// </summary>
    internal static bool CameBeforeShow(uint happenedAt, uint shownAt)
        => shownAt - happenedAt < 60000u;

    public void Hide() => window?.Hide();

    AttentionWindow Make()
    {
        AttentionWindow card = new();
        if (Theme is not null) ThemeIconResources.Follow(card, Theme);
        AppAppearance.Follow(card);
        card.ActionInvoked += kind => OnAction?.Invoke(kind);
        // Cancelling keeps the single window alive for reuse by the next Show. Hide is the only
        // way it leaves the screen.
        card.Closing += (_, e) => e.Cancel = true; // bring the card back, unlike the settings window
        card.SourceInitialized += (_, _) =>
        {
            // The hook can only be added once the HWND exists, so it waits for SourceInitialized.
            if (HwndSource.FromHwnd(new WindowInteropHelper(card).Handle) is { } source)
                source.AddHook(WindowMessage);
        };
        window = card;
        return card;
    }

    /// Mac's windowDidBecomeActive: while topmost, float above the ordinary windows.
    internal void BecameActive()
    {
        if (window is { } card) card.Topmost = true;
    }

    // Mac's windowDidResignActive: settle back to the peer it belonged to. `behind`
    // is whatever now holds the foreground, taken at the instant the window stopped
    // being active — GetForegroundWindow would be read too late, because Windows
    // offers the foreground to the newest top-level window, the card among them. If
    // that is an ordinary window it stays behind it; if not — nothing owns the
    // foreground, another topmost card does, or the peer has not raised yet — the
    // order is left alone.
    internal void ResignedActive(nint foreground, uint happenedAt)
    {
        // A resign that arrives before the latest Show, within 60 s of it, is left alone. It
        // belongs to an earlier activation and must not drop the freshly shown card.
        if (window is not { } card || !card.Topmost || CameBeforeShow(happenedAt, shownAt)) return;
        HWND handle = new(new WindowInteropHelper(card).Handle);
        HWND behind = new(foreground);
        // The root owner is taken so that the card is ordered against the peer's top-level window,
        // not against an owned popup or child of it.
        HWND peer = behind.IsNull ? behind : PInvoke.GetAncestor(behind, GET_ANCESTOR_FLAGS.GA_ROOTOWNER);
        if (!handle.IsNull && !peer.IsNull && BehindIsOrdinary(peer))
            PInvoke.SetWindowPos(handle, peer, 0, 0, 0, 0,
                SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_NOMOVE | SET_WINDOW_POS_FLAGS.SWP_NOSIZE);
        // This is cleared even when the order is left alone, so the card stops floating until
        // BecameActive sets it again.
        card.Topmost = false;
    }

    static bool BehindIsOrdinary(HWND window)
    {
        if ((PInvoke.GetWindowLong(window, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE) & (int)WINDOW_EX_STYLE.WS_EX_TOPMOST) != 0) return false;
        // The desktop — the shell's desktop listview, or the client behind it raised
        // for keyboard cues — is where a card belongs when nothing else holds the
        // foreground, never behind it: sitting in the band below the desktop icons hid
        // it against the wallpaper, the report being that reactivating QuareLia put
        // the card "straight to the back". It is there only because its sibling is a
        // gone top-level, which is indistinguishable from a peer genuinely below the
        // desktop. Leaving the order alone lands the card where the click put it — the
        // desktop, in the common case.
        string className = SystemMoments.ClassName(window);
        return className is not ("Progman" or "WorkerW");
    }

    nint WindowMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // A user close is reported as a Dismiss and marked handled, so the default close never
        // runs.
        if (IsUserClose(message, wParam)) // alt-F4 or the system menu, solictation #64
        {
            handled = true;
            OnAction?.Invoke(AttentionActionKind.Dismiss);
        }
        else if (message == 0x0006) // WM_ACTIVATE: WA_INACTIVE (0) in the low word hands over to lParam's window
        {
            if ((wParam.ToInt64() & 0xFFFF) == 0) ResignedActive(lParam, (uint)GetMessageTime());
            else BecameActive();
        }
        else if (message == 0x00000021 && !activates) // WM_MOUSEACTIVATE: the card must not gain keyboard focus
        {
            handled = true;
            // This only applies to non-activating cards. A click then reaches the buttons without
            // moving keyboard focus away from the user's app.
            return new IntPtr(3); // MA_NOACTIVATE
        }
        return IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    static extern int GetMessageTime();

    internal static bool IsUserClose(int message, nint wParam)
        => message == 0x0112 && (wParam.ToInt64() & 0xFFF0) == 0xF060; // WM_SYSCOMMAND with SC_CLOSE

    static void SetNoActivate(HWND handle, bool noActivate)
    {
        int style = PInvoke.GetWindowLong(handle, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
        style = noActivate ? style | unchecked((int)0x08000000) /* WS_EX_NOACTIVATE */
                           : style & ~unchecked((int)0x08000000);
        PInvoke.SetWindowLong(handle, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE, style);
    }

    // Off the foreground window's display when it has one (AX.H's target), otherwise
    // the primary display's work area, centred at Mac's heightFactor.
    static Point Target(AttentionWindow card)
    {
        HWND foreground = PInvoke.GetForegroundWindow();
        // With no foreground window the primary screen is used. Otherwise the card goes on the
        // display holding most of that window.
        var screen = foreground.IsNull ? WinForms.Screen.PrimaryScreen! : WinForms.Screen.FromHandle(foreground);
        var area = screen!.WorkingArea;
        double scale = 1;
        // The DPI is read for the monitor at the work area's centre, which is the display the card
        // will land on.
        HMONITOR monitor = PInvoke.MonitorFromPoint(new Point(area.Left + area.Width / 2, area.Top + area.Height / 2),
            MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST);
        // GetDpiForMonitor exists only from Windows 8.1. Before that, or on failure or zero, the
        // scale stays 1.
        if (OperatingSystem.IsWindowsVersionAtLeast(8, 1) && !monitor.IsNull
            && PInvoke.GetDpiForMonitor(monitor, MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out uint dpiX, out _).Succeeded
            && dpiX > 0)
            scale = dpiX / 96.0; // the card is sized in device-independent pixels
        System.Windows.Point top = Placement(area.Left, area.Top, area.Width, area.Height, scale, card.Frame.MeasureCard(), WindowShadow.CardMargin);
        return new((int)Math.Round(top.X), (int)Math.Round(top.Y));
    }

    static unsafe void RestoreAt(HWND handle, Point target, bool activates)
    {
        SHOW_WINDOW_CMD command = activates ? SHOW_WINDOW_CMD.SW_RESTORE : SHOW_WINDOW_CMD.SW_SHOWNOACTIVATE;
        var placement = new WINDOWPLACEMENT { length = (uint)sizeof(WINDOWPLACEMENT) };
        // If the placement can't be read, the card is just shown, without repositioning.
        if (!PInvoke.GetWindowPlacement(handle, ref placement)) { PInvoke.ShowWindow(handle, command); return; }
        // rcNormalPosition is in workspace coordinates, offset by the primary work area, unless
        // the window is a tool window. The screen target is therefore shifted into that space.
        Point origin = (PInvoke.GetWindowLong(handle, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE) & (int)WINDOW_EX_STYLE.WS_EX_TOOLWINDOW) != 0
            ? Point.Empty : WinForms.Screen.PrimaryScreen!.WorkingArea.Location;
        RECT normal = placement.rcNormalPosition;
        int x = target.X - origin.X, y = target.Y - origin.Y;
        // The normal size is kept and only the origin moves.
        placement.rcNormalPosition = new RECT(x, y, x + normal.right - normal.left, y + normal.bottom - normal.top);
        placement.showCmd = command;
        placement.flags = 0;
        PInvoke.SetWindowPlacement(handle, placement);
    }

    /// Card placement, Mac's attention.swift: horizontally centred; vertically at
    /// heightFactor (0.06), the visible card's top edge that far above the visible
    /// centre — the shadow margin is outside the card's layout.
    internal static System.Windows.Point Placement(double workLeft, double workTop, double workWidth, double workHeight,
        double scale, Size card, Thickness margin)
        => new(workLeft + (workWidth - card.Width * scale) / 2 - margin.Left * scale,
            workTop + (workHeight - card.Height * scale) / 2 - workHeight * 0.06 - margin.Top * scale);
}
