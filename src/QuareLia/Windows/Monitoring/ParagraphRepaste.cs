/*
 * Hands ParagraphSelectPaste.Apply the Win32 clipboard, synthesized keys and Thread.Sleep as its
 * wait, passing the final text, selection, field reader and token through unchanged.
 */
namespace QuareLia.Windows.Monitoring;

internal sealed class ParagraphRepaste : IParagraphRepaste
{
    public EditOutcome Apply(string finalText, ParagraphSelectPaste.Selection selection, Func<string> readField, CancellationToken token) =>
        ParagraphSelectPaste.Apply(
            finalText,
            selection,
            new Win32Clipboard(),
            new SynthesizedKeys(),
            readField,
            Thread.Sleep,
            token);
}
