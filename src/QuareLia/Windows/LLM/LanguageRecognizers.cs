/*
 * Adapts the embedded LanguageModel to ILanguageRecognizer. Recognize returns LanguageReading.None
 * when the model finds no language, and otherwise a reading holding the one language with its
 * calibrated probability.
 */
namespace QuareLia.Windows.LLM;

internal static class LanguageRecognizers
{
    internal static ILanguageRecognizer Default { get; } = new ModelLanguageRecognizer(LanguageModel.Embedded);
}

internal sealed class ModelLanguageRecognizer : ILanguageRecognizer
{
    private readonly LanguageModel _model;

    public ModelLanguageRecognizer(LanguageModel model) => _model = model;

    public LanguageReading Recognize(string text)
    {
        var (language, probability) = _model.Classify(text);
        return language == null ? LanguageReading.None : new LanguageReading(language, new Dictionary<string, double> { [language] = probability });
    }
}
