using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Controller;

internal sealed record WebsiteInputRegion(
    AccessibilityElement Root,
    ElementFrame Bounds,
    ElementFrame Composer,
    ElementFrame? Card = null)
{
    internal static bool Usable(ElementFrame f) =>
        double.IsFinite(f.MinX) && double.IsFinite(f.MinY) && double.IsFinite(f.MaxX) && double.IsFinite(f.MaxY) &&
        f.Width > 0 && f.Height > 0;

    internal static ElementFrame Intersection(ElementFrame a, ElementFrame b) => new(
        Math.Max(a.MinX, b.MinX), Math.Max(a.MinY, b.MinY),
        Math.Max(0, Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX)),
        Math.Max(0, Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY)));

    /// <summary>
    /// Allows a 2 px slack on every edge, so borders and rounding do not break containment.
    /// </summary>
    private static bool Encloses(ElementFrame a, ElementFrame b) =>
        a.MinX - 2 <= b.MinX && a.MinY - 2 <= b.MinY && a.MaxX + 2 >= b.MaxX && a.MaxY + 2 >= b.MaxY;

    // A container counts as a content panel when it is clearly taller than the composer
    // rather than just more of the same row. A sibling-wide content panel is far taller (message list).
    private static bool ContentPanel(ElementFrame f, ElementFrame composer) => f.Height > composer.Height + 48;

    // Slack nests the growing composer inside stacked containers whose borders
    // hug the composer on its left, right and top edges; the surrounding channel panel is inset
    // on the left (sidebar) and right (edge). Hugging the composer's edges distinguishes a
    // wrapper from a panel that is merely taller; a wrapper also holds only a few nodes
    // besides the text fields themselves.
    private static bool OwnWrapper(AccessibilityElement element, ElementFrame f, ElementFrame composer)
    {
        if (Math.Abs(f.MinX - composer.MinX) > 4 || Math.Abs(f.MaxX - composer.MaxX) > 4 || Math.Abs(f.MinY - composer.MinY) > 4)
            return false;
        var visited = 0;
        var pending = new Stack<AccessibilityElement>(new[] { element });
        while (pending.TryPop(out var node))
        {
            // More than eight visited nodes means this container holds real content, not just
            // composer chrome.
            if (++visited > 8)
                return false;
            // Text fields are counted but their children are skipped, so a long message body does
            // not count against the wrapper.
            if (node.Role is "AXTextArea" or "AXTextField")
                continue;
            foreach (var child in node.Children)
                pending.Push(child);
        }

        return true;
    }

    // A frame belongs to the region when it lies within the region's bounds and sits
    // entirely above or below the composer, and it either spans most of its own width
    // inside the region or lines up with the composer inside the card.
    internal bool ContainsText(ElementFrame? frame)
    {
        if (frame is not { } f || !Usable(f))
            return false;
        var overlap = Intersection(f, Bounds);
        // Frames overlapping the composer's rows vertically are rejected, so the composer's own
        // text never counts.
        if (overlap.Width <= 0 || overlap.Height <= 0 || (f.MaxY > Composer.MinY && f.MinY < Composer.MaxY))
            return false;
        // A frame at least 80% of whose width lies inside the region belongs to it.
        if (overlap.Width / f.Width >= .8)
            return true;
        if (Card is not { } card || !Encloses(card, f))
            return false;
        // The edge tolerance is 5% of the composer width, capped at 16 px; a 200-wide composer
        // gets 10 px.
        var inset = Math.Min(16, Composer.Width * .05);
        return Math.Abs(f.MinX - Composer.MinX) <= inset || Math.Abs(f.MaxX - Composer.MaxX) <= inset;
    }

    internal static WebsiteInputRegion? Select(
        IReadOnlyList<AccessibilityElement> ancestors,
        ElementFrame viewport,
        ElementFrame input)
    {
        // The input must be visible in the viewport; an off-screen or empty box yields no region.
        if (!Usable(input) || !Usable(viewport) || !Usable(Intersection(input, viewport)))
            return null;
        var composer = input;
        foreach (var element in ancestors)
        {
            if (element.Frame is not { } f)
                continue;
            // Stop at the first ancestor that is unusable, fails to enclose the input, or is
            // taller than the larger of 2x+16 or +48 over the input without being its own wrapper;
            // e.g. a 40-high input allows up to 96.
            if (!Usable(f) || !Encloses(f, input) ||
                (f.Height > Math.Max(input.Height * 2 + 16, input.Height + 48) && !OwnWrapper(element, f, composer)))
                break;
            // A sibling-wide panel (Slack's channel message list) ends the walk.
            if (f.Width > input.Width * 1.5 + 32)
                break;
            var minX = Math.Min(composer.MinX, f.MinX);
            var minY = Math.Min(composer.MinY, f.MinY);
            // Grow the composer to the union of itself and each accepted ancestor, so later checks
            // measure against the widened box.
            composer = new ElementFrame(minX, minY, Math.Max(composer.MaxX, f.MaxX) - minX,
                Math.Max(composer.MaxY, f.MaxY) - minY);
        }

        var wrappers = ancestors
            .Where(a => a.Frame is { } c && Usable(c) && Encloses(c, composer) && c.Height > composer.Height + 16
                                 && c.Width <= composer.Width * 1.5 + 48 &&
                                 // An outlined message bubble can run across the thread behind the composer.
                                 // Width proportionality alone keeps it: only a box horizontally aligned with
                                 // the composer can be one of its stacked chrome.
                                 Math.Abs(c.X + c.Width / 2 - (composer.X + composer.Width / 2)) <=
                                 composer.Width * .35 + 24)
            .Select(a => new WebsiteInputRegion(a, Intersection(a.Frame!.Value, viewport), composer))
            .Where(r => Usable(r.Bounds))
            .Select((r, i) => (r, i)).ToArray();
        // The tightest fit keeps Prompt on the composer's own box.
        foreach (var seed in wrappers.OrderBy(s => Math.Abs(s.r.Bounds.Width - composer.Width)).ThenBy(s => s.i))
        {
            // Seeds within 8% of their own width, at least 24 px, on both edges are treated as the
            // same column; a 500-wide seed allows 40 px.
            var tolerance = Math.Max(24, seed.r.Bounds.Width * .08);
            // Take the outermost wrapper from this seed outward that still aligns with and
            // encloses it, falling back to the seed itself.
            var r = wrappers
                    .Where(c => c.i >= seed.i && Math.Abs(c.r.Bounds.MinX - seed.r.Bounds.MinX) <= tolerance &&
                                Math.Abs(c.r.Bounds.MaxX - seed.r.Bounds.MaxX) <= tolerance &&
                                Encloses(c.r.Bounds, seed.r.Bounds))
                    .LastOrDefault().r ?? seed.r;
            // Only a container clearly taller than the composer is returned; otherwise the
            // next-tightest seed is tried.
            if (r.Root.Frame is { } rf && ContentPanel(rf, composer))
                return r;
        }

        // The outermost enclosing container is either a composer wrapper or
        // application chrome.
        foreach (var element in ancestors)
        {
            if (element.Frame is not { } f)
                continue;
            // An unusable frame in the outer walk ends the search with no region rather than
            // skipping it.
            if (!Usable(f))
                return null;
            if (Encloses(f, composer) && ContentPanel(f, composer))
            {
                var margin = Math.Max(24, composer.Width * .08);
                // A web area or a panel within the margin of the full viewport width is the whole
                // window, not an input region.
                if (element.Role == "AXWebArea" || f.Width + margin * 2 >= viewport.Width)
                    return null;
                // Only the strip of the panel around the composer's columns, plus a small gutter, is outlined.
                var gutter = Math.Min(32, composer.Width * .1);
                var own = Intersection(Intersection(
                        new ElementFrame(composer.MinX - gutter, f.MinY, composer.Width + gutter * 2, f.Height), f),
                    viewport);
                return Usable(own) ? new WebsiteInputRegion(element, own, composer, Intersection(f, viewport)) : null;
            }
        }

        return null;
    }
}
