using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;
using Xunit;

namespace QuareLia.Tests;

/// <summary>
/// The popup's and the coachmark's placement and presentation rules, called as the windows call
/// them (CorrectionOverlay, RephraseActionPanel, RephraseCoachmarkWindow).
/// </summary>
public class PresentationRulesTests
{
    private static double Measure(string text) => text.Length * 7;

    [Fact]
    public void ACorrectionPreviewMarksTheFixedWordsAndIsShownInFull()
    {
        // As ShowCorrection asks: the host paragraph, its issues, no ghost, the corrected text.
        WritingIssue[] issues =
        [
            new("helo", "hello", "spelling", new TextRange(0, 4)),
            new("wrld", "world", "spelling", new TextRange(5, 4)),
        ];
        var candidate = ParagraphPreviewPolicy.Candidate("helo wrld", issues, ghost: "", finalText: "hello world", rephrase: false);
        Assert.Equal("hello world", candidate.Committed);
        Assert.True(candidate.Correction);
        Assert.Equal([new TextRange(0, 5), new TextRange(6, 5)], candidate.CorrectedRanges);

        // A correction is never head-truncated, however narrow the line.
        var runs = ParagraphPreviewPolicy.Paint(candidate, 30, 30, Measure);
        Assert.Equal(
            [new PreviewRun("hello", PreviewRunKind.Fix), new PreviewRun(" ", PreviewRunKind.Typed), new PreviewRun("world", PreviewRunKind.Fix)],
            runs);

        // Without a final text the issues themselves are applied; an issue without a range is left out.
        WritingIssue[] unplaced = [.. issues, new("x", "y", "grammar", null)];
        Assert.Equal("hello world", ParagraphPreviewPolicy.Candidate("helo wrld", unplaced, "", "").Committed);
    }

    [Fact]
    public void ACompletionKeepsTheTailOfLongTypedTextAndEndsInTheGhost()
    {
        // As ShowCompletion asks: the typed paragraph up to the caret, the ghost, the final text.
        const string typed = "Thanks for the notes from the meeting";
        var candidate = ParagraphPreviewPolicy.Candidate(typed, [], " yesterday.", typed + " yesterday.", false);
        Assert.Equal(typed, candidate.Committed);
        Assert.False(candidate.Correction);
        Assert.Empty(candidate.CorrectedRanges);

        // 20 characters of room: the head gives way to one ellipsis, the ghost comes last.
        var runs = ParagraphPreviewPolicy.Paint(candidate, 140, 400, Measure);
        Assert.Equal(2, runs.Count);
        Assert.Equal(new PreviewRun("…es from the meeting", PreviewRunKind.Typed), runs[0]);
        Assert.True(Measure(runs[0].Text) <= 140);
        Assert.Equal(new PreviewRun(" yesterday.", PreviewRunKind.Ghost), runs[1]);

        // A proactive reply typed along: the typed part is committed, the rest is ghost; a reply
        // still untouched is shown as it is, not as a candidate.
        var along = ParagraphPreviewPolicy.TypedAlongReply("See you at six", "See you", " at six");
        Assert.Equal("See you", along!.Value.Committed);
        Assert.Equal(" at six", along.Value.Ghost);
        Assert.Null(ParagraphPreviewPolicy.TypedAlongReply("See you at six", "", "See you at six"));
    }

    [Fact]
    public void ThePopupTakesTheHostsSurfaceOverTheSystemThemeAndForgetsItWhenTheSystemFlips()
    {
        var systemDark = true;
        var appearance = new HostAppearance(() => systemDark);
        var field = new TextSnapshot(new FieldIdentity(1, "1", 0x10), "Notepad", "hi", 2, 0, 2,
            new ScreenRect(0, 0, 300, 40), new ScreenRect(20, 10, 1, 20));
        // Dark ink on an opaque white page: a light host on a dark system.
        var lightPage = field with { TextColors = new HostTextColors(new HostColor(0.1, 0.1, 0.1), new HostColor(1, 1, 1)) };
        Assert.Equal(HostThemePreference.Light, HostThemeReading.For(lightPage));
        Assert.False(appearance.IsDark(lightPage));
        // A placeholder says nothing, so the same app's remembered page still speaks.
        var placeholder = field with { ShowingPlaceholder = true };
        Assert.Null(HostThemeReading.For(placeholder));
        Assert.False(appearance.IsDark(placeholder));
        // After the system theme changes nothing is remembered, and the system decides again.
        systemDark = false;
        appearance.SystemSettingsChanged();
        systemDark = true;
        Assert.True(appearance.IsDark(placeholder));
        // What the host visibly paints counts only when the snapshot gave no reading.
        Assert.False(appearance.IsDark(placeholder, HostThemePreference.Light));
        Assert.False(appearance.IsDark(lightPage, HostThemePreference.Dark));
        // Ink and an opaque background that disagree make no decision.
        Assert.Equal(HostThemePreference.System,
            HostThemeReading.ForTextColors(new HostTextColors(new HostColor(0.1, 0.1, 0.1), new HostColor(0.2, 0.2, 0.2))));

        // The capture swatch decides only when the capture shows the host, i.e. no display affinity.
        Assert.True(CandidatePopupVisualPolicy.CaptureShowsHost(0));
        Assert.False(CandidatePopupVisualPolicy.CaptureShowsHost(0x11));
        Assert.False(CandidatePopupVisualPolicy.HostIsDark(true, 0.9, systemIsDark: true));
        Assert.True(CandidatePopupVisualPolicy.HostIsDark(true, 0.2, systemIsDark: false));
        Assert.True(CandidatePopupVisualPolicy.HostIsDark(true, 0.5, systemIsDark: true));
        Assert.True(CandidatePopupVisualPolicy.HostIsDark(false, 0.9, systemIsDark: true));
    }

    [Fact]
    public void RephraseButtonsWrapWhenTheNextOneWouldOverrunTheInset()
    {
        // Improve · Shorter · Formal · Friendly · Custom at their measured widths.
        double[] widths = [52.4, 50, 47, 54, 50];
        // Width enough for one row: every button on row 0, ten apart.
        var preferred = RephraseActionLayout.PreferredWidth(widths);
        Assert.Equal(4 + 53 + 50 + 47 + 54 + 50 + 4 * 10 + 4, preferred);
        Assert.All(RephraseActionLayout.Positions(widths, preferred), position => Assert.Equal(0, position.Row));

        // 160 wide: Improve (4..57) and Shorter (67..117) fit; Formal would end at 174 > 156.
        var rows = RephraseActionLayout.Positions(widths, 160);
        Assert.Equal(new RephraseActionLayout.Position(4, 0, 53), rows[0]);
        Assert.Equal(new RephraseActionLayout.Position(67, 0, 50), rows[1]);
        Assert.Equal(new RephraseActionLayout.Position(4, 1, 47), rows[2]);
        Assert.Equal(1, rows[3].Row);
        Assert.Equal(new RephraseActionLayout.Position(4, 2, 50), rows[4]);

        // Narrower than any button: each still gets a row of its own, none is dropped.
        var narrow = RephraseActionLayout.Positions(widths, 30);
        Assert.Equal([0, 1, 2, 3, 4], narrow.Select(position => position.Row));
        Assert.All(narrow, position => Assert.Equal(RephraseActionLayout.HorizontalInset, position.X));
    }

    [Fact]
    public void CoachmarkBesideTheCaretIsClampedAtTheScreenEdgeAndThenRefused()
    {
        var screen = new ScreenRect(0, 0, 1920, 1040);
        var field = new ScreenRect(100, 400, 1800, 40);
        const double scale = 1.5, gap = 8 * scale, margin = 6 * scale;

        // Room to the right: just past the caret plus the gap, centred on it vertically.
        var caret = new ScreenRect(600, 410, 2, 20);
        Assert.True(RephraseCoachmarkGeometry.IsUsableAnchor(caret, field));
        var frame = RephraseCoachmarkGeometry.Frame(caret, 200, 30, screen, gap, margin);
        Assert.Equal(new ScreenRect(614, 405, 200, 30), frame);
        Assert.True(RephraseCoachmarkGeometry.Fits(frame, caret, field, gap));

        // Near the right edge the frame is pushed left over the caret, so that hint doesn't fit.
        var late = new ScreenRect(1800, 1030, 2, 20);
        var pushed = RephraseCoachmarkGeometry.Frame(late, 200, 30, screen, gap, margin);
        Assert.Equal(1920 - 200 - margin, pushed.X);
        Assert.Equal(1040 - 30 - margin, pushed.Y);
        Assert.False(RephraseCoachmarkGeometry.Fits(pushed, late, field, gap));

        // A caret on the field's left edge, or without height, is no anchor.
        Assert.False(RephraseCoachmarkGeometry.IsUsableAnchor(new ScreenRect(100.5, 410, 2, 20), field));
        Assert.False(RephraseCoachmarkGeometry.IsUsableAnchor(new ScreenRect(600, 410, 2, 0), field));
    }

    [Fact]
    public void NativePopoverStaysInsideTheWorkAreaOrIsNotPlaced()
    {
        var work = new ScreenRect(0, 0, 1920, 1040);
        var window = new ScreenRect(0, 0, 1920, 1040);
        var band = new ScreenRect(0, 100, 1920, 900);
        const double scale = 1.25;
        double inset = 8 * scale, gap = 4 * scale, edge = 4 * scale;

        // A slot near the right edge: the popover keeps its width and moves left to stay inside.
        var slot = new ScreenRect(1850, 500, 60, 20);
        var placed = NativePopoverPresentation.Place(slot, band, window, work, 300, 200, 80, inset, gap, edge);
        Assert.Equal(new ScreenRect(1920 - edge - 300, 500 + gap, 300, 200), placed);

        // Near the band's bottom the height is cut to what remains, down to the minimum.
        var low = new ScreenRect(400, 900, 60, 20);
        var cut = NativePopoverPresentation.Place(low, band, window, work, 300, 200, 80, inset, gap, edge);
        Assert.Equal(1000 - edge - (900 + gap), cut!.Value.Height);
        Assert.Equal(400 - inset, cut.Value.X);

        // Less than the minimum left under the slot, or a slot above the band: nothing is placed.
        Assert.Null(NativePopoverPresentation.Place(new ScreenRect(400, 950, 60, 20), band, window, work, 300, 200, 80, inset, gap, edge));
        Assert.Null(NativePopoverPresentation.Place(new ScreenRect(400, 50, 60, 20), band, window, work, 300, 200, 80, inset, gap, edge));

        // The measured text width is the narrower of the slot and the dialog.
        Assert.Equal(280, NativePopoverPresentation.MeasureWidth(320, 280));
        Assert.Equal(320, NativePopoverPresentation.MeasureWidth(320, null));

        // The scroll body and the controls share what the slot leaves after the chrome.
        Assert.True(NativePopoverPresentation.TryScrollHeights(300, 40, 400, 60, 250, 50, out var body, out var controls));
        Assert.Equal(200, controls);
        Assert.Equal(60, body);
        Assert.False(NativePopoverPresentation.TryScrollHeights(100, 40, 400, 60, 250, 50, out _, out _));
    }
}
