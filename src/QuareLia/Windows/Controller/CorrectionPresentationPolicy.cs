namespace QuareLia.Windows.Controller;

using System;
using System.Collections.Generic;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

internal static class CorrectionPresentationPolicy {
    /// <summary>Host text at or above this size, and any full-document candidate, should keep correction anchoring to the caret instead of inheriting the field's left inset.</summary>
    internal const double LargeHostFontThreshold = 20;

    /// <summary>Places a correction by the paragraph's own text margin when the host exposes the first visual line's left edge.</summary>
    internal static ScreenRect PlaceSourceCandidate(
        ScreenRect caret,
        ScreenRect band,
        ScreenRect workArea,
        double width,
        double height,
        double fallbackOffset,
        double? sourceLeading,
        double contentInset,
        ScreenRect? avoiding = null,
        ScreenRect? window = null,
        ScreenRect? obstruction = null,
        bool besideCaretWhenAbove = false,
        double gap = 4,
        double margin = 6,
        double clampMargin = 4) {
        // When the host reports a finite leading edge, the offset is the caret's distance from
        // that edge plus the inset, so the popup's left lands on the paragraph margin; a NaN or
        // infinite edge falls back to the caller's offset.
        double offset = sourceLeading is { } leading && double.IsFinite(leading)
            ? caret.X - leading + contentInset
            : fallbackOffset;
        // Placement runs against the unclamped offset first; the field clamp afterwards only moves
        // X, so the vertical choice made here survives.
        ScreenRect placed = PlaceCandidate(
            caret,
            band,
            workArea,
            width,
            height,
            offset,
            gap,
            margin,
            obstruction,
            besideCaretWhenAbove,
            avoiding,
            window);
        // A fresh candidate is clamped to its band and then to the display, in that order, so the
        // display always wins when the two disagree.
        return ClampFreshCandidateToField(placed, band, workArea, clampMargin);
    }

    /// <summary>Keeps a loading popup wide, then applies its measured width for valid and annotation-only replies.</summary>
    internal static bool RetainsRephraseWidth(bool loading, bool canApply, bool unchanged) {
        // Only an annotation-only reply that is not marked unchanged keeps the loading width; an
        // applicable or unchanged reply takes its measured width.
        return loading || (!canApply && !unchanged);
    }

    /// <summary>While the annotation is open, a schema-valid rewrite remains necessary context.</summary>
    internal static bool RetainsRephraseTopLeft(bool dialogOpen, bool hasDialogFrame) {
        return dialogOpen && hasDialogFrame;
    }

    /// <summary>A rewrite owns one shared-left panel, so its text may wrap and scroll there.</summary>
    internal static double TextViewportHeight(double fullHeight, bool rephrase)
        => rephrase ? Math.Min(fullHeight, 160) : fullHeight;

    /// <summary>
    /// Keeps a new source-left candidate inside its host band and the usable display.
    /// Existing dialogs remain anchored by their current Left.
    /// </summary>
    internal static ScreenRect ClampFreshCandidateToField(
        ScreenRect frame,
        ScreenRect field,
        ScreenRect screen,
        double margin = 4) {
        // An invalid or zero-width band gives no horizontal constraint, so the screen stands in
        // for it.
        ScreenRect constraint = field.IsValid && field.Width > 0 ? field : screen;
        double low = constraint.X;
        // Math.Max keeps high at or above low when the frame is wider than the constraint, so
        // Clamp never sees an inverted range; the frame then pins to the constraint's left edge.
        double high = Math.Max(low, constraint.Right - frame.Width);
        double left = Math.Clamp(frame.X, low, high);
        // The second clamp re-bounds against the screen with the margin, so a band that runs
        // off-screen cannot carry the popup with it.
        low = screen.X + margin;
        high = Math.Max(low, screen.Right - frame.Width - margin);
        left = Math.Clamp(left, low, high);
        ScreenRect clamped = frame;
        clamped.X = left;
        return clamped;
    }

    /// <summary>
    /// Accept merges a correction into the paragraph, where the next one proposes against text
    /// this buffer does not hold. Three in a row is evidence enough; the human-typed rounds
    /// between corrections are what reset it.
    /// </summary>
    internal static bool CorrectionsSuppressed(int consecutiveAccepted) => consecutiveAccepted >= 3;

    /// <summary>Live-context gate shared between model-result delivery and accept. Field
    /// identity (element + window) is the one that holds across pre-edit and post-edit
    /// text; the analysed-text comparison rides alongside it in delivery, because
    /// undelivered results are expensive to throw away.</summary>
    internal static bool CanDeliver(ParagraphEdit edit, WritingContext? live, bool paused, bool quotaAllowsResult,
        long sampleGeneration, long currentGeneration, long foregroundWindow, TimeSpan sampleAge)
        => live is not null
           && quotaAllowsResult
           && live.Snapshot.Field == edit.Request.Origin.Snapshot.Field
           && StillAnalysed(edit.Request.Origin, live)
           && ObservationFreshness.CanDeliver(
               paused, sampleGeneration, currentGeneration,
               edit.Request.Origin.Snapshot.Field.WindowHandle, foregroundWindow, sampleAge);

    /// <summary>The same stance as accept's annotation-mismatch path: a field that changed under
    /// the dialog is dismissed, and the debounced refresh brings back whatever still fits.</summary>
    internal static bool StillAnalysed(WritingContext origin, WritingContext live)
        => SuggestionEngine.AnalysisStillValid(
            live.Snapshot.Text, live.Snapshot.SelectionStart, origin.Paragraph.ParagraphText);

    /// <summary>Accept merges the suggestion into the live field, where the caret and focus may
    /// have drifted. Delivery is laxer on caret/window drift, but the text still applies
    /// only at the caret, so the delivery gate is not enough.</summary>
    internal static bool CanAccept(ParagraphEdit edit, WritingContext? live, bool paused, bool quotaAllowsResult,
        long foregroundWindow, TimeSpan sampleAge)
        => live is not null
           && quotaAllowsResult
           && live.Snapshot.Field == edit.Request.Origin.Snapshot.Field
           && ObservationFreshness.CanAccept(
               paused, edit.Request.Origin.Snapshot.Field.WindowHandle, foregroundWindow, sampleAge)
           && StillAppliesTo(live.Paragraph.ParagraphText, edit.Request.Origin.Paragraph.ParagraphText, edit.FinalText);

    /// <summary>The destination may contain either source or proposal, but never an unowned third version.</summary>
    internal static bool CanAcceptElsewhere(ParagraphEdit edit, WritingContext read, bool paused,
        bool quotaAllowsResult, long foregroundWindow)
        => !paused
           && quotaAllowsResult
           && read.Snapshot.Field == edit.Request.Origin.Snapshot.Field
           && read.Snapshot.Field.WindowHandle == foregroundWindow
           && StillAppliesTo(read.Paragraph.ParagraphText, edit.Request.Origin.Paragraph.ParagraphText, edit.FinalText);

    /// <summary>A reader may hide a valid result whose paragraph has since changed.</summary>
    internal static bool StillAppliesTo(string liveParagraph, string originalText, string? finalText) {
        // The byte-order mark some hosts keep in the first paragraph is an artifact, not text.
        // Compare the stripped text.
        string live = liveParagraph.Replace(ParagraphSuggestionPolicy.ByteOrderMark, "", StringComparison.Ordinal);
        // Either the source or the proposal may still be present; any other text means the
        // paragraph moved on and the result no longer applies.
        return SuggestionEngine.ParagraphRestates(live, originalText)
               || SuggestionEngine.ParagraphRestates(live, finalText);
    }

    /// <summary>
    /// Rephraser candidates, and corrections large enough for horizontal caret anchoring,
    /// compose from the current caret/input while keeping grammar results at the source left.
    /// Corrections above this size are a whole rewrite of the candidate text, so keeping them
    /// under the caret avoids the left/right oscillation seen in a full-width document view.
    /// <c>fieldFrameUnknown</c> keeps the caret anchor when the host exposed no band.
    /// </summary>
    internal static bool CorrectionAnchorsAtCaret(
        double hostFontPointSize,
        bool wideDocument = false,
        bool fieldFrameUnknown = false)
        => wideDocument || fieldFrameUnknown || hostFontPointSize >= LargeHostFontThreshold;

    /// <summary>Source correction: the caret's offset from the band's left edge, for Place's
    /// band-relative caretX. Rephraser and large correction: zero, the plain caret X, which
    /// keeps the full-width-field ghost composition unchanged on every other host.</summary>
    internal static double CandidateAnchorOffsetX(bool correction, bool anchorCorrectionAtCaret, double caretX, double bandLeft, double horizontalInset, double ghostStartX)
        => correction && !anchorCorrectionAtCaret ? caretX - bandLeft : horizontalInset + ghostStartX;
    /// <summary>
    /// Plain placement: left at the caret, below it when the whole popup fits, else above, never
    /// outside the work area.
    /// </summary>
    internal static ScreenRect Place(ScreenRect caret, ScreenRect workArea, double desiredWidth, double desiredHeight, double gap = 8) {
        // Size is at least 1 and at most the work area, so a 0 or negative request still yields a
        // visible rectangle.
        double width = Math.Min(Math.Max(1, desiredWidth), workArea.Width);
        double height = Math.Min(Math.Max(1, desiredHeight), workArea.Height);
        // Guard the subtraction behind Math.Max(workArea.X,…) rather than trusting
        // workArea.Right to stay >= workArea.X: a 0-width/0-height screen (headless test
        // host) reports X=Right=0, and ScreenRect exposes its fields mutably, so the
        // invariant can be broken by a later write anyway.
        double maxX = workArea.Right - width;
        // For example, with a work area from 0 to 1000, width 300 and caret X 900, maxX is 700 and
        // left becomes 700.
        double left = Math.Max(workArea.X, Math.Min(caret.X, Math.Max(workArea.X, maxX)));
        double below = caret.Bottom + gap;
        double above = caret.Y - gap - height;
        double top = below + height <= workArea.Bottom
            ? below
            : Math.Max(workArea.Y, above);
        // The final Min pulls a below-placement that still overflows back onto the bottom edge.
        return new ScreenRect(left, Math.Min(top, workArea.Bottom - height), width, height);
    }

    // Placement against the margin: a modal panel should keep a quiet border between itself and
    // the window edge rather than kissing it.
    internal static ScreenRect PlaceCandidate(ScreenRect caret, ScreenRect field, ScreenRect workArea, double desiredWidth, double desiredHeight, double caretAnchorOffsetX, double gap = 4, double margin = 6, ScreenRect? obstruction = null, bool besideCaretWhenAbove = false, ScreenRect? avoiding = null, ScreenRect? window = null) {
        // Unlike Place, the desired size is taken as given; only the position is fitted to the
        // work area.
        double width = desiredWidth, height = desiredHeight;
        // An occlusion region that clips to nothing on screen is treated as no region at all.
        ScreenRect? visibleField = avoiding is { } _occlusionRegion ? VisibleSpan(_occlusionRegion, workArea, window) : null;

        // With no region to avoid and no room below, try beside the caret when it fits to the
        // right of it and does not hit the obstruction.
        if (visibleField is null && besideCaretWhenAbove && caret.Bottom + gap + height + margin > workArea.Bottom) {
            // Twice the gap separates the popup from the caret's right side so the two do not
            // touch.
            double sideX = caret.Right + gap * 2;
            if (sideX + width + margin <= workArea.Right) {
                // The popup's bottom sits one gap below the caret's top, so it rises beside the
                // caret instead of covering the lines under it.
                double sideY = caret.Y + gap - height;
                sideY = Math.Max(workArea.Y + margin, Math.Min(sideY, workArea.Bottom - height - margin));
                ScreenRect side = new(sideX, sideY, width, height);
                if (obstruction is not { } sideBlocked || !Intersects(side, sideBlocked)) {
                    return side;
                }
            }
        }

        // The Min then Max order makes the left margin win when the popup is wider than the work
        // area less both margins.
        double maxX = workArea.Right - width - margin;
        // The anchor offset moves the popup left of the caret, for instance to the paragraph's
        // source margin.
        double left = caret.X - caretAnchorOffsetX;
        left = Math.Min(left, maxX);
        left = Math.Max(left, workArea.X + margin);
        // Without an occlusion region the caret itself is the span the popup must stay clear of
        // vertically.
        ScreenRect vspan = visibleField ?? caret;
        double below = vspan.Bottom + gap;
        double above = vspan.Y - gap - height;
        // With a region, BesideSpanY decides; otherwise below when it fits, then above, and below
        // again when neither fits, left to the clamp that follows.
        double top = visibleField is { } vf ? BesideSpanY(vf, height, gap, margin, workArea, window)
            : below + height + margin <= workArea.Bottom ? below
            : above >= workArea.Y + margin ? above : below;

        // Top clamps inside the margins on both edges; when the popup is taller than that room,
        // the top margin wins.
        top = Math.Max(workArea.Y + margin, Math.Min(top, workArea.Bottom - height - margin));
        if (obstruction is { } blocked) {
            ScreenRect popup = new(left, top, width, height);
            if (Intersects(popup, blocked)) {
                // Below the obstruction when that fits, else above the span; the result is
                // clamped to the work area either way.
                double lower = blocked.Bottom + gap;
                // Only the obstruction's bottom is tried as a new edge; the above candidate is
                // still measured from the span, not from the obstruction.
                if (lower + height + margin <= workArea.Bottom) {
                    top = lower;
                } else if (above >= workArea.Y + margin) {
                    top = above;
                }

                // The moved top is clamped again, so the popup may still overlap the obstruction
                // when no position fits.
                top = Math.Max(workArea.Y + margin, Math.Min(top, workArea.Bottom - height - margin));
            }
        }

        return new ScreenRect(left, top, width, height);
    }

    /// <summary>Separating rectangles do not overlap; shared boundary coordinates are allowed.</summary>
    internal static bool Intersects(ScreenRect a, ScreenRect b)
        => a.X < b.Right && a.Right > b.X && a.Y < b.Bottom && a.Bottom > b.Y;

    /// <summary>
    /// The visible part of an occlusion region for placement purposes: the region clipped to the
    /// work area, then to the main window's frame when the two overlap.
    /// A region wholly outside the work area clips to nothing, which readers take as no region.
    /// </summary>
    internal static ScreenRect? VisibleSpan(ScreenRect span, ScreenRect workArea, ScreenRect? window) {
        // Clipping to the work area comes first, so a region that is fully off screen is dropped
        // before the window is considered.
        ScreenRect? onScreen = Intersection(span, workArea);
        if (onScreen is not { } screenSpan) {
            return null;
        }

        // When the region lies outside the window frame, the on-screen span is used rather than
        // nothing.
        return window is { } frame && Intersection(screenSpan, frame) is { } visible ? visible : screenSpan;
    }

    /// <summary>
    /// The vertical against the occlusion region: hugging its edge when a whole popup fits
    /// strictly between the two bounds, else the side with more matching room — below wins an
    /// exact tie, so a fully walled region still parks the popup below like any plain fallback.
    /// </summary>
    internal static double BesideSpanY(ScreenRect span, double height, double gap, double margin, ScreenRect workArea, ScreenRect? window) {
        // The main window's visible part is tried first, then the whole work area.
        double below = span.Bottom + gap;
        double above = span.Y - gap - height;
        List<ScreenRect> bounds = new(2);
        // The window counts as a bound only where it overlaps the work area; with no overlap only
        // the work area is tried.
        if (window is { } frame && Intersection(frame, workArea) is { } band) {
            bounds.Add(band);
        }

        bounds.Add(workArea);
        // In each bound, below is tried before above, so the first bound that fits either side
        // decides.
        foreach (ScreenRect bound in bounds) {
            if (below + height + margin <= bound.Bottom) {
                return below;
            }

            if (above >= bound.Y + margin) {
                return above;
            }
        }

        // Room is measured from the region's edges to the work area, not from the popup, so an
        // exact tie resolves to below.
        double roomBelow = workArea.Bottom - span.Bottom;
        double roomAbove = span.Y - workArea.Y;
        double fallback = roomBelow >= roomAbove ? below : above;
        // The fallback may lie off screen, so it is clamped inside the margins before it is
        // returned.
        return Math.Max(workArea.Y + margin, Math.Min(fallback, workArea.Bottom - height - margin));
    }

    // The overlap of two rectangles, or null when they have no height in common.
    private static ScreenRect? Intersection(ScreenRect a, ScreenRect b) {
        double left = Math.Max(a.X, b.X);
        double top = Math.Max(a.Y, b.Y);
        double right = Math.Min(a.Right, b.Right);
        double bottom = Math.Min(a.Bottom, b.Bottom);
        // A zero-width overlap still counts, since right >= left, but a zero-height one does not.
        return right >= left && bottom > top ? new ScreenRect(left, top, right - left, bottom - top) : null;
    }

    /// <summary>
    /// Returns the union of the host's own small windows, such as tool or completion popups, near
    /// the caret, or null when there are none.
    /// </summary>
    internal static ScreenRect? SuggestionObstruction(
        IEnumerable<CandidateWindow> windows,
        int hostProcessId,
        long selfWindow,
        long hostWindow,
        ScreenRect caret,
        double popupHeight,
        double scale = 1)
    {
        // Keep this deliberately modest. A taller caret or tiny neighboring tool window can share
        // the candidate popup's vertical band without pinning it to its entire past vertical range.
        double marginX = 40 * scale;
        // The band reaches 40 scaled units from the caret on every side; the horizontal margin is
        // reused vertically.
        ScreenRect placementBand = new(
            caret.X - marginX,
            caret.Y - marginX,
            caret.Width + marginX * 2,
            caret.Height + marginX * 2);

        ScreenRect? obstruction = null;
        foreach (CandidateWindow window in windows) {
            ScreenRect bounds = window.Bounds;
            // Only other windows of the host process count; our popup, the host's main window,
            // empty bounds and windows taller than 2.5 popup heights are skipped.
            if (window.ProcessId != hostProcessId
                || window.Id == selfWindow
                || window.Id == hostWindow
                || !bounds.IsValid
                || bounds.Width <= 0
                || bounds.Height > popupHeight * 2.5
                || !Intersects(bounds, placementBand)) {
                continue;
            }

            // Each hit widens one bounding box, so two separate hits also block the space between
            // them.
            obstruction = obstruction is { } union
                ? new ScreenRect(
                    Math.Min(union.X, bounds.X),
                    Math.Min(union.Y, bounds.Y),
                    Math.Max(union.Right, bounds.Right) - Math.Min(union.X, bounds.X),
                    Math.Max(union.Bottom, bounds.Bottom) - Math.Min(union.Y, bounds.Y))
                : bounds;
        }

        return obstruction;
    }
    /// <summary>
    /// A growth step: keep the current left edge (the coordinate the eye lands on) while the
    /// top re-anchors against the enlarged box, preserving the occlusion law after a rich reply
    /// appears. The whole box re-seats on the working area so growth cannot leave the screen.
    /// </summary>
    internal static ScreenRect ResizeCandidate(ScreenRect previous, ScreenRect workArea, double desiredWidth, double desiredHeight, double margin = 4, ScreenRect? avoiding = null, ScreenRect? window = null, double gap = 4, double avoidingMargin = 6) {
        // Growth is capped at the work area less both margins, never under 1, so the Clamp range
        // below stays in order.
        double width = Math.Min(Math.Max(1, desiredWidth), Math.Max(1, workArea.Width - margin * 2));
        double height = Math.Min(Math.Max(1, desiredHeight), Math.Max(1, workArea.Height - margin * 2));
        // Keeping the previous X lets a grown reply stay where the eye already is, moving only as
        // far as the screen edge requires.
        double left = Math.Clamp(previous.X, workArea.X + margin, workArea.Right - width - margin);
        return avoiding is { } region && VisibleSpan(region, workArea, window) is { } visibleField
            ? new ScreenRect(left, BesideSpanY(visibleField, height, gap, avoidingMargin, workArea, window), width, height)
            : new(left, Math.Clamp(previous.Y, workArea.Y + margin, workArea.Bottom - height - margin), width, height);
    }

    /// <summary>
    /// Id compares against window handles and ProcessId against the host's process when finding
    /// obstructions.
    /// </summary>
    internal readonly record struct CandidateWindow(long Id, int ProcessId, ScreenRect Bounds);
}
