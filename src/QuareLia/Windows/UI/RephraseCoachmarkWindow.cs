/*
 * Places a click-through, never-activated topmost caption window to the right of a text caret.
 * Each show reads the caret and field rectangles from a snapshot, converts between pixels and WPF
 * units with the snapshot's scale, and sizes the fonts from the caret height. It then tries the
 * given hints in order: it rewrites the caption, measures it, computes a frame clamped to the
 * caret's monitor, and places the window at the first frame that fits inside the field. The native
 * handle is captured when the source initializes, and the final move uses SetWindowPos in pixels.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using WinForms = System.Windows.Forms;

namespace QuareLia.Windows.UI;

// An eye badge beside a caption naming the key that rephrases. Never activated and transparent to
// the mouse.
internal sealed class RephraseCoachmarkWindow : Window
{
    private const double CaptionGap = 8;
    private const double EyePad = 3;
    private const double EyeScale = 1.1;
    /// <summary>
    /// When this variable is set, the content gets a translucent red background that shows the
    /// window's bounds.
    /// </summary>
    private const string DebugBackgroundVariable = "QUARELIA_COACHMARK_DEBUG_BG";

    private readonly TabEyeBadge badge = new() {Margin = new Thickness(0, 3, 0, 3), VerticalAlignment = VerticalAlignment.Center};
    private readonly Run lead = new(RephraseCoachmark.CaptionLead(RephraseCoachmark.Hint.Rephrase));
    private readonly Run key = new(RephraseCoachmark.Shortcut.Rephrase.BadgeLabel)
        {FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.SemiBold};
    private readonly Run tail = new(RephraseCoachmark.Shortcut.Rephrase.CaptionTail);
    private readonly TextBlock caption = new()
    {
        Margin = new Thickness(CaptionGap, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        FontFamily = CandidatePopupVisualPolicy.SystemFontFamily
    };
    private readonly StackPanel content = new() {Orientation = Orientation.Horizontal};
    private readonly HostAppearance appearance;
    /// <summary>
    /// Native handle, captured once the source exists; Show reads it again before positioning if it
    /// is still zero.
    /// </summary>
    private IntPtr handle;

    internal RephraseCoachmarkWindow(HostAppearance appearance)
    {
        this.appearance = appearance;
        Title = "QuareLia";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        SizeToContent = SizeToContent.Manual;

        Shortcut = RephraseCoachmark.Shortcut.Rephrase;
        caption.Inlines.Add(lead);
        caption.Inlines.Add(key);
        caption.Inlines.Add(tail);
        content.Children.Add(badge);
        content.Children.Add(caption);
        Content = content;
        if (Environment.GetEnvironmentVariable(DebugBackgroundVariable) != null)
            content.Background = new SolidColorBrush(Color.FromArgb(153, 255, 59, 48));
        // Extended styles can only be set once the native window exists. They keep the window from
        // taking activation, keep it off the taskbar and task switcher, and let mouse input pass
        // through the layered window.
        SourceInitialized += (_, _) =>
        {
            handle = new WindowInteropHelper(this).Handle;
            var hwnd = new HWND(handle);
            var style = PInvoke.GetWindowLong(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
            PInvoke.SetWindowLong(hwnd, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE, style
                | (int)WINDOW_EX_STYLE.WS_EX_NOACTIVATE
                | (int)WINDOW_EX_STYLE.WS_EX_TOOLWINDOW
                | (int)WINDOW_EX_STYLE.WS_EX_LAYERED
                | (int)WINDOW_EX_STYLE.WS_EX_TRANSPARENT);
        };
    }

    internal RephraseCoachmark.Shortcut Shortcut
    {
        set
        {
            // Changes only the badge label, the badge size at the eye scale, the key run and the
            // tail run; Show sets the lead run for each hint.
            badge.Label = value.BadgeLabel;
            var size = badge.NaturalSize(EyeScale);
            badge.Width = size.Width;
            badge.Height = size.Height;
            key.Text = value.BadgeLabel;
            tail.Text = value.CaptionTail;
        }
    }

    // Shows the first of the hints whose caption fits beside the caret and returns it; hides and returns
    // null when none fits. Font sizes are applied first so the measured size is for those sizes.
    internal RephraseCoachmark.Hint? Show(TextSnapshot snapshot, IReadOnlyList<RephraseCoachmark.Hint> hints)
    {
        var anchor = snapshot.CaretBounds;
        var field = snapshot.FieldBounds;
        if (!RephraseCoachmarkGeometry.IsUsableAnchor(anchor, field))
        {
            Hide();
            DevelopmentDiagnostics.Skipped("coachmark.place", "no_usable_anchor",
                $"caretX={anchor.X:F0} caretHeight={anchor.Height:F0} fieldX={field.X:F0}");
            return null;
        }

        // Caret, field and screen rectangles are in pixels, so sizes measured in WPF units are
        // multiplied by this factor before they are compared; a missing factor counts as 1.
        var dpiScale = snapshot.PixelsPerPoint > 0 ? snapshot.PixelsPerPoint : 1;
        ApplyAppearance(snapshot);
        // The text height in units falls back to 16 when the caret is under one unit tall. A
        // 40-pixel caret at scale 2 gives 20, and 0.85 × 20 = 17, clamped to 15, so the caption is
        // 13 and the key 12.
        var textHeight = anchor.Height / dpiScale > 1 ? anchor.Height / dpiScale : 16;
        var size = Math.Min(15, Math.Max(11, textHeight * 0.85));
        caption.FontSize = size - 2;
        key.FontSize = size - 3;

        // Uses the working area of the monitor that holds the caret's top-left point, so the frame
        // stays on that monitor and clear of the taskbar.
        var workingArea = WinForms.Screen.FromPoint(new System.Drawing.Point((int)Math.Round(anchor.X),
            (int)Math.Round(anchor.Y))).WorkingArea;
        var screenRect = new ScreenRect(workingArea.Left, workingArea.Top, workingArea.Width, workingArea.Height);

        foreach (var hint in hints)
        {
            lead.Text = RephraseCoachmark.CaptionLead(hint);
            tail.Text = RephraseCoachmark.Shortcut.Rephrase.CaptionTailOf(hint);
            // Invalidating first forces a fresh measure after the runs change; otherwise a measure
            // with the same constraint may reuse the previous size.
            content.InvalidateMeasure();
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var width = Math.Ceiling(content.DesiredSize.Width);
            var height = Math.Ceiling(content.DesiredSize.Height);

            // The frame, the gap and the 6-unit margin are all in pixels, to match the anchor and
            // the screen.
            var frame = RephraseCoachmarkGeometry.Frame(anchor, width * dpiScale, height * dpiScale,
                screenRect, CaptionGap * dpiScale, 6 * dpiScale);
            if (!RephraseCoachmarkGeometry.Fits(frame, anchor, field, CaptionGap * dpiScale))
            {
                DevelopmentDiagnostics.Skipped("coachmark.place", "does_not_fit",
                    $"hint={RephraseCoachmark.Name(hint)} x={frame.X:F0} endX={frame.Right:F0} " +
                    $"textEndX={anchor.Right:F0} fieldRight={field.Right:F0} scale={dpiScale:F2}");
                continue;
            }

            // Width and Height are in WPF units; the pixel frame is applied separately below.
            Width = width;
            Height = height;
            // Left and Top are only set before the first show; SetWindowPos below moves and sizes
            // the window in pixels on every call, including when it is already visible.
            if (!IsVisible)
            {
                Left = frame.X / dpiScale;
                Top = frame.Y / dpiScale;
                Show();
            }
            if (handle == IntPtr.Zero) handle = new WindowInteropHelper(this).Handle;
            // (HWND)(-1) is HWND_TOPMOST, which keeps the window above other windows without
            // activating it.
            PInvoke.SetWindowPos((HWND)handle, (HWND)(-1),
                (int)Math.Round(frame.X), (int)Math.Round(frame.Y),
                (int)Math.Round(frame.Width), (int)Math.Round(frame.Height),
                SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE | SET_WINDOW_POS_FLAGS.SWP_SHOWWINDOW);
            DevelopmentDiagnostics.Notice("coachmark.place", "placed",
                $"hint={RephraseCoachmark.Name(hint)} " +
                $"anchor={anchor.X:F0},{anchor.Y:F0} {anchor.Width:F0}x{anchor.Height:F0} " +
                $"frame={frame.X:F0},{frame.Y:F0} {frame.Width:F0}x{frame.Height:F0} " +
                $"fieldRight={field.Right:F0} scale={dpiScale:F2}");
            return hint;
        }

        // Hides the window when no hint fits, so a placement from an earlier call does not stay on
        // screen.
        Hide();
        return null;
    }

    internal void Dismiss()
    {
        if (IsVisible) Hide();
    }

    private void ApplyAppearance(TextSnapshot snapshot)
    {
        // Dark hosts get white text and light hosts black. Lead and tail use alpha 102 of 255, and
        // the key is stronger at 153.
        var dark = appearance.IsDark(snapshot, null);
        var channel = dark ? (byte)255 : (byte)0;
        badge.IsDark = dark;
        var muted = Brush(Color.FromArgb(102, channel, channel, channel));
        lead.Foreground = muted;
        tail.Foreground = muted;
        key.Foreground = Brush(Color.FromArgb(153, channel, channel, channel));
    }

    /// <summary>
    /// Freezing makes the brush unmodifiable, so WPF can use it without tracking changes.
    /// </summary>
    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
