using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using QuareLia.Windows;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Memory;

/// <summary>
/// Text rules for chat memory: normalised keys for turns and pages, tokens,
/// and how a new reading of a chat's visible turns joins the stored ones.
///
/// Readings overlap, so the next one usually repeats some recent turns. A
/// join needs enough shared turns, or one long enough shared turn, to be
/// sure the overlap is real. Where the two differ, each row is marked as
/// matched, edited, deleted, or read under another sender, and every change
/// must be anchored by exact matches beside it.
///
/// The text itself is the identity of a turn.
/// </summary>
internal static partial class MemoryText
{
    /// <summary>Tolerance when comparing the edges of two field places.</summary>
    internal const double FieldSlack = 2.0;

    /// <summary>
    /// Separates sender from text inside a turn key. Unit separator: a bubble
    /// would need a control character to forge a key.
    /// </summary>
    internal const string Unit = "\u001F";

    /// <summary>Tracking parameters stripped before comparing page addresses.</summary>
    private static readonly HashSet<string> Tracking = new()
    {
        "fbclid", "gclid", "mc_cid", "mc_eid", "yclid"
    };

    /// <summary>
    /// Emoji codepoint ranges. A pictograph with its joiners and skin tone,
    /// and a pair of regional indicators, make one token.
    /// </summary>
    private static readonly (int Low, int High)[] EmojiRanges =
    [
        (0x00A9, 0x00AA), (0x00AE, 0x00AF), (0x203C, 0x203D), (0x2049, 0x2049),
        (0x20E3, 0x20E3), (0x2122, 0x2122), (0x2139, 0x2139), (0x2194, 0x21AA),
        (0x231A, 0x27BF), (0x2934, 0x2935), (0x2B05, 0x2B55), (0x3030, 0x3030),
        (0x303D, 0x303D), (0x1F000, 0x1FAFF), (0x1FC00, 0x1FFFD)
    ];

    /// <summary>Joining characters: zero-width, variation selectors, tags.</summary>
    private static readonly HashSet<int> EmojiJoiners =
    [
        0x00200B, 0x00200C, 0x00200D, 0x002060, 0x00FE0E, 0x00FE0F,
        0x0E0020, 0x0E0021, 0x0E0022, 0x0E0023, 0x0E0024, 0x0E0025, 0x0E0026,
        0x0E0027, 0x0E0028, 0x0E0029, 0x0E002A, 0x0E002B, 0x0E002C, 0x0E002D,
        0x0E002E, 0x0E002F, 0x0E003A, 0x0E003B, 0x0E003C, 0x0E003D, 0x0E003E,
        0x0E003F, 0x0E0040, 0x0E0041, 0x0E0042, 0x0E0043, 0x0E0044, 0x0E0045,
        0x0E0046, 0x0E0047, 0x0E0048, 0x0E0049, 0x0E004A, 0x0E004B, 0x0E004C,
        0x0E004D, 0x0E004E, 0x0E004F, 0x0E005A, 0x0E005B, 0x0E005C, 0x0E005D,
        0x0E005E, 0x0E005F, 0x0E007A, 0x0E007B, 0x0E007C, 0x0E007D, 0x0E007E
    ];

    /// <summary>
    /// Codepoints that form a token of their own, together with any
    /// nonspacing marks that follow them.
    /// </summary>
    private static readonly (int Low, int High)[] NoSpaceRanges =
    [
        (0x3002, 0x3002), (0x3011, 0x3011), (0x3013, 0x3013), (0x30FB, 0x30FB),
        (0xFF01, 0xFF0C), (0xFF0E, 0xFF1B), (0xFF1F, 0xFF1F), (0xFF5E, 0xFF5E)
    ];

    /// <summary>
    /// Starts the text of a forgotten turn. A reading never replaces such a turn.
    /// </summary>
    internal const string ForgottenPrefix = "forgotten:";

    /// <summary>Sender of the user's own turns.</summary>
    private static readonly string UserSender = MemoryValues.YouSender;

    /// <summary>Consecutive turns a reading needs to identify a chat.</summary>
    internal const int RepairRun = 3;

    /// <summary>Characters those consecutive turns must hold together.</summary>
    internal const int RepairCharacters = 40;

    /// <summary>Chat address rules per service.</summary>
    private static readonly (MemoryChatAddressData.Service, Regex, (int Depth, Regex Segment, ChatKind Kind)[])[] ChatAddressRules =
    [
        (MemoryChatAddressData.LinkedInService,
            new Regex(@"^/in/[^/]+/overlay/(?:messaging|message|reader-chat)/?$", RegexOptions.IgnoreCase),
            [(1, new Regex(@"^thread/([^/]+)$", RegexOptions.IgnoreCase), ChatKind.OneToOne)]),
        (MemoryChatAddressData.WhatsAppService,
            new Regex(@"^/$", RegexOptions.IgnoreCase),
            [(0, new Regex(@"^chat/([^/]+)$", RegexOptions.IgnoreCase), ChatKind.OneToOne)]),
        (MemoryChatAddressData.WeChatService,
            new Regex(@"^/(?!$).+$", RegexOptions.IgnoreCase),
            [(0, new Regex(@"^[^/]+$", RegexOptions.IgnoreCase), ChatKind.OneToOne)]),
    ];

    /// <summary>Sender names treated as placeholders.</summary>
    internal static readonly string[] PlaceholderSenders =
        [
            "admin", "administrator", "bot", "chatgpt", "claude", "copilot",
            "gemini", "llm", "me", "moderator", "operator", "support", "you"
        ];

    /// <summary>Fewest digits in a phone number.</summary>
    internal const int PhoneDigitsMinimum = 7;

    internal const double GapConfirmSeconds = 5;

    /// <summary>Characters a turn's text needs to stand alone as an anchor.</summary>
    internal const int StandTurnCharacters = 12;

    internal static readonly string[] KindSources = [PersonSource.Contact, PersonSource.Detected, PersonSource.Automatic];

    /// <summary>The two spellings of a chat's kind, in the remote record.</summary>
    internal const string DirectChat = "direct";
    internal const string GroupChat = "group";

    internal static readonly string[] ListingReasons = [Capture.AppleEvent, Capture.AppleScript, Capture.PowerShell];
    internal const string ListedReason = "listed";

    internal static readonly string[] ChatRecordKeys =
        ["name", "kind", "addresses", "aliases", "version", "waitingIndex"];

    internal const double EditedOverlap = 0.3;

    internal const int ContainsMinimum = 12;

    internal const int MinPersonMessages = 10;
    internal const int MinOtherMessages = 10;
    internal const int MinCount = 3;
    internal const int MinSharePercent = 3;
    internal const double MinLift = 2.0;
    internal const int TopExpressions = 40;
    internal const double Subsumed = 1.25;
    internal const int MaxWordGram = 4;
    internal const int MaxCharGram = 6;
    internal const int ExpressionRefreshStep = 10;
    internal const int ExpressionRefreshDays = 30;
    internal const int ExpressionWindowDays = 183;

    /// <summary>Punctuation that keeps a word whole when a word character follows: apostrophes, hyphens, the middle dot.</summary>
    private static readonly HashSet<int> WordJoiners = [0x0027, 0x002D, 0x00B7, 0x2010, 0x2011, 0x2019];

    internal const int MinStyleMessages = 5;

    /// <summary>A person card's fields; language comes before diacritics, which depend on it.</summary>
    internal static readonly string[] CardFields = ["language", "emoji", "diacritics", "instructions"];

    /// <summary>The choices of the fields picked from a list; language and instructions are free text.</summary>
    internal static readonly IReadOnlyDictionary<string, string[]> CardChoices = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["emoji"] = ["often", "rarely", "never"],
        ["diacritics"] = ["none"],
    };

    internal const int LanguageLimit = 40;
    internal const int InstructionsLimit = 300;

    /// <summary>Fields only the user sets: nothing is learned for them.</summary>
    internal static readonly HashSet<string> UserOnlyFields = new(StringComparer.Ordinal) { "diacritics", "instructions" };

    /// <summary>What each language whose writers often leave them out calls its diacritics.</summary>
    internal static readonly IReadOnlyDictionary<string, string> DiacriticsLabels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Catalan"] = "Accents", ["Croatian"] = "Diacritics", ["Czech"] = "Diacritics", ["French"] = "Accents",
        ["German"] = "Umlauts", ["Hungarian"] = "Accents", ["Icelandic"] = "Accents", ["Polish"] = "Diacritics",
        ["Portuguese"] = "Accents", ["Romanian"] = "Diacritics", ["Slovak"] = "Diacritics", ["Spanish"] = "Accents",
        ["Turkish"] = "Diacritics", ["Vietnamese"] = "Tone marks",
    };

    /// <summary>The fields a card's summary names, in order.</summary>
    internal static readonly string[] SummaryOrder = ["language", "emoji", "diacritics"];

    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> SummaryWords =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["emoji"] = Words(("often", "lots of emoji"), ("rarely", "few emoji"), ("never", "no emoji")),
        };

    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ChoiceLabels =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["emoji"] = Words(("often", "Often"), ("rarely", "Rarely"), ("never", "Never")),
            ["diacritics"] = Words(("none", "Leave out")),
        };

    internal const string SummarySeparator = " · ";
    internal const string NotSet = "Not set";

    /// <summary>What a field's picker shows when nothing is set or learned, where "Not set" would mislead.</summary>
    internal static readonly IReadOnlyDictionary<string, string> CardDefaults = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["diacritics"] = "Keep",
    };

    internal const int FieldLimit = 400;
    internal const int LoopLimit = 300;
    internal const int ExpressionLimit = 60;
    internal const int NewestExamples = 4;
    internal const int MaxExamples = 8;
    internal const int MaxEdits = 3;
    internal const int MaxExpressions = 12;
    internal const int MaxLoops = 3;
    internal const int MaxAnswers = 2;
    internal const int MaxEarlier = 4;
    internal const int PayloadBudget = 1800;
    internal const int MaskSeparator = 5;
    internal const double EarlierSimilarity = 0.1;
    internal const double AnswerSimilarity = 0.4;
    internal const int OwnMinChars = 20;
    internal const int OwnMinCount = 3;
    internal const int OwnMinTyped = 4;

    internal static bool FieldContinues(MemoryFieldPlace? previous, MemoryFieldPlace? current)
    {
        // FieldSlack lets edges differ by up to 2 either way; for example X values of 100 and
        // 101.5 count as the same.
        bool near(double value, double expected) => Math.Abs(value - expected) <= FieldSlack;

        if (previous is not { } a || current is not { } b || !string.Equals(a.Role, b.Role, StringComparison.Ordinal))
        {
            return false;
        }

        // Same column and width, and the same top or bottom edge: one field.
        if (!near(a.X, b.X) || !near(a.Width, b.Width))
        {
            return false;
        }

        return near(a.Y, b.Y) || near(a.Bottom, b.Bottom);
    }

    internal static bool IsSpace(Rune rune) => Rune.GetUnicodeCategory(rune) is UnicodeCategory.SpaceSeparator or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
        || rune.Value is 9 or 10 or 11 or 12 or 13 or 0x85;

    internal static Rune[] Runes(string text) => text.EnumerateRunes().ToArray();

    internal static string Join(IEnumerable<Rune> runes)
    {
        var builder = new StringBuilder();
        foreach (var rune in runes)
        {
            builder.Append(rune.ToString());
        }

        return builder.ToString();
    }

    internal static string Key(string text)
    {
        // FormKD folds compatibility forms, such as fullwidth letters into plain ones, before
        // marks and format characters are dropped; lower case is applied per scalar.
        var normalized = SwiftText.Normalized(text, NormalizationForm.FormKD);
        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var rune in normalized.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.Format)
            {
                continue;
            }

            if (IsSpace(rune))
            {
                // A space starts a pending single space only after some text, so leading runs are
                // dropped, inner runs become one space, and trailing runs leave nothing.
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(Rune.ToLowerInvariant(rune).ToString());
        }

        return builder.ToString();
    }

    /// <summary>
    /// Both sides are normalised, and the unit separator cannot survive Key, since it is neither a
    /// mark nor kept as a format character in text, which leaves the first separator as the split
    /// point.
    /// </summary>
    internal static string TurnKey(string sender, string text) => $"{Key(sender)}{Unit}{Key(text)}";

    internal static string Strip(string text)
    {
        var runes = Runes(text);
        var start = 0;
        var finish = runes.Length;
        while (start < finish && IsSpace(runes[start]))
        {
            start++;
        }

        while (finish > start && IsSpace(runes[finish - 1]))
        {
            finish--;
        }

        return Join(runes[start..finish]);
    }

    internal static string RStrip(string text)
    {
        var runes = Runes(text);
        var finish = runes.Length;
        while (finish > 0 && IsSpace(runes[finish - 1]))
        {
            finish--;
        }

        return Join(runes[..finish]);
    }

    internal static int ScalarCount(string text) => text.EnumerateRunes().Count();

    /// <summary>Exact containment, compared by scalar.</summary>
    internal static bool Contains(string haystack, string needle) => IndexOf(Runes(haystack), Runes(needle)) >= 0;

    private static int IndexOf(Rune[] haystack, Rune[] needle)
    {
        if (needle.Length == 0)
        {
            return 0;
        }

        // The search compares whole scalars, so a surrogate half can never match in the middle of
        // a character.
        for (var start = 0; start + needle.Length <= haystack.Length; start++)
        {
            var match = true;
            for (var index = 0; index < needle.Length && match; index++)
            {
                match = haystack[start + index] == needle[index];
            }

            if (match)
            {
                return start;
            }
        }

        return -1;
    }

    internal static bool StartsWith(string text, string prefix)
    {
        var runes = Runes(text);
        var expected = Runes(prefix);
        if (expected.Length > runes.Length)
        {
            return false;
        }

        for (var index = 0; index < expected.Length; index++)
        {
            if (runes[index] != expected[index])
            {
                return false;
            }
        }

        return true;
    }

    internal static int CompareScalars(string a, string b)
    {
        var left = Runes(a);
        var right = Runes(b);
        var shared = Math.Min(left.Length, right.Length);
        for (var index = 0; index < shared; index++)
        {
            if (left[index].Value != right[index].Value)
            {
                return left[index].Value.CompareTo(right[index].Value);
            }
        }

        // When the shared part is equal, the shorter string sorts first; comparing scalar values
        // keeps characters beyond U+FFFF after all UTF-16 ones.
        return left.Length.CompareTo(right.Length);
    }

    // A page address in comparable form: scheme and authority in lower case,
    // credentials, default ports and tracking parameters dropped, the rest of
    // the query and the fragment kept. Identical strings produce identical keys.
    internal static string PageKey(string url)
    {
        var data = url;
        string? fragment = null;

        // Fragment first, so a fragment built around a full address still strips cleanly.
        var hash = data.IndexOf('#');
        if (hash >= 0)
        {
            fragment = data[(hash + 1)..];
            data = data[..hash];
        }

        string? query = null;
        var question = data.IndexOf('?');
        if (question >= 0)
        {
            query = data[(question + 1)..];
            data = data[..question];
        }

        var schemeEnd = data.IndexOf("://", StringComparison.Ordinal);
        // An address without "://" has no authority and yields an empty key, as does one whose
        // authority is empty after credentials are removed.
        if (schemeEnd < 0)
        {
            return "";
        }

        var scheme = data[..schemeEnd].ToLowerInvariant();
        var rest = data[(schemeEnd + 3)..];

        // The authority ends at the first slash.
        string authority;
        string path;
        var slash = rest.IndexOf('/');
        if (slash >= 0)
        {
            authority = rest[..slash];
            path = rest[slash..];
        }
        else
        {
            authority = rest;
            path = "/";
        }

        authority = authority.ToLowerInvariant();

        // Credentials before the visible part, if supplied.
        var at = authority.IndexOf('@');
        // Only the text after the first '@' is kept, which can leave user info behind if the
        // authority holds more than one '@'.
        if (at >= 0)
        {
            authority = authority[(at + 1)..];
        }

        // Default ports of the two remote schemes, so one chat is one page.
        if (scheme == "http" && authority.EndsWith(":80", StringComparison.Ordinal))
        {
            authority = authority[..^3];
        }

        if (scheme == "https" && authority.EndsWith(":443", StringComparison.Ordinal))
        {
            authority = authority[..^4];
        }

        if (authority.Length == 0)
        {
            return "";
        }

        var bare = $"{scheme}://{authority}{path}";
        if (query is not null)
        {
            var kept = query
                .Split('&')
                .Where(part => part.Length > 0)
                .Where(part =>
                {
                    // Parameter names compare in lower case, so UTM_SOURCE is dropped as well;
                    // values and the order of the kept parameters stay as written.
                    var name = part.Split('=', 2)[0].ToLowerInvariant();
                    return !name.StartsWith("utm_", StringComparison.Ordinal) && !Tracking.Contains(name);
                })
                .ToList();

            // When every parameter is dropped, the '?' is left out, so "a?utm_x=1" and "a" give
            // the same key.
            if (kept.Count > 0)
            {
                bare += $"?{string.Join("&", kept)}";
            }
        }

        // An empty fragment is left out, so a trailing '#' makes no difference to the key.
        if (!string.IsNullOrEmpty(fragment))
        {
            bare = $"{bare}#{fragment}";
        }

        return bare;
    }

    /// <summary>Whether a value falls inside any of the ranges.</summary>
    private static bool In((int Low, int High)[] ranges, int value) =>
        ranges.Any(range => range.Low <= value && value <= range.High);

    internal static bool IsEmoji(int value) => In(EmojiRanges, value);
    internal static bool IsEmojiJoiner(int value) => EmojiJoiners.Contains(value);
    private static bool IsNoSpace(int value) => In(NoSpaceRanges, value);
    private static bool IsRegionalIndicator(int value) => value is >= 0x1F1E6 and <= 0x1F1FF;

    private static bool IsWord(Rune rune) => Rune.GetUnicodeCategory(rune) is
        UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter or
        UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter or UnicodeCategory.NonSpacingMark or
        UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or UnicodeCategory.DecimalDigitNumber or
        UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;

    /// <summary>
    /// Splits a turn key at the first unit separator into sender and text; a
    /// key without one is all text.
    /// </summary>
    private static (string? Sender, string Text) SenderText(string turnKey)
    {
        var split = turnKey.IndexOf(Unit, StringComparison.Ordinal);
        return split < 0 ? (null, turnKey) : (turnKey[..split], turnKey[(split + Unit.Length)..]);
    }

    private static bool SameSender(string a, string b)
    {
        var sender = SenderText(a).Sender;
        // An empty or missing sender never counts as the same sender, so keys without a sender are
        // never paired as edits.
        return sender is { Length: > 0 } && sender == SenderText(b).Sender;
    }

    /// <summary>
    /// Whether matched turns anchor a change: at least two of them, and one
    /// that is not the user's own and long enough to stand alone.
    /// </summary>
    private static bool Anchors(IReadOnlyList<string> keys) =>
        keys.Count >= 2 && keys.Any(key => SenderText(key).Sender != UserSender && Distinct(key));

    internal static List<Token> Tokens(string text)
    {
        var runes = Runes(text);
        var count = runes.Length;
        var raw = new List<(int Start, int End, TokenKind Kind)>();
        var index = 0;
        while (index < count)
        {
            var value = runes[index].Value;
            if (IsEmoji(value))
            {
                var cursor = index + 1;
                while (cursor < count)
                {
                    var next = runes[cursor].Value;
                    if (EmojiJoiners.Contains(next))
                    {
                        cursor++;
                    }
                    else if (IsEmoji(next) && runes[cursor - 1].Value == 0x200D)
                    {
                        cursor++;
                    }
                    else if (next is >= 0x1F3FB and <= 0x1F3FF)
                    {
                        cursor++;
                    }
                    else if (IsRegionalIndicator(next) && IsRegionalIndicator(runes[cursor - 1].Value) && cursor - index == 1)
                    {
                        cursor++;
                    }
                    else
                    {
                        break;
                    }
                }

                raw.Add((index, cursor, TokenKind.Emoji));
                index = cursor;
                continue;
            }

            if (IsNoSpace(value))
            {
                // Nonspacing marks after the character stay with it.
                var cursor = index + 1;
                while (cursor < count && Rune.GetUnicodeCategory(runes[cursor]) == UnicodeCategory.NonSpacingMark)
                {
                    cursor++;
                }

                raw.Add((index, cursor, TokenKind.Char));
                index = cursor;
                continue;
            }

            if (IsWord(runes[index]))
            {
                var cursor = index + 1;
                // A word stops at a character that stands alone and at an emoji, even where that
                // character counts as a letter or number.
                while (cursor < count && IsWord(runes[cursor]) && !IsNoSpace(runes[cursor].Value) && !IsEmoji(runes[cursor].Value))
                {
                    cursor++;
                }

                raw.Add((index, cursor, TokenKind.Word));
                index = cursor;
                continue;
            }

            // Spaces, punctuation and symbols outside the emoji ranges make no token and are
            // skipped.
            index++;
        }

        var tokens = new List<Token>(raw.Count);
        foreach (var span in raw)
        {
            var key = Key(Join(runes[span.Start..span.End]));
            // A span whose key comes out empty, such as one made only of marks, is dropped, and
            // the start and end stay rune indexes into the text.
            if (key.Length > 0)
            {
                tokens.Add(new(key, span.Start, span.End, span.Kind));
            }
        }

        return tokens;
    }

    internal static bool HasEmoji(string text) => Tokens(text).Any(token => token.Kind == TokenKind.Emoji);

    /// <summary>
    /// Walks stored and visible turn keys, oldest first, from a starting pair.
    /// Match pairs equal keys; Edit pairs a changed turn of the same sender
    /// whose next turns agree; Deleted skips a stored turn the reading lacks;
    /// Newest and Sender pair the last stored turn with a reading of it under
    /// changed text or a changed sender. Null when a step is ambiguous or none fits.
    /// </summary>
    private static (List<(Step Step, int? Visible, int Stored)> Steps, int VisibleLow)? Walk(
        IReadOnlyList<string> stored, IReadOnlyList<string> visible, int a, int c)
    {
        var storedCount = stored.Count;
        var visibleCount = visible.Count;
        var v = a;
        var s = c;
        var steps = new List<(Step Step, int? Visible, int Stored)>();
        while (v < visibleCount && s < storedCount)
        {
            if (visible[v] == stored[s])
            {
                steps.Add((Step.Match, v++, s++));
                continue;
            }

            var sameSender = SameSender(visible[v], stored[s]);
            // An edit needs the same sender and agreement on the very next pair; for example
            // stored A, B', C against visible A, B, C pairs B with B' as an edit.
            var editAmbiguous = sameSender
                && v + 1 < visibleCount && s + 1 < storedCount
                && visible[v + 1] == stored[s + 1];
            // A deletion fits when the visible turn equals the stored turn after this one, so the
            // stored turn is skipped and the visible one is compared again.
            var deleteAmbiguous = s + 1 < storedCount && visible[v] == stored[s + 1];
            if (editAmbiguous && deleteAmbiguous)
            {
                return null;
            }

            if (editAmbiguous)
            {
                steps.Add((Step.Edit, v++, s++));
                continue;
            }
            if (deleteAmbiguous)
            {
                steps.Add((Step.Deleted, null, s++));
                continue;
            }

            // The last stored turn, changed under the same sender.
            if (sameSender && s == storedCount - 1)
            {
                // When the visible turn after this one repeats the last stored turn, the stored
                // turn is still coming and is not a changed copy, so no Newest step is taken.
                if (v + 1 >= visibleCount || visible[v + 1] != stored[s])
                {
                    steps.Add((Step.Newest, v++, s++));
                    continue;
                }
            }

            // The last stored turn, the same text read under another sender.
            if (s == storedCount - 1)
            {
                var (visibleSender, visibleText) = SenderText(visible[v]);
                var (_, storedText) = SenderText(stored[s]);
                // The sender changes only when the text part is identical and the visible sender
                // is not empty; a key without a unit separator has no sender and never qualifies.
                if (visibleSender is { Length: > 0 } && visibleText == storedText
                    && (v + 1 >= visibleCount || visible[v + 1] != stored[s]))
                {
                    steps.Add((Step.Sender, v++, s++));
                    continue;
                }
            }

            return null;
        }

        // The walk stops when either list runs out, and the visible position it reached marks
        // where the turns newer than the stored ones begin.
        return (steps, v);
    }

    /// <summary>
    /// Whether the unbroken matches on each side of step k anchor it.
    /// </summary>
    private static bool Anchored(List<(Step Step, int? Visible, int Stored)> steps, int k, IReadOnlyList<string> visible)
    {
        var anchors = new List<string>();
        foreach (var offset in new[] { -1, 1 })
        {
            // Offsets -1 and 1 collect the unbroken run of matches before the step and after it,
            // using their visible keys.
            var neighbour = k + offset;
            while (neighbour >= 0 && neighbour < steps.Count && steps[neighbour].Step == Step.Match)
            {
                anchors.Add(visible[steps[neighbour].Visible!.Value]);
                neighbour += offset;
            }
        }

        return Anchors(anchors);
    }

    /// <summary>
    /// Lines up a reading that differs from the stored turns by anchored
    /// edits, deletions or sender changes. Null unless exactly one line-up fits.
    /// </summary>
    private static MergePlan? LineUp(IReadOnlyList<string> stored, IReadOnlyList<string> visible, IReadOnlyCollection<int> gaps)
    {
        var storedCount = stored.Count;
        var visibleCount = visible.Count;

        // Start where the first visible turn is stored, or where the first
        // stored turn is visible, since either reading may lead.
        var starts = new List<(int Visible, int Stored)>();
        for (var low = 0; low < storedCount; low++)
        {
            if (visible[0] == stored[low])
            {
                starts.Add((0, low));
            }
        }

        for (var high = 1; high < visibleCount; high++)
        {
            if (visible[high] == stored[0])
            {
                starts.Add((high, 0));
            }
        }

        var plans = new List<MergePlan>();
        foreach (var (v, c) in starts)
        {
            var walked = Walk(stored, visible, v, c);
            if (walked is not ({ } steps, var after))
            {
                continue;
            }

            // A walk never crosses a recorded gap in the stored turns.
            var last = steps.Count > 0 ? steps.Max(step => step.Stored) : c;
            var hasGap = gaps.Any(g => c < g && g <= last);
            if (hasGap)
            {
                continue;
            }

            // A walk made only of matches is skipped here, because plain overlaps were already
            // tried in PlanMerge before LineUp runs.
            var realSteps = Enumerable.Range(0, steps.Count).Where(k => steps[k].Step != Step.Match).ToList();
            // Every edit, deletion and sender change needs unbroken matches beside it that pass
            // Anchors, so a single short match cannot justify a change.
            if (realSteps.Count == 0 || realSteps.Any(k => !Anchored(steps, k, visible)))
            {
                continue;
            }

            // Edited and newest rows replace their stored copy, unless that copy was forgotten.
            var candidate = new MergePlan(MergeAction.None, Range(0, v), Range(after, visibleCount))
            {
                Replace =
                [.. steps
                    .Where(step => step.Step is Step.Edit or Step.Newest)
                    .Where(step => !SenderText(stored[step.Stored]).Text.StartsWith(ForgottenPrefix, StringComparison.Ordinal))
                    .Select(step => (Visible: step.Visible!.Value, Stored: step.Stored))],
                Resender =
                [.. steps
                    .Where(step => step.Step == Step.Sender)
                    .Select(step => (Visible: step.Visible!.Value, Stored: step.Stored))],
            };
            // Two starts can produce the same plan, and they count once, so that only truly
            // different line-ups make the result ambiguous.
            if (!plans.Contains(candidate))
            {
                plans.Add(candidate);
            }
        }

        // With none or several distinct plans the reading is not lined up, and PlanMerge falls
        // back to ignoring it or keeping it after a gap.
        if (plans.Count != 1)
        {
            return null;
        }

        var plan = plans[0];
        return plan with
        {
            Action = plan.Before.Count > 0 || plan.After.Count > 0 || plan.Replace.Count > 0 || plan.Resender.Count > 0 ? MergeAction.Extend : plan.Action
        };
    }

    private static bool Distinct(string turnKey) => ScalarCount(SenderText(turnKey).Text) >= StandTurnCharacters;

    /// <summary>
    /// Two shared turns are enough on their own; a single shared turn must hold at least
    /// StandTurnCharacters scalars of text.
    /// </summary>
    private static bool OverlapOk(IReadOnlyList<string> keys) => keys.Count >= 2 || (keys.Count == 1 && Distinct(keys[0]));

    private static bool Same(IReadOnlyList<string> a, int aStart, IReadOnlyList<string> b, int bStart, int count)
    {
        for (var offset = 0; offset < count; offset++)
        {
            if (!string.Equals(a[aStart + offset], b[bStart + offset], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static List<int> Range(int from, int to) => Enumerable.Range(from, Math.Max(0, to - from)).ToList();

    /// <summary>
    /// How stored candidate turns and one visible reading should combine.
    /// </summary>
    internal static MergePlan PlanMerge(IReadOnlyList<string> stored, IReadOnlyList<string> visible, bool latestVisible, IReadOnlyCollection<int>? gaps = null)
    {
        var storedCount = stored.Count;
        var visibleCount = visible.Count;
        // An empty reading yields Nothing, and an empty store takes every visible turn as new.
        if (visibleCount == 0)
        {
            return MergePlan.Nothing;
        }

        if (storedCount == 0)
        {
            return new MergePlan(MergeAction.Extend, [], Range(0, visibleCount));
        }

        // A window contained in the stored turns asserts nothing new.
        for (var start = 0; start + visibleCount <= storedCount; start++)
        {
            if (Same(stored, start, visible, 0, visibleCount))
            {
                return MergePlan.Nothing;
            }
        }

        // A window that holds all stored turns adds what lies before and after them.
        for (var start = 0; start + storedCount <= visibleCount; start++)
        {
            // Only the full stored list is required here, and OverlapOk rejects a lone short
            // stored turn from claiming the window.
            if (Same(visible, start, stored, 0, storedCount) && OverlapOk(stored))
            {
                return new MergePlan(MergeAction.Extend, Range(0, start), Range(start + storedCount, visibleCount));
            }
        }

        // Partial overlaps, longest first, on each end.
        for (var overlap = Math.Min(storedCount, visibleCount); overlap >= 1; overlap--)
        {
            if (Same(stored, storedCount - overlap, visible, 0, overlap) && OverlapOk([.. visible.Take(overlap)]))
            {
                return new MergePlan(MergeAction.Extend, [], Range(overlap, visibleCount));
            }
        }

        // This is the mirrored case, where the reading shows older turns that end with the first
        // stored ones.
        for (var overlap = Math.Min(storedCount, visibleCount); overlap >= 1; overlap--)
        {
            if (Same(visible, visibleCount - overlap, stored, 0, overlap) && OverlapOk([.. stored.Take(overlap)]))
            {
                return new MergePlan(MergeAction.Extend, Range(0, visibleCount - overlap), []);
            }
        }

        var merged = LineUp(stored, visible, gaps ?? []);
        if (merged is not null)
        {
            return merged;
        }

        // Nothing lines up: an older reading is ignored, the latest one is
        // kept whole after a gap.
        if (!latestVisible)
        {
            return new MergePlan(MergeAction.Ignore, [], []);
        }

        return new MergePlan(MergeAction.Gap, [], Range(0, visibleCount));
    }

    /// <summary>Scalars in the text after the last unit separator.</summary>
    internal static int TextScalars(string turnKey) => ScalarCount(turnKey[(turnKey.LastIndexOf(Unit, StringComparison.Ordinal) + 1)..]);

    /// <summary>Whether a reading is long enough for a chat to be identified by it.</summary>
    internal static bool CanIdentify(IReadOnlyList<string> visible)
    {
        // Any three consecutive turns holding 40 or more text scalars together are enough; a
        // reading with fewer than three turns never qualifies.
        for (var start = 0; start + RepairRun <= visible.Count; start++)
        {
            if (visible.Skip(start).Take(RepairRun).Sum(TextScalars) >= RepairCharacters)
            {
                return true;
            }
        }

        return false;
    }
}
