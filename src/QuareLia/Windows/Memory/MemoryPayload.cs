using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuareLia.Windows.Memory;

/// <summary>
/// What auto-personalisation extracted from one person's own sent replies: facts
/// that shape how the language model rewrites for that person.
///
/// This record travels to the local daemon, so the property names and nullability
/// are part of the daemon's contract.
///
/// Every string is passed through PII masking before it travels. Masking happens
/// exactly once, at the egress seam, and there's deliberately no path around it.
/// </summary>
internal sealed record MemoryPayload(
    IReadOnlyList<MemoryPayload.Example>? Examples = null,
    IReadOnlyList<MemoryPayload.Edit>? Edits = null,
    IReadOnlyList<string>? Expressions = null,
    MemoryPayload.Card? Relationship = null,
    IReadOnlyList<MemoryPayload.OpenLoop>? OpenLoops = null,
    IReadOnlyList<MemoryPayload.UsualAnswer>? UsualAnswers = null,
    IReadOnlyList<string>? Earlier = null)
{
    /// <summary>One incoming message to the reply the person wrote back.</summary>
    internal sealed record Example(string? Incoming, string Reply);

    /// <summary>A suggestion the person changed before it was sent.</summary>
    internal sealed record Edit(string Suggested, string Sent);

    /// <summary>Things the person says about this relationship, as written.</summary>
    internal sealed record Card(
        string? Language = null,
        string? Emoji = null,
        string? Instructions = null,
        string? Diacritics = null)
    {
        /// <summary>True when the card holds nothing at all.</summary>
        [JsonIgnore]
        internal bool IsEmpty =>
            Language is null && Emoji is null && Instructions is null && Diacritics is null;
    }

    /// <summary>
    /// A thread left open, with what kind of loop it is, its text and how many
    /// days it has been open.
    /// </summary>
    internal sealed record OpenLoop(string Kind, string Text, int AgeDays);

    /// <summary>
    /// A question the person answers with the same line more than once. The line
    /// and the question both travel masked, as everything in this payload does.
    /// </summary>
    internal sealed record UsualAnswer(string Question, string Answer);

    /// <summary>True when nothing was extracted and there is nothing to send.</summary>
    [JsonIgnore]
    internal bool IsEmpty =>
        (Examples?.Count ?? 0) == 0 &&
        (Edits?.Count ?? 0) == 0 &&
        (Expressions?.Count ?? 0) == 0 &&
        (Relationship?.IsEmpty ?? true) &&
        (OpenLoops?.Count ?? 0) == 0 &&
        (UsualAnswers?.Count ?? 0) == 0 &&
        (Earlier?.Count ?? 0) == 0;

    /// <summary>
    /// Every string in the payload, in a fixed order and tagged for masking.
    /// Replacing takes the masked strings back in the same order, so this list is
    /// the whole surface that masking touches: a string added to the payload must
    /// be added both here and in Replacing().
    ///
    /// The flag decides which detector set runs: the person's own lines take the
    /// strict set, lines written by others the default one.
    /// </summary>
    internal List<(string Text, bool Strict)> Maskable()
    {
        var items = new List<(string, bool)>();
        foreach (var e in Examples ?? [])
        {
            if (e.Incoming is not null) items.Add((e.Incoming, false));
            // The person's own reply is no more free of identifiers than anything else in
            // this payload, and is what ships as an example of their replies, so it takes
            // the strict set (RE-01).
            items.Add((e.Reply, true));
        }
        foreach (var e in Edits ?? [])
        {
            // Both sides of an edit are taken as the person's own lines and use the strict set.
            items.Add((e.Suggested, true));
            items.Add((e.Sent, true));
        }
        foreach (var expression in Expressions ?? [])
            items.Add((expression, true));
        foreach (var loop in OpenLoops ?? [])
            items.Add((loop.Text, loop.Kind == "promise"));
        foreach (var answer in UsualAnswers ?? [])
        {
            // The question is a line from a thread and takes the default set. The
            // answer is the person's own line and takes the strict set: a phone number
            // the person typed reads as a number, and a missed number ships it (RE-01).
            items.Add((answer.Question, false));
            items.Add((answer.Answer, true));
        }
        foreach (var line in Earlier ?? [])
        {
            // The person's own lines carry the "[USER]|" prefix and take the strict
            // set, the others the default one.
            items.Add((line, line.StartsWith("[USER]|", StringComparison.Ordinal)));
        }
        // Language, Emoji and Diacritics are never listed, so they travel unmasked; Instructions
        // is the only card field masked.
        if (Relationship?.Instructions is { } text) items.Add((text, true));
        return items;
    }

    /// <summary>
    /// A copy with every string replaced, in the order Maskable returns them.
    /// </summary>
    internal MemoryPayload Replacing(IReadOnlyList<string> texts)
    {
        // Comparing against a fresh Maskable count catches a masker that dropped or merged items
        // before any of them is assigned to the wrong field.
        if (texts.Count != Maskable().Count)
            throw new ArgumentException("memory: masked text count changed", nameof(texts));
        var i = 0;

        // Next advances a single shared index, so the order of the statements below must mirror
        // Maskable exactly; the count check above rejects a length mismatch but not a reordering.
        string Next() => texts[i++];

        // Incoming is consumed only when it was listed, matching the null check in Maskable; the
        // reply is always consumed.
        var examples = Examples?.Select(e => new Example(
            e.Incoming is null ? null : Next(),
            Next()))
            .ToList();
        var edits = Edits?.Select(e => new Edit(Next(), Next()))
            .ToList();
        var expressions = Expressions?.Select(_ => Next()).ToList();
        // The with-expression keeps Kind and AgeDays as they were, so only the text changes.
        var openLoops = OpenLoops?.Select(l => l with { Text = Next() }).ToList();
        var usualAnswers = UsualAnswers?.Select(a => new UsualAnswer(Next(), Next()))
            .ToList();
        var earlier = Earlier?.Select(_ => Next()).ToList();
        // Relationship instructions come last in Maskable, so they must be read last here as well;
        // moving this step would hand them another item's masked text.
        var relationship = Relationship?.Instructions is null
            ? Relationship
            : Relationship with { Instructions = Next() };
        // Lists that were null stay null, because the Select calls are null-conditional, so absent
        // sections stay absent in the copy.
        return this with
        {
            Examples = examples,
            Edits = edits,
            Expressions = expressions,
            OpenLoops = openLoops,
            UsualAnswers = usualAnswers,
            Earlier = earlier,
            Relationship = relationship,
        };
    }

    /// <summary>
    /// A short digest of the payload: the first eight bytes of a SHA-256 over its
    /// JSON, as lowercase hex. It tells one set of facts from another.
    /// </summary>
    internal string Fingerprint()
    {
        // The digest follows the serialized form, so any change to the options or property names
        // changes every fingerprint, while null members leave it unchanged because they are not
        // written.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Json)));
        // Eight bytes give sixteen lowercase hex characters, for example 0x0A becomes "0a".
        return Convert.ToHexString(bytes[..8]).ToLowerInvariant();
    }

    /// <summary>
    /// The web defaults write property names in camelCase, so the daemon sees "openLoops" rather
    /// than "OpenLoops".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // Null members mean "nothing was extracted" and must not travel: the
        // daemon reads an absent field as that.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
