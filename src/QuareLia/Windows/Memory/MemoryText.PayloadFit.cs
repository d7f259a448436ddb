using System.Text;

namespace QuareLia.Windows.Memory;

internal static partial class MemoryText
{
    /// <summary>
    /// The rows to choose places from. Websites that are the same site under schemes, "www"
    /// and case are merged into one row. A place another place already covers is left out.
    /// Places never seen come first, ordered by name; the rest follow, most recently seen first.
    /// </summary>
    internal static List<ChooseRow> ChooseRows(IReadOnlyList<ChoosePlace> places)
    {
        // Covered is checked against the unmerged places, so a folded-away spelling can still
        // cover another place.
        var sites = SiteRows(places).Where(p => !Covered(p.Key, places)).ToList();
        // Scalar order, so the order does not depend on the machine's culture.
        var outside = Comparer<string>.Create(CompareScalars);
        // Unseen rows tie-break on the key after the name, so the order is fully determined.
        return sites.Where(p => p.LastSeen is null).OrderBy(p => Key(p.Name), outside).ThenBy(p => p.Key, outside)
            .Concat(sites.Where(p => p.LastSeen is not null).OrderByDescending(p => p.LastSeen!.Value).ThenBy(p => p.Key, outside))
            .Select(p => new ChooseRow(p.Key, p.Name, p.Excluded)).ToList();
    }
    private static List<ChoosePlace> SiteRows(IReadOnlyList<ChoosePlace> places)
    {
        var sites = new Dictionary<string, List<ChoosePlace>>(StringComparer.Ordinal);
        foreach (var p in places.Where(p => IsWebsite(p.Key)))
        {
            // The first four characters of a website key are dropped, and the rest is made bare.
            // Spellings that differ only by scheme, "www" or case then share one group key.
            var k = Bare(p.Key[4..]);
            if (!sites.TryGetValue(k, out var group)) sites[k] = group = [];
            group.Add(p);
        }
        var rows = new List<ChoosePlace>();
        foreach (var p in places)
        {
            if (!IsWebsite(p.Key)) { rows.Add(p); continue; } // an application is not a site
            // The group always exists, because the dictionary was filled from the same places with
            // the same IsWebsite test.
            var group = sites[Bare(p.Key[4..])];
            var chosen = group.FirstOrDefault(p => !p.Key[4..].StartsWith("www.", StringComparison.Ordinal)) ?? group[0];
            if (ReferenceEquals(p, chosen))
            {
                var seen = group.Where(p => p.LastSeen is not null).Select(p => p.LastSeen!.Value).ToList();
                // The merged row is excluded if any spelling is excluded. It takes the newest
                // LastSeen of the group, or null when no spelling was ever seen.
                rows.Add(p with { Excluded = group.Any(p => p.Excluded), LastSeen = seen.Count != 0 ? seen.Max() : null });
            }
            // else folded into the chosen spelling
        }
        return rows;
    }
    /// <summary>Are two places the same site? Exactly, or the same under schemes, <c>www</c> and case.</summary>
    internal static bool SameSite(string placeKey, string otherKey) =>
        placeKey == otherKey || IsWebsite(placeKey) && IsWebsite(otherKey) && Bare(placeKey[4..]) == Bare(otherKey[4..]);
    /// <summary>The distinct keys of a text's tokens, separators shorter than three scalars left out.</summary>
    internal static HashSet<string> ContentKeys(string text) =>
        Tokens(text).Where(t => t.Kind != TokenKind.Char || ScalarCount(t.Key) >= 3).Select(t => t.Key).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// The share of two texts' content keys they have in common, out of all keys of both;
    /// 0 when either text has none.
    /// </summary>
    internal static double Similarity(string a, string b)
    {
        var ka = ContentKeys(a);
        var kb = ContentKeys(b);
        if (ka.Count == 0 || kb.Count == 0) return 0;
        var shared = ka.Count(kb.Contains);
        // This is the overlap over the union. For example, 3 keys and 4 keys with 2 shared give 2
        // / (3 + 4 - 2) = 0.4.
        return (double)shared / (ka.Count + kb.Count - shared);
    }
    /// <summary>The best-scored indices, the later one first on ties, at most <paramref name="limit"/> of them, in index order.</summary>
    private static List<int> Ranked(IEnumerable<(double Score, int I)> scored, int limit) =>
        scored.OrderByDescending(s => s.Score).ThenByDescending(s => s.I).Take(Math.Max(0, limit)).Select(s => s.I)
            .OrderBy(i => i).ToList();
    /// <summary>
    /// Which examples to show, in index order. An example is left out when its expected text,
    /// or any of its lines, is already visible. The latest four are taken. The rest are filled
    /// up to eight by how alike their context is to <paramref name="latest"/>.
    /// </summary>
    internal static List<int> SelectExamples(IReadOnlyList<(string Context, string Expected)> pairs, string latest, IReadOnlySet<string> visible) =>
        SelectExamples(pairs, pairs.Select(p => Similarity(p.Context ?? "", latest)).ToList(), visible, minimum: 0);
    /// <summary>
    /// The same selection over scores given per example. An example filled in by score needs
    /// a positive score of at least <paramref name="minimum"/>.
    /// </summary>
    internal static List<int> SelectExamples(IReadOnlyList<(string Context, string Expected)> pairs, IReadOnlyList<double> scores,
        IReadOnlySet<string> visible, double minimum)
    {
        var candidates = Enumerable.Range(0, pairs.Count).Where(i =>
        {
            var key = Key(pairs[i].Expected);
            // An example whose expected text has an empty key is never shown. A single visible
            // line is enough to drop the whole example.
            return key.Length > 0 && !visible.Contains(key) && !pairs[i].Expected.Split('\n').Any(line => visible.Contains(Key(line)));
        }).ToList();
        // These are the four highest-index candidates, taken whatever their score. With fewer than
        // four candidates, all of them are taken.
        var chosen = candidates.Skip(Math.Max(0, candidates.Count - 4)).ToHashSet();
        // A score of zero is never filled in, even when minimum is 0.
        var comparable = candidates.Where(i => !chosen.Contains(i)).Select(i => (Score: scores[i], I: i)).Where(s => s.Score > 0 && s.Score >= minimum).ToList();
        // The score fill only adds up to eight in total. For example, 10 candidates give 4 latest
        // plus at most 4 by score.
        chosen.UnionWith(Ranked(comparable, limit: 8 - chosen.Count));
        return chosen.OrderBy(i => i).ToList();
    }
    /// <summary>The indices of up to <paramref name="limit"/> texts most like <paramref name="latest"/>.</summary>
    internal static List<int> SelectRelated(IReadOnlyList<string> texts, string latest, int limit, double minimum) =>
        SelectScored(texts.Select(t => Similarity(t, latest)).ToList(), limit, minimum);
    /// <summary>
    /// The indices of up to <paramref name="limit"/> positive scores of at least
    /// <paramref name="minimum"/>. The best scores are taken, the later one on ties, and the
    /// result is in index order.
    /// </summary>
    internal static List<int> SelectScored(IReadOnlyList<double> scores, int limit, double minimum) =>
        Ranked(Enumerable.Range(0, scores.Count).Select(i => (scores[i], i)).Where(s => s.Item1 > 0 && s.Item1 >= minimum), limit);
    /// <summary>
    /// The fit with its texts trimmed, instructions and expressions stripped, and empty
    /// expressions dropped.
    /// </summary>
    internal static Fit Trimmed(Fit input) => new()
    {
        Examples = input.Examples.Select(e => (Strip(e.Item1), e.Item2.Trim())).ToList(),
        Edits = input.Edits.Select(e => (e.Item1.Trim(), e.Item2.Trim())).ToList(),
        Expressions = input.Expressions.Select(Strip).Where(e => e.Length > 0).ToList(),
        OpenLoops = input.OpenLoops.Select(l => l with { Text = l.Text.Trim() }).ToList(),
        Earlier = input.Earlier.Select(e => e.Trim()).ToList(),
        UsualAnswers = input.UsualAnswers.Select(a => (a.Item1.Trim(), a.Item2.Trim())).ToList(),
    };
    /// <summary>What one piece of a trimmed fit costs against the budget, in <see cref="CharBudget"/> units.</summary>
    private static int Units(Fit t, (Piece Piece, int I) x) => x.Piece switch
    {
        Piece.Example => CharBudget(t.Examples[x.I].Item1, t.Examples[x.I].Item2),
        Piece.Edit => CharBudget(t.Edits[x.I].Item1, t.Edits[x.I].Item2),
        Piece.Expression => CharBudget(t.Expressions[x.I]),
        Piece.Loop => CharBudget(t.OpenLoops[x.I].Kind, t.OpenLoops[x.I].Text),
        Piece.Earlier => CharBudget(t.Earlier[x.I]),
        _ => CharBudget(t.UsualAnswers[x.I].Item1, t.UsualAnswers[x.I].Item2),
    };
    /// <summary>
    /// The pieces of a fit that fit together within <paramref name="budget"/> units, as
    /// indices into the trimmed input.
    /// </summary>
    internal static FitIndices FitPieces(Fit input, int budget = 1800)
    {
        var t = Trimmed(input);
        // Example indices run newest first, so Take(2) and Skip(2) split the newest two from the
        // rest.
        var examples = Enumerable.Range(0, t.Examples.Count).Reverse().ToList();
        // Highest priority first. The order is: the most recent edit, the two newest examples,
        // expressions, open loops, earlier results (newest first), usual answers, the remaining
        // examples, and then the older edits. A piece is kept whenever it still fits, so one
        // large piece does not shut out the smaller ones after it.
        List<(Piece, int)> priority = [];
        // Only the last edit gets top priority. The others come last.
        if (t.Edits.Count > 0) priority.Add((Piece.Edit, t.Edits.Count - 1));
        priority.AddRange(examples.Take(2).Select(i => (Piece.Example, i)));
        priority.AddRange(Enumerable.Range(0, t.Expressions.Count).Select(i => (Piece.Expression, i)));
        priority.AddRange(Enumerable.Range(0, t.OpenLoops.Count).Select(i => (Piece.Loop, i)));
        priority.AddRange(Enumerable.Range(0, t.Earlier.Count).Reverse().Select(i => (Piece.Earlier, i)));
        priority.AddRange(Enumerable.Range(0, t.UsualAnswers.Count).Select(i => (Piece.Answer, i)));
        priority.AddRange(examples.Skip(2).Select(i => (Piece.Example, i)));
        // The older edits run newest first and leave out the last one, which is already queued.
        priority.AddRange(Enumerable.Range(0, Math.Max(0, t.Edits.Count - 1)).Reverse().Select(i => (Piece.Edit, i)));
        var kept = new HashSet<(Piece Piece, int I)>();
        var spent = 0;
        foreach (var x in priority)
        {
            var units = Units(t, x);
            // The loop uses continue, not break, so later smaller pieces can still use the
            // remaining budget.
            if (spent + units > budget) continue;
            kept.Add(x);
            spent += units;
        }
        return new()
        {
            Examples = t.Examples.Select((_, i) => i).Where(i => kept.Contains((Piece.Example, i))).ToList(),
            Edits = t.Edits.Select((_, i) => i).Where(i => kept.Contains((Piece.Edit, i))).ToList(),
            Expressions = t.Expressions.Select((_, i) => i).Where(i => kept.Contains((Piece.Expression, i))).ToList(),
            OpenLoops = t.OpenLoops.Select((_, i) => i).Where(i => kept.Contains((Piece.Loop, i))).ToList(),
            Earlier = t.Earlier.Select((_, i) => i).Where(i => kept.Contains((Piece.Earlier, i))).ToList(),
            UsualAnswers = t.UsualAnswers.Select((_, i) => i).Where(i => kept.Contains((Piece.Answer, i))).ToList(),
        };
    }
    /// <summary>A budgeted fit's pieces — <see cref="FitPieces"/>, taken out of the trimmed input.</summary>
    internal static Fit FitPayload(Fit input, int budget = 1800)
    {
        // FitPieces trims the input again. Its indices match this trimmed copy because Trimmed
        // always gives the same lists for the same input.
        var t = Trimmed(input);
        var keep = FitPieces(input, budget);
        return new()
        {
            Examples = keep.Examples.Select(i => t.Examples[i]).ToList(),
            Edits = keep.Edits.Select(i => t.Edits[i]).ToList(),
            Expressions = keep.Expressions.Select(i => t.Expressions[i]).ToList(),
            OpenLoops = keep.OpenLoops.Select(i => t.OpenLoops[i]).ToList(),
            Earlier = keep.Earlier.Select(i => t.Earlier[i]).ToList(),
            UsualAnswers = keep.UsualAnswers.Select(i => t.UsualAnswers[i]).ToList(),
        };
    }
    private static bool IsAsciiDigit(Rune r) => r.Value is >= '0' and <= '9';
    /// <summary>
    /// The label of a bracketed placeholder such as <c>[NAME_1]</c>, or null when the token is
    /// not one. The label is made of uppercase ASCII letters, digits and underscores, and is
    /// followed by an underscore and a run of ASCII digits.
    /// </summary>
    internal static string? PlaceholderLabel(string token)
    {
        // Working on runes counts a surrogate pair as one scalar.
        var s = Runes(token);
        // Five is the shortest possible form: bracket, one label scalar, underscore, one digit,
        // bracket.
        if (s.Length < 5 || s[0].Value != '[' || s[^1].Value != ']') return null;
        var inner = s[1..^1];
        // The last underscore splits off the number, so a label may contain underscores. For
        // example, [A_B_2] has the label A_B.
        var sep = Array.FindLastIndex(inner, r => r.Value == '_');
        // A sep of 0 would leave an empty label, and -1 means there is no underscore. Both are
        // rejected.
        if (sep <= 0) return null;
        var digits = inner[(sep + 1)..];
        if (digits.Length == 0 || !digits.All(IsAsciiDigit)) return null;
        var label = inner[..sep];
        if (!label.All(r => r.Value is (>= 'A' and <= 'Z') || IsAsciiDigit(r) || r.Value == '_')) return null;
        return Join(label);
    }
    /// <summary>Each placeholder, by the scalar range it covers.</summary>
    private static List<(int Start, int End)> Placeholders(Rune[] s)
    {
        var found = new List<(int, int)>();
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i].Value != '[') continue;
            var close = Array.FindIndex(s, i + 1, r => r.Value == ']');
            // A close index of -1 means there is no closing bracket. When a '[' falls inside the
            // brackets, this one is skipped so that the inner '[' can start its own match.
            if (close <= i || s[(i + 1)..close].Any(r => r.Value == '[')) continue;
            if (PlaceholderLabel(Join(s[i..(close + 1)])) is null) continue;
            found.Add((i, close + 1));
            // The loop's own increment then resumes just after the closing bracket.
            i = close; // a placeholder never contains another
        }
        return found;
    }
    /// <summary>
    /// <paramref name="text"/> with every placeholder it contains replaced by its counterpart
    /// from <paramref name="replacements"/>, every other character untouched.
    /// </summary>
    private static string ReplaceTokens(string text, IReadOnlyDictionary<string, string> replacements)
    {
        var s = Runes(text);
        var result = new System.Text.StringBuilder();
        var at = 0;
        foreach (var (start, end) in Placeholders(s))
        {
            result.Append(Join(s[at..start]));
            var token = Join(s[start..end]);
            // A placeholder not in the map is kept as written.
            result.Append(replacements.TryGetValue(token, out var to) ? to : token);
            at = end;
        }
        result.Append(Join(s[at..]));
        return result.ToString();
    }
    private static List<string> SortedKeys(IReadOnlyDictionary<string, string> map) =>
        map.Keys.OrderBy(k => k, Comparer<string>.Create(CompareScalars)).ToList();
    /// <summary>Fits the placeholders of a restore map into those the session already uses.</summary>
    /// <returns>
    /// The fields and the combined map, with each placeholder replaced by one of three names.
    /// If an earlier placeholder of the same label already holds its text, it takes that name.
    /// Otherwise it keeps its own name. If that name already holds other text, it takes the
    /// first free number of its label instead.
    /// </returns>
    internal static (List<string> Fields, Dictionary<string, string> Winning) Renumber(
        IReadOnlyDictionary<string, string> previous, IReadOnlyList<string> fields, IReadOnlyDictionary<string, string> restore)
    {
        Dictionary<string, string> combined = new(previous, StringComparer.Ordinal);
        Dictionary<string, string> replacements = new(StringComparer.Ordinal);
        foreach (var token in SortedKeys(restore)) // scalar order, independent of culture
        {
            var text = restore[token];
            // A key that is not a placeholder is neither renamed nor added to the combined map.
            if (PlaceholderLabel(token) is not string label) continue;
            // Adoption needs both the same label and the same text. The sorted key order makes the
            // lowest matching name win.
            var adopted = SortedKeys(combined).FirstOrDefault(k => combined[k] == text && PlaceholderLabel(k) == label);
            var name = adopted ?? token;
            // The token keeps its own name when that name is free. For example, if previous holds
            // [NAME_1]=Ann and restore has [NAME_1]=Bob, the token becomes [NAME_2] when that name
            // is free.
            if (adopted is null && combined.ContainsKey(name))
            {
                var n = 1;
                while (combined.ContainsKey($"[{label}_{n}]")) n++;
                name = $"[{label}_{n}]";
            }
            replacements[token] = name;
            // Combined is updated inside the loop, so a later token with the same label and text
            // adopts this name rather than taking a new number.
            combined[name] = text;
        }
        // Every field is rewritten with the same map, so one placeholder gets the same new name in
        // all fields.
        return (fields.Select(f => ReplaceTokens(f, replacements)).ToList(), combined);
    }
}
