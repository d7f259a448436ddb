namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Reads the lines of text in a captured image; null when recognition is unavailable or fails.
/// </summary>
internal interface ITextRecognizer
{
    IReadOnlyList<RecognizedLine>? Recognize(BgraImage image);
}
