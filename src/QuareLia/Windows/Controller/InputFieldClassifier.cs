using System.Linq;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;

namespace QuareLia.Windows.Controller;

// Where completions may operate: off-limits fields (secure fields and browser chrome) are never
// read, and only text surfaces where the assessment is meaningful are completing surfaces.
public static class InputFieldClassifier
{
    // Password fields are never treated as assessable text.
    public static bool IsSecureField(AccessibilityFieldSignals signals) => signals.IsPassword;

    // Browser chrome such as address and search bars is never read.
    public static bool IsOffLimits(AccessibilityFieldSignals signals) => IsSecureField(signals) || signals.InBrowserChrome;

    // A producer narrows the primitive signal; it cannot widen the field safeguards above.
    public static bool IsSuggestible(AccessibilityFieldSignals signals)
    {
        // Failing the website assessment rules the field out before any label is looked at.
        if (!PermitsWebsiteAssessment(signals))
            return false;

        // A placeholder, title or description gates the field when it is an addressing label,
        // contains a utility phrase, or is made only of addressing labels.
        foreach (var raw in new[] { signals.Placeholder, signals.Title, signals.Description })
        {
            if (NormalizeLabel(raw) is not { } label)
                continue;
            // The utility phrases match as substrings, so a label like "findings" is gated too.
            if (ExactUtilityLabels.Contains(label) ||
                UtilityPhrases.Any(label.Contains) ||
                (label.Split([' ', '\u00A0'], StringSplitOptions.RemoveEmptyEntries) is { Length: > 1 } parts &&
                 parts.All(ExactUtilityLabels.Contains)))
                return false;
        }
        return true;
    }

    private static readonly HashSet<string> UtilityControlTypes =
        new(StringComparer.OrdinalIgnoreCase) { "ComboBox", "Image" };

    private static readonly HashSet<string> SearchSubroles = new(StringComparer.Ordinal)
    {
        "AXSearchField",
    };

    public static bool PermitsWebsiteAssessment(AccessibilityFieldSignals signals)
    {
        if (IsOffLimits(signals))
            return false;
        if (signals.Subrole is { } subrole && SearchSubroles.Contains(subrole))
            return false;

        if (UtilityControlTypes.Contains(signals.ControlType) || signals.InCredentialForm)
            return false;

        return !signals.InSearchContainer;
    }

    // In a browser with no app context provider for the field, only Edit, Document and Group
    // controls that pass the website assessment may complete; elsewhere the label rules apply.
    internal static bool PermitsCompletion(AppIdentity application, AccessibilityFieldSignals signals)
    {
        // Browsers whose field has no app context provider get the stricter control-type rule.
        // Label checks do not apply on that path.
        if (AppAllowlist.IsBrowser(application.Id) &&
            !AppContextRegistry.HasProvider(application, signals))
        {
            return signals.ControlType is "Edit" or "Document" or "Group" && PermitsWebsiteAssessment(signals);
        }
        return IsSuggestible(signals);
    }

    internal static string? NormalizeLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return null;
        var normalized = label.Trim().ToLowerInvariant();
        // Trailing colons and ellipsis characters are stripped repeatedly, with whitespace trimmed
        // after each, so "To: …" normalizes to "to".
        while (normalized.EndsWith(':') || normalized.EndsWith('…'))
            normalized = normalized[..^1].TrimEnd();
        if (normalized.EndsWith("...", StringComparison.Ordinal))
            normalized = normalized[..^3].TrimEnd();
        // A label made only of punctuation normalizes to null and is then skipped.
        return normalized.Length > 0 ? normalized : null;
    }

    // Exact labels that name an email addressing row.
    private static readonly HashSet<string> ExactUtilityLabels =
        new(StringComparer.OrdinalIgnoreCase) { "to", "cc", "bcc", "recipient", "recipients" };

    // Any of these in a label marks the field as a utility.
    internal static readonly string[] UtilityPhrases = ["search", "find"];
}
