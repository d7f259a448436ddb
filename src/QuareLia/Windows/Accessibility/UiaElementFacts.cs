using System.Collections.Concurrent;
using Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using Windows.Win32.UI.Accessibility;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// What "UI Automation" says about an element, just enough of the interrogation that
/// the decision logic above it is ours to inspect: every property and pattern the
/// provider offers, without the classification design.md derives from them.
/// </summary>
sealed record UiaElementFacts(
    string? ControlType,
    string Name,
    string Value,
    string? AriaRole,
    string? AriaProperties,
    bool IsDialog,
    string FrameworkId,
    string? ParentControlType,
    ScreenRect Bounds,
    bool IsOffscreen = false,
    ScreenRect? Clip = null,
    string? AutomationId = null,
    string? ParentIdentifier = null,
    bool HasTextPattern = false,
    bool IsExpandable = false,
    bool IsToggleable = false,
    bool InsideEditableRoot = false,
    bool IsPassword = false,
    int? Level = null,
    string? HelpText = null)
{
    /// <summary>
    /// An ordinal substring test over the whole property string, so a state whose name appears
    /// inside a longer one also matches.
    /// </summary>
    internal bool HasAria(string state) =>
        AriaProperties?.Contains(state, StringComparison.Ordinal) ?? false;
    internal bool IsQt => FrameworkId == "Qt";
    internal bool IsGecko => FrameworkId == "Gecko";
    /// <summary>
    /// True only when the Gecko framework, the Button control type and the toggle pattern all hold
    /// together.
    /// </summary>
    internal bool IsGeckoToggleButton => IsGecko && ControlType == "Button" && IsToggleable;
}
