namespace QuareLia.Windows.Context;

/// One way a host shows placeholder chrome as the field's value.
public enum PlaceholderRule
{
    ValueMirrorsPlaceholder,
    ValueMirrorsDescription,
    InvisibleFillerOnly,
    TrailingNewlineChrome,
    TrailingNewlineChromeUnlessBlankBlock,
}
