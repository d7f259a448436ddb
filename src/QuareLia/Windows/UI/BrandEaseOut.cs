/*
 * Eases WPF animations along a cubic Bézier whose x control points are 0 and 0.58 and whose y
 * control points are 0 and 1. For each time it finds the curve parameter by bisection.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace QuareLia.Windows.UI;

/// <summary>Mac AX.C's easing curve, <c>.timingCurve(0, 0, 0.58, 1, duration:)</c>.</summary>
public sealed class BrandEaseOut : EasingFunctionBase
{
    const double X2 = .58;
    /// <summary>
    /// EaseIn makes WPF use EaseInCore's result directly, so the curve runs as written rather than
    /// mirrored.
    /// </summary>
    public BrandEaseOut() => EasingMode = EasingMode.EaseIn;

    protected override double EaseInCore(double normalizedTime)
    {
        double t = Math.Clamp(normalizedTime, 0, 1);
        double lo = 0, hi = 1, s = t;
        for (int i = 0; i < 30; i++) // invert X(s) = t by bisection
        {
            s = (lo + hi) / 2;
            if (Bezier(s, 0, X2) < t) lo = s; else hi = s;
        }
        return Bezier(s, 0, 1); // the curve is monotonic and reaches Y(1) = 1
    }

    static double Bezier(double s, double c1, double c2)
    {
        double u = 1 - s;
        return 3 * u * u * s * c1 + 3 * u * s * s * c2 + s * s * s;
    }

    protected override Freezable CreateInstanceCore() => new BrandEaseOut();
}
