/*
 * Builds the memory payload given to the model for one person, plus a record of which stored items
 * went into it. Build copies the source into a MemoryText.Fit, trims it to a budget of 1800, and
 * maps the indices of the surviving pieces back to message and suggestion ids. A style profile
 * read from the person's own texts and the user's card make up the relationship card. Sections
 * with nothing in them become null, and a payload with nothing at all gives null. MemoryUsed
 * round-trips through JSON with the web defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuareLia.Windows.Memory;

// Which stored messages and suggestions went into one payload, and what else it carried.
internal sealed record MemoryUsed(
    IReadOnlyList<long> Messages,
    IReadOnlyList<long> Suggestions,
    long? Person,
    int Expressions,
    bool Relationship)
{
    /// <summary>
    /// Person is not checked, so a record naming a person but holding nothing else still counts as
    /// empty.
    /// </summary>
    internal bool IsEmpty => Messages.Count == 0 && Suggestions.Count == 0
                          && Expressions == 0 && !Relationship;

    private static readonly System.Text.Json.JsonSerializerOptions Options =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    internal string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Options);

    internal static MemoryUsed? FromJson(string? json)
    {
        // Null or empty input returns null without calling the serializer.
        if (string.IsNullOrEmpty(json)) return null;
        // Malformed JSON is caught and read as null, the same result as absent input.
        try { return System.Text.Json.JsonSerializer.Deserialize<MemoryUsed>(json, Options); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

internal static class MemoryPayloadBuilder
{
    // What the model is given: one person's history, already cut to fit.
    internal static (MemoryPayload Payload, MemoryUsed Used)? Build(MemoryPayloadSource source, string language)
    {
        var fit = new MemoryText.Fit
        {
            Examples = source.Examples.Select(p => (p.Incoming, p.Reply)).ToList(),
            Edits = source.Edits.Select(e => (e.Suggested, e.Sent)).ToList(),
            Expressions = source.Expressions.ToList(),
            OpenLoops = source.OpenLoops.Select(l => new MemoryText.Loop(l.Kind, l.Text, l.AgeDays)).ToList(),
            Earlier = source.Earlier.Select(l => l.Text).ToList(),
            UsualAnswers = source.UsualAnswers.Select(a => (a.Incoming ?? "", a.Reply)).ToList(),
        };
        // Both calls get the same fit and the same 1800 budget. The texts below come from fitted,
        // while the ids come from the indices in chosen.
        var fitted = MemoryText.FitPayload(fit, 1800);
        var chosen = MemoryText.FitPieces(fit, 1800);

        var messages = new List<long>();
        var suggestions = new List<long>();
        // Which pieces survived the fit, so the record names exactly what was given.
        messages.AddRange(chosen.Examples.SelectMany(i => source.Examples[i].MessageIds));
        // Each chosen edit gives exactly one suggestion id. Examples and usual answers can each
        // add several message ids through SelectMany.
        suggestions.AddRange(chosen.Edits.Select(i => source.Edits[i].SuggestionId));
        messages.AddRange(chosen.OpenLoops.Select(i => source.OpenLoops[i].MessageId));
        messages.AddRange(chosen.UsualAnswers.SelectMany(i => source.UsualAnswers[i].MessageIds));
        messages.AddRange(chosen.Earlier.Select(i => source.Earlier[i].MessageId));

        // The style read off what the person has really sent.
        var profile = MemoryText.Style(source.OwnTexts);
        // Null values are filtered out before PersonCard, so the emoji key is left out entirely
        // when Style returns no profile.
        var raw = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["language"] = language,
            ["emoji"] = profile.HasValue ? profile.Value.Emoji : null,
        };
        var card = MemoryText.PersonCard(
            raw.Where(p => p.Value is not null)
               .ToDictionary(p => p.Key, p => p.Value!, StringComparer.Ordinal),
            source.UserCard);
        // Keys missing from the card become null through GetValueOrDefault.
        var cardPart = new MemoryPayload.Card(
            card.GetValueOrDefault("language"), card.GetValueOrDefault("emoji"),
            card.GetValueOrDefault("instructions"), card.GetValueOrDefault("diacritics"));

        // An empty section is passed as null rather than as an empty list.
        var payload = new MemoryPayload(
            Examples: fitted.Examples.Count > 0
                ? fitted.Examples.Select(e => new MemoryPayload.Example(e.Item1, e.Item2)).ToList() : null,
            Edits: fitted.Edits.Count > 0
                ? fitted.Edits.Select(e => new MemoryPayload.Edit(e.Item1, e.Item2)).ToList() : null,
            Expressions: fitted.Expressions.Count > 0 ? fitted.Expressions : null,
            Relationship: cardPart.IsEmpty ? null : cardPart,
            OpenLoops: fitted.OpenLoops.Count > 0
                ? fitted.OpenLoops.Select(l => new MemoryPayload.OpenLoop(l.Kind, l.Text, l.AgeDays)).ToList() : null,
            UsualAnswers: fitted.UsualAnswers.Count > 0
                ? fitted.UsualAnswers.Select(a => new MemoryPayload.UsualAnswer(a.Item1, a.Item2)).ToList() : null,
            Earlier: fitted.Earlier.Count > 0 ? fitted.Earlier : null);

        if (payload.IsEmpty) return null;
        // The Expressions count comes from fitted, so it counts only what survived the trim.
        // Relationship is true only when the card part carries something.
        return (payload, new MemoryUsed(messages, suggestions, source.PersonId,
                                         fitted.Expressions.Count, !cardPart.IsEmpty));
    }
}
