/*
 * Holds the accessibility signals gathered for one field, from control type and labels to
 * password, search, browser and canvas flags.
 */
namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Only ControlType is required; other strings default to null, flags to false, and Multiline to
/// null.
/// </summary>
public sealed record AccessibilityFieldSignals(
    string ControlType,
    string? ClassName = null,
    string? Subrole = null,
    string? Placeholder = null,
    string? Title = null,
    string? Description = null,
    bool IsPassword = false,
    bool InCredentialForm = false,
    bool InSearchContainer = false,
    string? WindowClassName = null,
    string? FrameworkId = null,
    bool? Multiline = null,
    string? HelpText = null,
    bool CanvasTextTarget = false,
    bool InBrowserChrome = false,
    string? ServedFieldHost = null,
    bool ReadableCanvasDocument = false,
    bool CanvasAccessibilityRequired = false);
