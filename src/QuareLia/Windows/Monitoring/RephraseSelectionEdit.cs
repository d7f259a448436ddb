using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Describes one text replacement for a rephrase selection.
/// </summary>
internal sealed record RephraseSelectionEdit(
    TextSnapshot Origin,
    RephraseSelection Selection,
    string Replacement);
