namespace QuareLia.Windows.LLM;

/// <summary>
/// Reads the language of a text: the dominant language code and the scored hypotheses.
/// </summary>
internal interface ILanguageRecognizer
{
    LanguageReading Recognize(string text);
}
