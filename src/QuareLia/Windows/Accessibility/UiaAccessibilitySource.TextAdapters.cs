/*
 * Adapts UI Automation text to the host's text interfaces. UiaTextRange wraps one
 * IUIAutomationTextRange: it moves endpoints by character, collapses the range, reads its text,
 * and reads its colors with one batch call where Windows offers it, otherwise one attribute at a
 * time. The three field adapters each pair the source with a FieldIdentity and pass every call to
 * the matching source method, turning a null selection into an empty string. TextWindowCapture
 * records the text around the caret together with the selection and caret prefixes.
 */
using Windows.Win32.UI.Accessibility;

namespace QuareLia.Windows.Accessibility;

internal sealed partial class UiaAccessibilitySource : IAccessibilitySource, IDisposable
{
    private sealed partial record FieldTextSource;

    /// <summary>
    /// The field's text around the caret, as one read captured it.
    /// </summary>
    private sealed record TextWindowCapture(
        string Text,
        string SelectionPrefix,
        string SelectedText,
        string CaretPrefix,
        int? DocumentOffset);

    /// <summary>
    /// An IHostTextRange over one UI Automation text range, moved and
    /// collapsed by characters.
    /// </summary>
    private sealed class UiaTextRange : IHostTextRange
    {
        /// <summary>
        /// The owning source; Colors compares attribute values against its automation's
        /// ReservedNotSupportedValue.
        /// </summary>
        private readonly UiaAccessibilitySource source;

        /// <summary>
        /// Passed on to each clone, so every cloned range is registered through the same Own.
        /// </summary>
        private readonly ComResources com;

        /// <summary>
        /// Moves and collapses change this range in place, so a caller that needs the old span must
        /// Clone first.
        /// </summary>
        private global::Windows.Win32.UI.Accessibility.IUIAutomationTextRange range;

        public UiaTextRange(UiaAccessibilitySource source, ComResources com, global::Windows.Win32.UI.Accessibility.IUIAutomationTextRange range)
        {
            this.source = source;
            this.com = com;
            this.range = range;
        }

        /// <summary>
        /// The clone shares source and com but is a separate UIA range, so moving it leaves this
        /// one where it was.
        /// </summary>
        public IHostTextRange Clone()
        {
            return new UiaTextRange(source, com, com.Own(range.Clone()));
        }

        /// <summary>
        /// Returns the count UIA actually moved, which is smaller in magnitude than count at the
        /// document's bounds; negative counts move backward, and a start pushed past the end drags
        /// the end along.
        /// </summary>
        public int MoveStart(int count)
        {
            return range.MoveEndpointByUnit(global::Windows.Win32.UI.Accessibility.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, global::Windows.Win32.UI.Accessibility.TextUnit.TextUnit_Character, count);
        }

        public int MoveEnd(int count)
        {
            return range.MoveEndpointByUnit(global::Windows.Win32.UI.Accessibility.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, global::Windows.Win32.UI.Accessibility.TextUnit.TextUnit_Character, count);
        }

        /// <summary>
        /// Moving End onto this range's own Start leaves an empty range at the old start.
        /// </summary>
        public void CollapseToStart()
        {
            range.MoveEndpointByRange(global::Windows.Win32.UI.Accessibility.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, range, global::Windows.Win32.UI.Accessibility.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
        }

        /// <summary>
        /// Moving Start onto this range's own End leaves an empty range at the old end.
        /// </summary>
        public void CollapseToEnd()
        {
            range.MoveEndpointByRange(global::Windows.Win32.UI.Accessibility.TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start, range, global::Windows.Win32.UI.Accessibility.TextPatternRangeEndpoint.TextPatternRangeEndpoint_End);
        }

        public string Text(int maximumLength)
        {
            return ComResources.TakeString(range.GetText(maximumLength));
        }

        /// <summary>
        /// Values follow ColorAttributes order: the first two are color refs and decide support,
        /// and the third is the underline flag, where anything but a boolean true reads as not
        /// underlined.
        /// </summary>
        public HostTextColors Colors(out bool supported)
        {
            object[] values = AttributeValues();
            supported = HostTextColors.Supported(values[0], values[1], source.automation.ReservedNotSupportedValue);
            return HostTextColors.Read(HostColor.FromColorRef(values[0]), HostColor.FromColorRef(values[1]), values[2] is bool underlined && underlined);
        }

        private unsafe object[] AttributeValues()
        {
            // The batch GetAttributeValues call lives on IUIAutomationTextRange3, which needs
            // Windows 10 build 15063, so the version is checked before the cast.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 15063))
            {
                IUIAutomationTextRange3? ranged3 = range as IUIAutomationTextRange3;
                if (ranged3 != null)
                {
                    // Pins the static attribute array so its address can be passed to the COM
                    // call.
                    fixed (UIA_TEXTATTRIBUTE_ID* attributes = UiaAccessibilitySource.ColorAttributes)
                    {
                        object[] values = ComResources.TakeVariants(ranged3.GetAttributeValues(attributes, UiaAccessibilitySource.ColorAttributes.Length));
                        // A batch result of any other length is discarded in favour of the
                        // per-attribute path below.
                        if (values.Length == UiaAccessibilitySource.ColorAttributes.Length)
                        {
                            return values;
                        }
                    }
                }
            }
            // One GetAttributeValue call per attribute, in the same order, so both paths index
            // alike.
            return Array.ConvertAll<UIA_TEXTATTRIBUTE_ID, object>(ColorAttributes, attribute => range.GetAttributeValue(attribute));
        }
    }

    /// <summary>
    /// The IParagraphSelection for one field: selects within a paragraph and
    /// reads the selection back through the source.
    /// </summary>
    private sealed class FieldParagraphSelection : IParagraphSelection
    {
        private readonly UiaAccessibilitySource source;

        private readonly FieldIdentity field;

        public FieldParagraphSelection(UiaAccessibilitySource source, FieldIdentity field)
        {
            this.source = source;
            this.field = field;
        }

        /// <summary>
        /// Start and length are relative to paragraphText, not to the whole field.
        /// </summary>
        public bool Select(string paragraphText, int start, int length)
        {
            return source.SelectInParagraph(field, paragraphText, start, length);
        }

        public string SelectedText()
        {
            return source.SelectedText(field) ?? "";
        }
    }

    /// <summary>
    /// The IParagraphFormatting for one field: asks the source whether a
    /// span of a paragraph is uniformly formatted.
    /// </summary>
    private sealed class FieldParagraphFormatting : IParagraphFormatting
    {
        private readonly UiaAccessibilitySource source;

        private readonly FieldIdentity field;

        public FieldParagraphFormatting(UiaAccessibilitySource source, FieldIdentity field)
        {
            this.source = source;
            this.field = field;
        }

        public bool IsUniform(string paragraphText, int start, int length)
        {
            return source.IsUniformInParagraph(field, paragraphText, start, length);
        }
    }

    /// <summary>
    /// The ITextSelection for one field: selects text, reads the selection
    /// and the field's text through the source.
    /// </summary>
    private sealed class FieldSelection : ITextSelection
    {
        private readonly UiaAccessibilitySource source;

        private readonly FieldIdentity field;

        public FieldSelection(UiaAccessibilitySource source, FieldIdentity field)
        {
            this.source = source;
            this.field = field;
        }

        public bool Select(int start, int length, string fieldText)
        {
            // The source takes the field text before start and length, unlike this interface's
            // order.
            return source.SelectText(field, fieldText, start, length);
        }

        public string SelectedText()
        {
            return source.SelectedText(field) ?? "";
        }

        public string FieldText()
        {
            return source.FieldText(field);
        }
    }
}
