// Stands in for the product's server on this machine: the suggestion texts. No model runs here;
// each reply is computed from the request by plain rules, so a test can tell what it should be.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuareLia.Stubs.Backend;

/// <summary>Suggestion texts computed from the request: a correction mends doubled words, a lone
/// "i" and lowercase sentence starts; a completion continues the draft with words of its context;
/// a rephrase reorders or shortens; a proactive reply answers the last incoming message.</summary>
public static partial class Replies
{
    [GeneratedRegex(@"\b(\w+)\s+\1\b", RegexOptions.IgnoreCase)] private static partial Regex Doubled();
    [GeneratedRegex(@"(?<=^|\s)i(?=$|\s|'|[,.!?;:])")] private static partial Regex LoneI();
    [GeneratedRegex(@"(^\s*|[.!?]\s+)(\p{Ll})")] private static partial Regex SentenceStart();
    [GeneratedRegex(@"(?<=[.!?])\s+")] private static partial Regex SentenceBreak();
    [GeneratedRegex(@"\b(really|very|just|actually|basically|quite|simply|totally) ", RegexOptions.IgnoreCase)] private static partial Regex Filler();
    [GeneratedRegex(@"^[A-Z_]+$")] private static partial Regex Key();

    public static string Correct(string text)
    {
        string previous;
        do { previous = text; text = Doubled().Replace(text, "$1"); } while (text != previous);
        text = LoneI().Replace(text, "I");
        return SentenceStart().Replace(text, m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
    }

    /// <summary>Up to five words that follow the draft's last word where it occurs in the context
    /// (or the draft itself when there is none); from the context's start when it does not occur.</summary>
    public static string Complete(string draft, string? context, string? lastMessage)
    {
        var own = Words(draft);
        var source = Words(string.Join(' ', Messages(context).Select(m => m.Text).Append(lastMessage ?? "")));
        if (source.Count == 0) source = own;
        var at = own.Count == 0 ? -1 : source.FindIndex(w => string.Equals(w, own[^1], StringComparison.OrdinalIgnoreCase));
        var words = string.Join(' ', source.Skip(at >= 0 && at < source.Count - 1 ? at + 1 : 0).Take(5));
        return words.Length == 0 || draft.Length == 0 || char.IsWhiteSpace(draft[^1]) ? words : " " + words;
    }

    /// <summary>The corrected text, then by mode: shorter drops filler words (or the last sentence),
    /// formal spells contractions out, friendly contracts them, anything else moves the last sentence first.</summary>
    public static string Rephrase(string text, string? mode)
    {
        var corrected = Correct(text.Trim());
        var sentences = SentenceBreak().Split(corrected).Where(s => s.Length > 0).ToList();
        mode = (mode ?? "").ToLowerInvariant();
        if (mode.Contains("short"))
        {
            var shorter = Filler().Replace(corrected, "");
            return shorter != corrected || sentences.Count < 2 ? shorter : string.Join(' ', sentences[..^1]);
        }
        if (mode.Contains("formal"))
            return corrected.Replace("can't", "cannot").Replace("won't", "will not").Replace("n't", " not").Replace("I'm", "I am").Replace("it's", "it is");
        if (mode.Contains("friend"))
            return corrected.Replace("do not", "don't").Replace("I am", "I'm").Replace("it is", "it's").TrimEnd('.') + "!";
        if (sentences.Count > 1)
            return string.Join(' ', sentences[^1..].Concat(sentences[..^1]));
        return Filler().Replace(corrected, "");
    }

    /// <summary>Two variants in the envelope the app parses (<c>[{text,tag},{text,tag}]</c>),
    /// built from the last incoming message and its sender; empty when there is no message.</summary>
    public static string Proactive(string? context, string? lastMessage, string? replyTarget)
    {
        var incoming = Messages(context).LastOrDefault(m => m.Sender != "[USER]");
        var message = (lastMessage ?? incoming.Text ?? "").Trim();
        var name = (replyTarget ?? incoming.Sender)?.Split(' ')[0];
        var topic = string.Join(' ', Words(message).Take(6));
        if (topic.Length == 0) return "";
        var to = string.IsNullOrEmpty(name) ? "" : ", " + name;
        (string, string, string, string) variants = message.EndsWith('?')
            ? ($"Yes{to}! About \"{topic}\": that works for me.", "yes", $"Not yet{to}. About \"{topic}\": let me check first.", "not-yet")
            : ($"Thanks{to}! \"{topic}\" sounds good.", "thanks", $"Got it{to}, I'll look at \"{topic}\".", "ack");
        return JsonSerializer.Serialize(new[]
        {
            new { text = variants.Item1, tag = variants.Item2 },
            new { text = variants.Item3, tag = variants.Item4 },
        });
    }

    internal static List<string> Words(string? text)
        => [.. (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim('"', '(', ')', ',', ';', ':')).Where(w => w.Length > 0)];

    /// <summary>The <c>sender|text</c> lines of the app's transcript, without its header and
    /// <c>KEY|value</c> lines (<c>SENDER|MESSAGE</c>, <c>REPLY_TARGET|</c>, <c>IS_GROUP|</c>, …).</summary>
    internal static IEnumerable<(string? Sender, string? Text)> Messages(string? context)
    {
        foreach (var line in (context ?? "").Split('\n'))
        {
            var bar = line.IndexOf('|');
            if (bar <= 0 || Key().IsMatch(line[..bar])) continue;
            yield return (line[..bar].Trim(), line[(bar + 1)..].Trim());
        }
    }
}
