using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace QuareLia.Windows.UI;

/// <summary>The candidate popup's colour palette.</summary>
internal readonly record struct CandidatePopupPalette(
    Color Strong,
    Color Dimmed,
    Color Secondary,
    Color RephraseAction,
    Color Surface,
    Color Border,
    Color Separator,
    Color FineSeparator,
    Color Hover,
    Color ScrollThumb,
    Color Close,
    Color SubmitGlyph,
    Color SubmitDisabled,
    Color SubmitHover,
    double ShiftStrokeThickness);
