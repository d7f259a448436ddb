namespace QuareLia.Windows.Accessibility;

/// <summary>The body of a OneNote page: a Document of OneNote's own classes that is not the page title.</summary>
internal static class OneNotePage
{
    /// <summary>The class OneNote gives every element of its page, before the element's own name.</summary>
    private const string ClassPrefix = "OneNote::";

    /// <summary>The page title, a one-line field of its own.</summary>
    private const string TitleClassName = "OneNote::PageTitle";

    internal static bool IsPageText(AccessibilityFieldSignals signals) =>
        signals.ControlType == "Document"
        && signals.ClassName is { } className
        && className.StartsWith(ClassPrefix, StringComparison.Ordinal)
        && !string.Equals(className, TitleClassName, StringComparison.Ordinal);
}
