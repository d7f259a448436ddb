/*
 * Chooses a language name for a draft or a chat context, using an ILanguageRecognizer and a
 * code-to-name table embedded as JSON. FromDraft trusts the draft's top guess only when it is
 * confident enough and at least ten characters long. Otherwise it falls back to
 * DetectLanguageWeightedToRecent, which strips sender prefixes and then tries the newest message,
 * the newest three, and finally the whole context. Each of those goes through DetectLanguage,
 * which removes links and hashtags and accepts only a dominant language scoring at least
 * MinLanguageConfidence.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuareLia.Windows.LLM;

internal sealed class LanguageDecision
{
    /// <summary>
    /// LanguageModel.Calibrated maps each group's Bar8 onto this value, so it is the shared
    /// acceptance bar for calibrated scores.
    /// </summary>
    internal const double MinLanguageConfidence = 0.8;
    internal const double CorrectionDraftConfidence = 0.8;
    internal const double CompletionDraftConfidence = 0.9;
    private const int MinimumCharacters = 10;

    private static readonly Regex Links = new("https?://\\S+", RegexOptions.CultureInvariant);
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Names = new(LoadNames);
    private const int MinReliableWindowWords = 4;

    private readonly ILanguageRecognizer _recognizer;

    public LanguageDecision(ILanguageRecognizer recognizer) => _recognizer = recognizer;

    internal string FromDraft(string draft, double threshold, string context, string phase)
    {
        // Both gates must pass, so with threshold 0.9 a 0.95 guess on an 8-character draft still
        // falls back to context. A confident code missing from the name table returns null here
        // instead of the context guess.
        var top = _recognizer.Recognize(draft).Top;double confidence=top?.Score??0;int characters=SwiftText.Count(draft);if(confidence>=threshold&&characters>=MinimumCharacters){var language=top is not {} decisive?null:Name(decisive.Language);DebugLog.Suggestions(()=>$"{phase}: language from draft {confidence:0.00} -> {language??"unknown"} ({characters} chars)");return language;}
        var fromContext=DetectLanguageWeightedToRecent(context);
        DebugLog.Suggestions(()=>$"{phase}: draft confidence {confidence:0.00} ({(top is {} start?Name(start.Language)??start.Language:"none")}, {characters} chars), using context -> {fromContext??"none"}");
        return fromContext;
    }

    internal string? DetectLanguage(string text)
    {
        var cleaned = SwiftText.TrimmingWhitespacesAndNewlines(WithoutHashtags(Links.Replace(text, "")));
        if (SwiftText.Count(cleaned) < MinimumCharacters) return null;
        var reading=_recognizer.Recognize(cleaned);
        if (reading.Dominant is not {} dominant) return null;
        // Written as !(score >= ...) so that a NaN score is rejected too.
        if (!reading.Hypotheses.TryGetValue(dominant,out var score)||!(score>=MinLanguageConfidence)) return null;
        return Name(dominant);
    }

    internal string? DetectLanguageWeightedToRecent(string context)
    {
        var messages = SwiftText.ComponentsSeparatedByNewlines(CleanContextForLanguageDetection(context)).Where(m => m.Length > 0).ToArray();
        foreach (var tailSize in new[] { 1, 3 })
        {
            // Skips a window that would cover every message, because the final whole-context call
            // handles that case. With two messages, only the 1-message window runs.
            if (messages.Length <= tailSize) continue;
            var recent = string.Join("\n", messages[^tailSize..]);
            // A window with fewer than four words of two or more letters is skipped as too short,
            // rather than ending the search with null.
            if (WordTokens(recent).Count < MinReliableWindowWords) continue;
            if (DetectLanguage(recent) is { } language) return language;
        }
        return DetectLanguage(string.Join("\n", messages));
    }
    private static List<string> WordTokens(string text) => SwiftText.SplitWhere(text, c => !SwiftText.IsLetter(c)).Where(t => SwiftText.Count(t) >= 2).ToList();

    internal static string CleanContextForLanguageDetection(string context)
    {
        // Drops blank lines and the SENDER|MESSAGE header, and keeps the text after the first '|',
        // so "user| hola" gives "hola". Lines without '|' are kept whole, and lines whose message
        // part is empty are dropped.
        var messages = new List<string>();foreach(var rawLine in SwiftText.ComponentsSeparatedByNewlines(context)){var line=SwiftText.TrimmingWhitespacesAndNewlines(rawLine);if(line.Length==0||SwiftText.CanonicallyEqual(line,"SENDER|MESSAGE")){continue;}var separator=SwiftText.IndexOfCharacter(line,'|');if(separator<0){messages.Add(line);}else{var message=SwiftText.TrimmingWhitespaces(line.Substring(separator+1));if(message.Length>0)messages.Add(message);}}
        return string.Join("\n",messages);
    }

    internal static string? Name(string code) => Names.Value.TryGetValue(code, out var name) ? name : null;
    internal static IEnumerable<string> Codes => Names.Value.Keys;

    internal static string WithoutHashtags(string text)
    {
        // Removes '#' together with the run of word characters after it, so "#tag text" becomes "
        // text". A '#' not followed by a word character, as in "# x", is kept.
        if (!text.Contains('#', StringComparison.Ordinal)) return text;
        var output=new System.Text.StringBuilder(text.Length);int index=0;while(index<text.Length){if(text[index]=='#'){int cursor=index+1;while(cursor<text.Length){var (code,width)=IcuRegexSemantics.CodePointAt(text,cursor);if(!IcuRegexSemantics.IsWordCharacter(code))break;cursor+=width;}if(cursor>index+1){index=cursor;continue;}}output.Append(text[index]);index++;}return output.ToString();
    }

    private static IReadOnlyDictionary<string, string> LoadNames()
    {
        using var stream = typeof(LanguageDecision).Assembly.GetManifestResourceStream("QuareLia.NLLanguageNames.json") ?? throw new InvalidOperationException("The language name table is not embedded.");
        using var document = JsonDocument.Parse(stream);
        // Non-string JSON values map to null, so Name returns null for those codes just as for
        // unknown ones.
        return document.RootElement.EnumerateObject().ToDictionary(entry => entry.Name, entry => entry.Value.ValueKind == JsonValueKind.String ? entry.Value.GetString() : null, StringComparer.Ordinal)!;
    }
}
