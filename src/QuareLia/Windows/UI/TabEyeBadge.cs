/*
 * Draws an eye-shaped outline with an optional centred label, animated by a running Stopwatch.
 * While the element is visible, it subscribes to CompositionTarget.Rendering and invalidates
 * itself every frame, and it unsubscribes when hidden or unloaded. On each render, OpenScale turns
 * the elapsed time into how open the eye is, EyeGeometry builds the outline at that openness, and
 * a moving sheen, an orbiting dash while loading, and the label's fade all follow the same clock.
 * Changing Label triggers a new measure pass through NaturalSize.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

internal sealed class TabEyeBadge : FrameworkElement
{
    private readonly Stopwatch animation = Stopwatch.StartNew();
    /// <summary>
    /// Tracks whether RenderFrame is subscribed, so the handler is never attached twice.
    /// </summary>
    private bool rendering;
    private bool isDark = true;
    private bool isLoading;
    private bool hideLabel;
    private string label = "tab";

    internal bool IsLoading { get => isLoading; set { isLoading = value; InvalidateVisual(); } }

    internal bool HideLabel { get => hideLabel; set { hideLabel = value; InvalidateVisual(); } }

    internal bool IsDark { get => isDark; set { isDark = value; InvalidateVisual(); } }

    internal string Label
    {
        get => label;
        set
        {
            // Skipping equal values avoids a needless measure and redraw.
            if (label == value) return;
            label = value;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    internal Size NaturalSize(double eyeScale = 1)
    {
        // The default label gets a fixed 26 × 11 size without measuring any text.
        if (label == "tab") return new Size(Math.Ceiling(26 * eyeScale), Math.Ceiling(11 * eyeScale));
        // For example, a label 30 units wide gives width 44 and height Clamp(13.2, 11, 15) = 13.2,
        // rounded up to 44 × 14.
        double width = Math.Max(26, LabelText(1, 1).WidthIncludingTrailingWhitespace + 14),
            height = Math.Clamp(width * 0.3, 11, 15);
        return new Size(Math.Ceiling(width * eyeScale), Math.Ceiling(height * eyeScale));
    }

    internal TabEyeBadge()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
        IsVisibleChanged += (_, _) => UpdateAnimation();
        Loaded += (_, _) => UpdateAnimation();
        // Rendering is a static event, so leaving the handler attached would keep this element
        // alive after it is unloaded.
        Unloaded += (_, _) => StopAnimation();
    }

    // Consolas at medium weight, upright and at normal width.
    private static readonly Typeface LabelTypeface = new(new FontFamily("Consolas"),
        FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);

    private FormattedText LabelText(double alpha, double pixelsPerDip) => new(label, CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight, LabelTypeface, 8,
        ColorBrush(IsDark ? Colors.White : Colors.Black, alpha), pixelsPerDip);

    protected override Size MeasureOverride(Size availableSize) => NaturalSize();

    private void UpdateAnimation()
    {
        if (IsVisible && !rendering) {
            CompositionTarget.Rendering += RenderFrame;
            rendering = true;
        } else if (!IsVisible) StopAnimation();
    }

    private void StopAnimation()
    {
        if (!rendering) return;
        CompositionTarget.Rendering -= RenderFrame;
        rendering = false;
    }

    private void RenderFrame(object? sender, EventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        double elapsed = animation.Elapsed.TotalSeconds;
        // Enforcing at least 1 in each dimension keeps the geometry from degenerating.
        var bounds = new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
        Geometry eye = EyeGeometry(bounds, OpenScale(elapsed));
        Color tone = IsDark ? Colors.White : Colors.Black;
        // A faint fill with a sheen sweeping across it inside the outline, then the stroke.
        drawingContext.DrawGeometry(ColorBrush(tone, .045), null, eye);
        // Clipping to the eye keeps the sheen inside the outline.
        drawingContext.PushClip(eye);
        double shimmerPeriod = IsLoading ? 1 : 1.6, phase = elapsed % shimmerPeriod / shimmerPeriod;
        // The sheen is 0.9 of the width and starts fully left of the bounds. It travels 2.5 widths
        // per period, so it ends past the right edge.
        double width = bounds.Width * .9, travel = bounds.Left - width + bounds.Width * 2.5 * phase;
        var sheen = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(travel, bounds.Top), EndPoint = new Point(travel + width, bounds.Top),
        };
        double peak = IsLoading ? (IsDark ? .32 : .22) : (IsDark ? .22 : .14);
        sheen.GradientStops.Add(new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 0));
        sheen.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(255 * peak), tone.R, tone.G, tone.B), .5));
        sheen.GradientStops.Add(new GradientStop(Color.FromArgb(0, tone.R, tone.G, tone.B), 1));
        drawingContext.DrawRectangle(sheen, null, bounds);
        drawingContext.Pop();
        var stroke = new Pen(ColorBrush(tone, IsDark ? .48 : .52), 1)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        drawingContext.DrawGeometry(null, stroke, eye);
        if (IsLoading) {
            // A short highlighted arc orbits the rim.
            double perimeter = (bounds.Width + bounds.Height) * 2.2;
            var dash = new Pen(ColorBrush(tone, IsDark ? .85 : .75), 1.15)
            {
                DashStyle = new DashStyle([perimeter * .2, perimeter * .8], perimeter * (1 - elapsed % 1.4 / 1.4)),
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round,
            };
            drawingContext.DrawGeometry(null, dash, eye);
        }
        if (HideLabel) return;
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Typeface typeface = LabelTypeface;
        // The label fades faster than the eye closes. At the closed scale of 0.08, 0.08^1.7 ≈
        // 0.014, so the label almost vanishes.
        double openness = Math.Pow(Math.Clamp(OpenScale(elapsed), 0, 1), 1.7),
            alpha = (IsDark ? .46 : .42) * openness;
        FormattedText text = LabelText(alpha, pixelsPerDip);
        // CapsHeight is a fraction of the em, so multiplying by the font size of 8 gives it in
        // units. The fallback 5.6 equals 0.7 of the em.
        double capHeight = typeface.TryGetGlyphTypeface(out GlyphTypeface glyphTypeface) ? glyphTypeface.CapsHeight * 8 : 5.6;
        // Places the baseline half a cap height below the middle, so capital letters are centred
        // vertically.
        drawingContext.DrawText(text, new Point(bounds.Left + (bounds.Width - text.Width) / 2,
            bounds.Top + bounds.Height / 2 - text.Baseline + capHeight / 2));
    }

    // Every 4.8s (loading: every 2.4s) the eye closes and opens once, then holds open.
    private double OpenScale(double elapsed)
    {
        // The first 45% of the blink eases shut along a cosine, the middle 10% holds at 0.08, and
        // the last 45% eases back open. For example, a phase of 0.21 s of 0.42 gives t = 0.5,
        // which returns 0.08.
        double interval = IsLoading ? 2.4 : 4.8, blink = IsLoading ? .3 : .42, phase = elapsed % interval;
        if (phase >= blink) return 1;
        double t = phase / blink;
        if (t < .45) { double s = .5 - .5 * Math.Cos(t / .45 * Math.PI); return 1 - .92 * s; }
        if (t < .55) return .08;
        double r = .5 - .5 * Math.Cos((t - .55) / .45 * Math.PI);
        return .08 + .92 * r;
    }

    private static Geometry EyeGeometry(Rect rect, double openScale)
    {
        // Both control points sit at 0.72 × height from the middle. A cubic reaches 0.75 of that
        // at its midpoint, so each lid peaks at 0.54 × height. The 1.2 floor keeps a closed eye
        // visible.
        double height = Math.Max(1.2, rect.Height * openScale), middle = rect.Top + rect.Height / 2,
            top = middle - height * .72, bottom = middle + height * .72, offset = rect.Width * .3;
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open()) {
            context.BeginFigure(new Point(rect.Left, middle), true, true);
            context.BezierTo(new Point(rect.Left + offset, top), new Point(rect.Right - offset, top), new Point(rect.Right, middle), true, false);
            context.BezierTo(new Point(rect.Right - offset, bottom), new Point(rect.Left + offset, bottom), new Point(rect.Left, middle), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static SolidColorBrush ColorBrush(Color color, double opacity)
    {
        // The byte cast truncates, e.g. 0.045 × 255 = 11.475 → 11. Freezing lets the brush be
        // reused without change tracking.
        var brush = new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }
}
